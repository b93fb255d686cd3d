using OpenRom.Core.Internal;

namespace OpenRom.Core;

/// <summary>
/// Generates a Cuesheet (.cue) for a raw BIN image.
/// </summary>
public static class CueGenerator
{
    /// <summary>
    /// The 12-byte sync pattern that opens a raw 2352-byte CD sector.
    /// </summary>
    private static ReadOnlySpan<byte> CdSync =>
        new byte[] { 0x00, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x00 };

    /// <summary>
    /// Detects the BIN mode from the sector sync pattern (12 bytes having sync + MSF + mode); falls
    /// back to a size heuristic.
    /// </summary>
    public static string DetectBinMode(string binPath)
    {
        try
        {
            // 28 bytes, so a sync pattern can be found at offset 0 or at offset 16.
            Span<byte> header = stackalloc byte[16 + 12];
            int read;
            using (var stream = File.OpenRead(binPath))
                read = stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false);

            var view = header[..read];
            if (view.Length >= 16 && view[..12].SequenceEqual(CdSync))
            {
                // Byte 15 follows the 12 sync bytes and 3 address bytes.
                var mode = view[15];
                if (mode == 0x01) return "MODE1/2352";
                if (mode == 0x02) return "MODE2/2352";
            }

            if (view.Length >= 28 && view[16..28].SequenceEqual(CdSync))
                return "MODE2/2352";
        }
        catch
        {
            // unreadable header — fall through to the size heuristic
        }

        try
        {
            var size = new FileInfo(binPath).Length;
            // 2352 is tested first, so a size divisible by both wins as MODE2/2352. For example, a
            // 301056-byte file (147 × 2048 = 128 × 2352).
            if (size % 2352 == 0) return "MODE2/2352";
            if (size % 2048 == 0) return "MODE1/2048";
        }
        catch
        {
            // unreadable file — fall through to the default below
        }

        return "MODE2/2352";
    }

    /// <summary>Generates a matching single-track CUE file; returns its path.</summary>
    public static string GenerateCue(string binPath, string? outputDir = null)
    {
        if (!File.Exists(binPath))
            throw new FileNotFoundException("BIN file not found: " + binPath, binPath);

        var dir = !string.IsNullOrEmpty(outputDir) ? outputDir : PathUtil.DirName(binPath);
        Directory.CreateDirectory(dir);

        var binName = Path.GetFileName(binPath);
        var cuePath = Path.Combine(dir, PathUtil.StripLastExtension(binName) + ".cue");

        // An existing cue of the same name is overwritten.
        File.WriteAllText(cuePath, BuildSingleTrackCue(binName, DetectBinMode(binPath)));
        return cuePath;
    }

    /// <summary>
    /// Uses \n line endings and a single INDEX 01 at 00:00:00 with no pregap.
    /// </summary>
    internal static string BuildSingleTrackCue(string binName, string trackMode) =>
        $"FILE \"{binName}\" BINARY\n" +
        $"  TRACK 01 {trackMode}\n" +
        $"    INDEX 01 00:00:00\n";
}
