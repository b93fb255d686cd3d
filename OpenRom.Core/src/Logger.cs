/*
 * Appends timestamped messages to a per-day log file in a logs folder under the config directory,
 * optionally echoing them to the console.
 */
using System;
using System.Globalization;
using System.IO;

namespace OpenRom.Core;

/// <summary>
/// File + optional console logging. Thread-safe.
/// </summary>
public static class Logger
{
    private static readonly object Gate = new();
    public static bool EchoToConsole { get; set; } = true;

    public static void Log(string message)
    {
        string ts = DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss.ffffff",
            CultureInfo.InvariantCulture);
        string line = $"[{ts}] {message}";

        // The lock keeps lines from concurrent callers whole and in the same order on the console
        // and in the file.
        lock (Gate)
        {
            if (EchoToConsole)
                Console.WriteLine(line);

            try
            {
                string dir = Path.Combine(AppConfig.GetConfigDirectory(), "logs");
                Directory.CreateDirectory(dir);
                // ts[..10] is the yyyy-MM-dd part, so each local calendar day gets its own file.
                string logPath = Path.Combine(dir, $"openrom_{ts[..10]}.log");
                File.AppendAllText(logPath, line + "\n");
            }
            catch { /* swallow logging failures */ }
        }
    }
}
