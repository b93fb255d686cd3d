using System.Reflection;

namespace OpenRom.Core;

public static class VersionReader
{
    /// <summary>
    /// Returns the app version, reading from VERSION file if available,
    /// otherwise from the entry assembly version.
    /// </summary>
    public static string ReadAppVersion()
    {
        try
        {
            string baseDir = AppContext.BaseDirectory;
            string versionFile = Path.Combine(baseDir, "VERSION");
            // A VERSION file beside the binaries wins over one in the working directory.
            if (File.Exists(versionFile))
            {
                return File.ReadAllText(versionFile).Trim();
            }

            // Fall back to the working directory
            if (File.Exists("VERSION"))
            {
                return File.ReadAllText("VERSION").Trim();
            }
        }
        catch { }

        // Read errors end up here. The version has three parts, e.g. 1.4.0, or is "unknown" when
        // the entry assembly has none.
        return Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "unknown";
    }
}
