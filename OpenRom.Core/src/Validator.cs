/*
 * Verifies a CHD file by running chdman's verify command, logging each non-blank output line and
 * returning whether the tool exited with code zero.
 */
using OpenRom.Core.Internal;

namespace OpenRom.Core;

public static class Validator
{
    /// <summary>
    /// Runs chdman verify on the output file.
    /// Returns true if verification succeeded, false otherwise.
    /// </summary>
    public static bool VerifyChd(string chdPath, Action<string>? onLog = null)
    {
        onLog ??= Logger.Log;

        if (!File.Exists(chdPath))
        {
            onLog($"[ERROR] CHD file not found: {chdPath}");
            return false;
        }

        string chdmanPath = Detector.GetChdmanPath();
        onLog($"[VERIFY] Running chdman verify on {chdPath}...");

        try
        {
            var result = ProcessRunner.Run(chdmanPath, ["verify", "-i", chdPath]);
            // Stdout and stderr are joined with a newline so their boundary lines stay separate.
            foreach (var line in ProcessRunner.SplitLines(result.StdOut + "\n" + result.StdErr))
            {
                if (line.Trim().Length > 0) onLog($"  {line.Trim()}");
            }
            // Success comes only from the exit code; the logged output is not inspected.
            return result.ExitCode == 0;
        }
        catch (Exception ex)
        {
            // Any exception from running the tool is logged and reported as false rather than
            // rethrown.
            onLog($"[ERROR] Failed to execute chdman verify: {ex.Message}");
            return false;
        }
    }
}
