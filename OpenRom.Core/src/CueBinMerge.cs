/*
 * Reads a CUE sheet into tracks and merges the BIN files it references into one BIN with a
 * rewritten CUE. ParseCue remembers the latest FILE line and attaches each INDEX line to the most
 * recent TRACK. MergeBins copies each distinct file once, in order. It then shifts every track's
 * INDEX times by the sector offset where that track's file begins in the merged output, using 75
 * sectors per second.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace OpenRom.Core;

/// <summary>
/// Msf is the MM:SS:FF text exactly as it appears in the cue.
/// </summary>
public sealed record CueTrackIndex(int Number, string Msf);

/// <summary>
/// File is joined to the cue's directory, while RelFile is only the file name. File is null when a
/// TRACK comes before any matching FILE line.
/// </summary>
public sealed class CueTrack
{
    public required int TrackNumber { get; init; }
    public required string Mode { get; init; }
    public required string File { get; init; }
    public required string RelFile { get; init; }
    public List<CueTrackIndex> Indexes { get; } = [];
}

public sealed record BinMergeResult(string MergedBinPath, string MergedCuePath);

public static partial class BinMerger
{
    /// <summary>
    /// Accepts a double-quoted, single-quoted or bare name, but only for BINARY files. A WAVE line
    /// does not match, so the tracks that follow keep the previous file.
    /// </summary>
    [GeneratedRegex(@"FILE\s+(?:""(?<name>[^""]+)""|'(?<name>[^']+)'|(?<name>\S+))\s+BINARY", RegexOptions.IgnoreCase)]
    private static partial Regex FileRegex();

    [GeneratedRegex(@"TRACK\s+(\d+)\s+([^\s]+)", RegexOptions.IgnoreCase)]
    private static partial Regex TrackRegex();

    [GeneratedRegex(@"INDEX\s+(\d+)\s+(\d{2}:\d{2}:\d{2})", RegexOptions.IgnoreCase)]
    private static partial Regex IndexRegex();

    /// <summary>
    /// Example: 4577 sectors is 1 minute with 77 left over, which is 1 second and 2 frames, giving
    /// "01:01:02".
    /// </summary>
    private static string SectorsToMsf(int sectors)
    {
        const int framesPerMinute = 75 * 60;
        var m = Math.DivRem(sectors, framesPerMinute, out var remainingSeconds);
        var s = Math.DivRem(remainingSeconds, 75, out var f);
        return $"{m:D2}:{s:D2}:{f:D2}";
    }

    /// <summary>
    /// This is the inverse of SectorsToMsf: "01:01:02" gives (60 + 1) * 75 + 2 = 4577.
    /// </summary>
    internal static int MsfToSectors(string msf)
    {
        var parts = msf.Split(':').Select(s => int.Parse(s, CultureInfo.InvariantCulture)).ToArray();
        return ((parts[0] * 60) + parts[1]) * 75 + parts[2];
    }

    /// <summary>
    /// Used only to count a file's sectors. Any mode without 2048 or 2336 in it, such as AUDIO or
    /// MODE2/2352, counts as 2352 bytes per sector.
    /// </summary>
    private static int GetSectorSize(string mode)
    {
        if (mode.Contains("2048", StringComparison.Ordinal))
        {
            return 2048;
        }

        if (mode.Contains("2336", StringComparison.Ordinal))
        {
            return 2336;
        }

        return 2352;
    }

    public static List<CueTrack> ParseCue(string cuePath)
    {
        var cueDir = Internal.PathUtil.DirName(cuePath);
        var tracks = new List<CueTrack>();
        string? currentFile = null;

        foreach (var rawLine in File.ReadLines(cuePath))
        {
            var line = rawLine.Trim();

            var fileMatch = FileRegex().Match(line);
            if (fileMatch.Success)
            {
                // Path.Combine keeps a rooted name as it is, so absolute FILE paths are not moved
                // under the cue directory.
                currentFile = Path.Combine(cueDir, fileMatch.Groups["name"].Value);
                continue;
            }

            var trackMatch = TrackRegex().Match(line);
            if (trackMatch.Success)
            {
                tracks.Add(new CueTrack
                {
                    TrackNumber = int.Parse(trackMatch.Groups[1].Value, CultureInfo.InvariantCulture),
                    Mode = trackMatch.Groups[2].Value,
                    File = currentFile!,
                    RelFile = currentFile is not null ? Path.GetFileName(currentFile) : string.Empty,
                });
                continue;
            }

            var indexMatch = IndexRegex().Match(line);
            // An INDEX line that comes before any TRACK line is ignored.
            if (indexMatch.Success && tracks.Count > 0)
            {
                tracks[^1].Indexes.Add(new CueTrackIndex(
                    int.Parse(indexMatch.Groups[1].Value, CultureInfo.InvariantCulture),
                    indexMatch.Groups[2].Value));
            }
        }

        return tracks;
    }

    /// <summary>
    /// Merge multi-track BIN/CUE into a single continuous BIN plus an adjusted CUE,
    /// shifting INDEX MSFs and carrying the original track layout. Reports
    /// read-copy progress as 0..100 percent of total bytes.
    /// </summary>
    public static BinMergeResult MergeBins(string cuePath, string? outputDir = null, Action<double>? onProgress = null)
    {
        if (!File.Exists(cuePath))
        {
            throw new FileNotFoundException("CUE file not found: " + cuePath, cuePath);
        }

        var targetDir = !string.IsNullOrEmpty(outputDir)
            ? outputDir
            : Internal.PathUtil.DirName(cuePath);
        Directory.CreateDirectory(targetDir);

        var tracks = ParseCue(cuePath);
        if (tracks.Count == 0)
        {
            throw new InvalidDataException("No tracks found in CUE file: " + cuePath);
        }

        // Throws on the first missing file. A null File from a TRACK with no preceding FILE line
        // is reported here too.
        foreach (var track in tracks.Where(track => track.File is null || !File.Exists(track.File)))
        {
            throw new FileNotFoundException("Referenced BIN file not found: " + track.File, track.File);
        }

        var baseName = Internal.PathUtil.StripLastExtension(Path.GetFileName(cuePath));
        var mergedBinName = baseName + "_merged.bin";
        var mergedBinPath = Path.Combine(targetDir, mergedBinName);
        var mergedCuePath = Path.Combine(targetDir, baseName + "_merged.cue");

        // Used only for the progress percentage. Tracks that share a FILE line count its bytes once.
        long totalBytes = tracks.Where((track, i) => i == 0 || track.File != tracks[i - 1].File)
            .Sum(track => new FileInfo(track.File).Length);
        long processedBytes = 0;
        // accumulatedSectors counts the sectors of every file copied so far. fileStartSectors is
        // the sector where the current file starts.
        var accumulatedSectors = 0;
        var fileStartSectors = 0;
        string? previousFile = null;
        var cueContent = new StringBuilder();
        cueContent.Append($"FILE \"{mergedBinName}\" BINARY\n");

        using (var outputStream = File.Create(mergedBinPath))
        {
            var buffer = new byte[1024 * 1024];

            foreach (var track in tracks)
            {
                var srcFile = track.File!;
                // Several TRACKs under one FILE line share its bytes: the file is copied, and its
                // sectors counted, only for the first of them.
                var newFile = srcFile != previousFile;
                previousFile = srcFile;
                var trackSize = new FileInfo(srcFile).Length;
                var sectorSize = GetSectorSize(track.Mode);
                // Sectors are counted by integer division using the first track's mode. Example: a
                // MODE2/2352 file of 2352000 bytes gives 1000 sectors, so the next file's INDEX 01
                // 00:00:00 becomes 00:13:25.
                var trackSectors = newFile ? (int)(trackSize / sectorSize) : 0;
                if (newFile) fileStartSectors = accumulatedSectors;

                // A track with no INDEX lines gets INDEX 01 at its file's start.
                var newIndexes = track.Indexes.Count > 0
                    ? track.Indexes.Select(index => index with { Msf = SectorsToMsf(fileStartSectors + MsfToSectors(index.Msf)) }).ToList()
                    : [new CueTrackIndex(1, SectorsToMsf(fileStartSectors))];

                cueContent.Append($"  TRACK {track.TrackNumber:D2} {track.Mode}\n");
                foreach (var index in newIndexes)
                {
                    cueContent.Append($"    INDEX {index.Number:D2} {index.Msf}\n");
                }

                accumulatedSectors += trackSectors;
                // The skip comes after the cue lines and sector bookkeeping, so later tracks that
                // share a file still get their entries.
                if (!newFile) continue;

                using var inputStream = File.OpenRead(srcFile);
                int read;
                while ((read = inputStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    outputStream.Write(buffer, 0, read);
                    processedBytes += read;
                    if (onProgress is not null && totalBytes > 0)
                    {
                        onProgress(Math.Clamp(processedBytes * 100.0 / totalBytes, 0, 100));
                    }
                }
            }
        }

        // This still reaches 100 when totalBytes is 0, in which case the loop reports nothing.
        onProgress?.Invoke(100.0);

        // The CUE is written after the BIN stream closes. Its single FILE line names the merged
        // BIN relatively, so the two files must stay in the same folder.
        File.WriteAllText(mergedCuePath, cueContent.ToString());
        return new BinMergeResult(mergedBinPath, mergedCuePath);
    }
}
