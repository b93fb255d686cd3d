using System.Buffers.Binary;
using System.Globalization;
using System.Text.RegularExpressions;
using OpenRom.Core.Internal;

namespace OpenRom.Core;

public static partial class ChdInspector
{
    /// <summary>
    /// One CD frame is a 2352-byte sector followed by 96 subcode bytes.
    /// </summary>
    private const int FrameSize = 2448;
    private const int SectorSize = 2352;
    /// <summary>
    /// 3 MiB is the most data sampled per track.
    /// </summary>
    private const int SampleBytes = 3 << 20;
    private const int MaxDataTracks = 4;

    [GeneratedRegex(@"TRACK:(\d+)\s+TYPE:(\S+).*?FRAMES:(\d+)")]
    private static partial Regex TrackRegex();

    /// <summary>
    /// Detects the console of a version 5 CHD without extracting the whole image:
    /// for CD-type CHDs (unit size of a CD frame) only the leading hunk range of
    /// each data track is pulled out to a temporary BIN (extractraw) and scanned,
    /// for other CHDs the leading hunks are dumped as an ISO. chdman info supplies
    /// the track layout and the CHGD tag that identifies Dreamcast discs.
    /// </summary>
    public static string? GuessPlatform(string chdPath)
    {
        string? tempDir = null;
        try
        {
            var chdman = Detector.GetChdmanPath();
            // A bare name is left to PATH resolution. A missing absolute path means chdman can't
            // run.
            if (Path.IsPathFullyQualified(chdman) && !File.Exists(chdman))
            {
                return null;
            }

            int version;
            int hunkSize;
            int unitSize;
            using (var stream = File.OpenRead(chdPath))
            {
                Span<byte> header = stackalloc byte[64];
                if (stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false) < header.Length)
                {
                    return null;
                }

                // Big-endian v5 header fields: version at offset 12, hunk bytes at 56, unit bytes
                // at 60.
                version = BinaryPrimitives.ReadInt32BigEndian(header[12..]);
                hunkSize = BinaryPrimitives.ReadInt32BigEndian(header[56..]);
                unitSize = BinaryPrimitives.ReadInt32BigEndian(header[60..]);
            }

            if (version != 5 || hunkSize <= 0)
            {
                return null;
            }

            tempDir = Directory.CreateTempSubdirectory("openrom_chd_").FullName;
            // At least one hunk is sampled, even when a hunk is larger than SampleBytes.
            var sampleHunks = Math.Max(1, SampleBytes / hunkSize);

            if (unitSize != FrameSize)
            {
                // DVD CD or AV CHD: the filesystem starts right after the metadata,
                // within the first sampled hunks.
                var isoPath = Path.Combine(tempDir, "dvd.iso");
                return ExtractRaw(chdman, chdPath, isoPath, 0, sampleHunks)
                    ? Known(Detector.GuessPlatformOfTracks("ISO", [(isoPath, 0)]))
                    : null;
            }

            var info = ProcessRunner.Run(chdman, ["info", "-i", chdPath]);
            if (info.ExitCode != 0)
            {
                return null;
            }

            // Dreamcast CHDs ship the GD-ROM header (CHGD tag) in the metadata.
            if (info.StdOut.Contains("Tag='CHGD'", StringComparison.Ordinal))
            {
                return "Dreamcast";
            }

            // Tracks start on frame boundaries rather than hunk boundaries, so each track is
            // located by a hunk number plus a frame offset within that hunk.
            var framesPerHunk = hunkSize / FrameSize;
            var dataExtracts = new List<(string bin, long trackFrame)>();
            long trackFrame = 0;
            foreach (Match match in TrackRegex().Matches(info.StdOut))
            {
                var frames = long.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture);
                var type = match.Groups[2].Value;
                // Audio tracks are skipped but still advance trackFrame. At most MaxDataTracks
                // data tracks are extracted.
                if (type != "AUDIO" && dataExtracts.Count < MaxDataTracks)
                {
                    var raw = Path.Combine(tempDir, "track" + match.Groups[1].Value + ".raw");
                    if (ExtractRaw(chdman, chdPath, raw, trackFrame / framesPerHunk, sampleHunks))
                    {
                        var bin = Path.ChangeExtension(raw, ".bin");
                        // Skips the previous track's frames that share the first extracted hunk.
                        // With 8 frames per hunk and a track at frame 1004, extraction starts at
                        // hunk 125 and skips 4 frames.
                        StripSubcode(raw, bin, (int)(trackFrame % framesPerHunk), type is "MODE1" or "MODE2_FORM1" ? 2048 : SectorSize);
                        // The offset is 0 because the stripped BIN starts at the track's first
                        // sector.
                        dataExtracts.Add((bin, 0));
                    }
                }

                // Each track takes a multiple of four frames in the CHD, so 1001 frames take 1004.
                trackFrame += (frames + 3) / 4 * 4;
            }

            if (dataExtracts.Count == 0)
            {
                // Layout unreadable: fall back to scanning the first hunks as MODE2/2352.
                var raw = Path.Combine(tempDir, "start.raw");
                if (!ExtractRaw(chdman, chdPath, raw, 0, sampleHunks))
                {
                    return null;
                }

                var bin = Path.ChangeExtension(raw, ".bin");
                StripSubcode(raw, bin, 0, SectorSize);
                dataExtracts.Add((bin, 0));
            }

            return Known(Detector.GuessPlatformOfTracks("BIN", dataExtracts));
        }
        catch
        {
            // Any failure, including chdman errors or an unreadable header, yields null rather
            // than a guess.
            return null;
        }
        finally
        {
            try
            {
                if (tempDir is not null)
                {
                    // A cleanup failure is ignored so it can't replace the result.
                    Directory.Delete(tempDir, recursive: true);
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Maps the detector's "UNKNOWN" to null.
    /// </summary>
    private static string? Known(string platform) => platform == "UNKNOWN" ? null : platform;

    private static bool ExtractRaw(string chdman, string chdPath, string output, long firstHunk, int hunkCount)
    {
        // If the hunk-limited extraction fails, retry without -ih so small CHDs
        // are extracted to their end.
        List<string> arguments =
        [
            "extractraw",
            "-f",
            "-i",
            chdPath,
            "-o",
            output,
            "-ish",
            firstHunk.ToString(CultureInfo.InvariantCulture),
            "-ih",
            hunkCount.ToString(CultureInfo.InvariantCulture),
        ];

        if (ProcessRunner.Run(chdman, arguments).ExitCode == 0 && File.Exists(output))
        {
            return true;
        }

        // Removes "-ih" and its count, so those two must stay the last arguments.
        arguments.RemoveRange(arguments.Count - 2, 2);
        return ProcessRunner.Run(chdman, arguments).ExitCode == 0 && File.Exists(output);
    }

    /// <summary>
    /// Keeps the first sectorSize bytes of each frame (2352 for raw tracks, 2048 for cooked ones)
    /// and drops the rest. Stops once SampleBytes are written or no complete frame is left.
    /// </summary>
    private static void StripSubcode(string rawPath, string binPath, int skipFrames, int sectorSize)
    {
        using var raw = File.OpenRead(rawPath);
        using var bin = File.Create(binPath);
        raw.Position = skipFrames * (long)FrameSize;

        var buffer = new byte[FrameSize];
        while (bin.Length < SampleBytes && raw.ReadAtLeast(buffer, FrameSize, throwOnEndOfStream: false) == FrameSize)
        {
            bin.Write(buffer, 0, sectorSize);
        }
    }
}
