/*
 * Works out where OpenROM keeps its JSON settings and which executable to run for each external
 * tool key. The settings directory comes from ConfigDirectoryOverride first, then
 * OPENROM_CONFIG_DIR, then APPDATA or USERPROFILE plus the app name. LoadConfig reads config.json
 * once into a cache that is shared under Gate. SaveConfig clears that cache, and so does setting
 * the override, so the next load rereads the file. GetToolPath tries a path the user configured,
 * then a binary under an assets/windows folder near the app or the working directory, then the
 * bare file name.
 */
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace OpenRom.Core;

public static class AppConfig
{
    /// <summary>
    /// Held while the cache and the override are read or replaced. Writing the override under this
    /// lock means a concurrent LoadConfig cannot cache values from the old directory after the
    /// reset.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        IndentSize = 4,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public const string AppName = "OpenROM";
    public const string ConfigDirectoryVariable = "OPENROM_CONFIG_DIR";

    /// <summary>
    /// These keys are also seeded into every loaded config with empty values, so each known tool
    /// always has an entry.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> ToolFileNames = new Dictionary<string, string>
    {
        ["chdman"] = "chdman.exe",
        ["ecm"] = "ecm.exe",
        ["unecm"] = "unecm.exe",
        ["maxcso"] = "maxcso.exe",
        ["extract-xiso"] = "extract-xiso.exe",
        ["nodtool"] = "nodtool.exe",
        ["xdelta3"] = "xdelta3.exe",
        ["nkit"] = "nkit.exe",
        ["saturn-patcher"] = "saturn-patcher.exe",
        ["xgdtool"] = "XGDTool.exe",
    };

    /// <summary>
    /// Null means the file is not loaded yet. LoadConfig hands out this same instance, so a
    /// caller's edits to it are seen by later callers until the cache is reset.
    /// </summary>
    private static Dictionary<string, string>? _configCache;
    private static string? _configDirectoryOverride;

    /// <summary>
    /// Overrides the config directory for the current process, taking precedence
    /// over the OPENROM_CONFIG_DIR environment variable. Null resets to default
    /// resolution. Lets embedders/tests isolate config without mutating process
    /// environment variables.
    /// </summary>
    public static string? ConfigDirectoryOverride
    {
        get => _configDirectoryOverride;
        set
        {
            lock (Gate)
            {
                _configDirectoryOverride = value;
                _configCache = null;
            }
        }
    }

    /// <summary>
    /// An empty override or environment value counts as unset. If neither APPDATA nor USERPROFILE
    /// exists, the result is the relative folder "OpenROM" under the current directory. The folder
    /// is created on every call.
    /// </summary>
    public static string GetConfigDirectory()
    {
        string directory;

        if (!string.IsNullOrEmpty(_configDirectoryOverride))
        {
            directory = _configDirectoryOverride;
        }
        else
        {
            var environmentDirectory = Environment.GetEnvironmentVariable(ConfigDirectoryVariable);
            directory = environmentDirectory is { Length: > 0 }
                ? environmentDirectory
                : Path.Combine(Environment.GetEnvironmentVariable("APPDATA")
                    ?? Environment.GetEnvironmentVariable("USERPROFILE")
                    ?? string.Empty, AppName);
        }

        Directory.CreateDirectory(directory);
        return directory;
    }

    /// <summary>
    /// Each access resolves the directory again, which also creates it.
    /// </summary>
    public static string ConfigFile => Path.Combine(GetConfigDirectory(), "config.json");

    public static string GetDefaultBundledPath(string tool)
    {
        // Prefer an existing app-bundled binary, relative to the executing assembly
        // directory and walking up to the source repo root. Falls back to the file
        // name (PATH resolution).
        var baseDir = FindAssetsBaseDirectory();

        // nkit gets an extra check in its own subfolder before the flat assets/windows location.
        if (tool == "nkit")
        {
            var modernNkit = Path.Combine(baseDir, "assets", "windows", "nkit", "nkit.exe");
            if (File.Exists(modernNkit))
            {
                return modernNkit;
            }
        }

        // Unknown tool keys are looked up as tool + ".exe".
        var fileName = ToolFileNames.TryGetValue(tool, out var name) ? name : tool + ".exe";
        var bundled = Path.Combine(baseDir, "assets", "windows", fileName);
        if (File.Exists(bundled))
        {
            return bundled;
        }

        // For an unknown key the fallback drops ".exe", so "foo" is returned even though "foo.exe"
        // was the name searched for.
        return ToolFileNames.TryGetValue(tool, out var fileNameFromDictionary) ? fileNameFromDictionary : tool;
    }

    /// <summary>
    /// Search order is the app directory, then the working directory, then the app directory and
    /// its next five ancestors. If none has an assets folder it returns the working directory, and
    /// the bundled-file checks then fail over to bare names.
    /// </summary>
    private static string FindAssetsBaseDirectory()
    {
        var appDir = AppContext.BaseDirectory.TrimEnd('\\', '/');
        var cwd = Directory.GetCurrentDirectory();
        if (Directory.Exists(Path.Combine(appDir, "assets")))
        {
            return appDir;
        }

        if (Directory.Exists(Path.Combine(cwd, "assets")))
        {
            return cwd;
        }

        var dir = new DirectoryInfo(appDir);
        for (var i = 0; i < 6 && dir is not null; i++, dir = dir.Parent)
        {
            if (Directory.Exists(Path.Combine(dir.FullName, "assets")))
            {
                return dir.FullName;
            }
        }

        return cwd;
    }

    /// <summary>
    /// Non-string JSON values are kept as raw text (true becomes "true"). Tool keys that are
    /// present keep their values. A missing file, malformed JSON or a non-object root ends in the
    /// empty-tool default, and that default is cached, so the file is not read again until the
    /// cache is reset.
    /// </summary>
    public static Dictionary<string, string> LoadConfig()
    {
        lock (Gate)
        {
            if (_configCache is not null)
            {
                return _configCache;
            }

            var path = ConfigFile;
            if (File.Exists(path))
            {
                try
                {
                    var data = new Dictionary<string, string>();
                    using var doc = JsonDocument.Parse(File.ReadAllText(path));
                    foreach (var prop in doc.RootElement.EnumerateObject())
                    {
                        data[prop.Name] = prop.Value.ValueKind == JsonValueKind.String
                            ? prop.Value.GetString() ?? string.Empty
                            : prop.Value.GetRawText();
                    }

                    // Ensure all known tools exist.
                    foreach (var key in ToolFileNames.Keys)
                    {
                        data.TryAdd(key, string.Empty);
                    }

                    _configCache = data;
                    return _configCache;
                }
                catch
                {
                }
            }

            _configCache = ToolFileNames.Keys.ToDictionary(k => k, _ => string.Empty);
            return _configCache;
        }
    }

    /// <summary>
    /// Overwrites the whole file with the given dictionary. On any exception, including failure to
    /// create the directory, it logs to stderr, leaves the cache untouched and returns false.
    /// </summary>
    public static bool SaveConfig(IReadOnlyDictionary<string, string> config)
    {
        lock (Gate)
        {
            try
            {
                File.WriteAllText(ConfigFile, JsonSerializer.Serialize(config, JsonOptions));
                _configCache = null;
                return true;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("[OpenROM] Warning: Could not save config: " + ex.Message);
                return false;
            }
        }
    }

    /// <summary>
    /// A configured fully qualified path is returned even if the file is missing, for example
    /// C:\tools\chdman.exe. A relative value is used only if it exists relative to the working
    /// directory; otherwise the bundled or bare default applies.
    /// </summary>
    public static string GetToolPath(string tool)
    {
        var userPath = LoadConfig().TryGetValue(tool, out var p) ? p : string.Empty;
        if (!string.IsNullOrEmpty(userPath))
        {
            if (File.Exists(userPath) || Path.IsPathFullyQualified(userPath))
            {
                return userPath;
            }
        }

        return GetDefaultBundledPath(tool);
    }
}
