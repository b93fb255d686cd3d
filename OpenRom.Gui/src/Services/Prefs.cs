/*
 * Keeps string preferences in a dictionary loaded from prefs.json on first use and then cached,
 * and rewrites the whole file on every Set. One lock serializes the load, the reads and the
 * writes. An unreadable file starts an empty set, and a failed write is ignored, so the new value
 * still holds in memory.
 */
using System.IO;
using System.Text.Json;
using OpenRom.Core;

namespace OpenRom.Gui.Services;

/// Flat string preferences stored in prefs.json in the config directory.
public static class Prefs
{
    private static Dictionary<string, string>? _values;
    private static readonly object Gate = new();

    private static string FilePath
        => Path.Combine(AppConfig.GetConfigDirectory(), "prefs.json");

    private static Dictionary<string, string> Values
    {
        get
        {
            if (_values is not null) return _values;
            try
            {
                _values = JsonSerializer.Deserialize<Dictionary<string, string>>(
                    File.ReadAllText(FilePath));
            }
            catch { /* missing or corrupt: start fresh */ }
            // Also covers a file containing JSON null, for which Deserialize returns null instead
            // of throwing.
            return _values ??= new();
        }
    }

    public static string? GetString(string key)
    {
        lock (Gate) return Values.TryGetValue(key, out var v) ? v : null;
    }

    public static bool GetBool(string key, bool fallback = false)
        => bool.TryParse(GetString(key), out var b) ? b : fallback;

    public static void Set(string key, string? value)
    {
        lock (Gate)
        {
            // A null value keeps the key with a null entry instead of removing it; GetString
            // returns null either way.
            Values[key] = value!;
            try
            {
                File.WriteAllText(FilePath, JsonSerializer.Serialize(
                    Values, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch { /* preferences are best-effort */ }
        }
    }

    public static void Set(string key, bool value) => Set(key, value ? "true" : "false");
}
