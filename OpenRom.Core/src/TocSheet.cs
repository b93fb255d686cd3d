using System.Text.RegularExpressions;

namespace OpenRom.Core;

/// <summary>
/// Reads cdrdao TOC sheets: the tracks, the file each track reads from, its offset and
/// length, and the pregap sectors that a raw data track may carry inside its file.
/// </summary>
public static partial class TocSheet
{
    private static readonly string[] Headers =
        ["CD_ROM_XA", "CD_ROM", "CD_DA", "CD_I"];
    private const int MaxTocBytes = 1 << 20;
    private const int SectorSize = 2352;

    /// <summary>The tracks of the sheet, each starting after any pregap held in its file.</summary>
    public static List<TocTrack> Parse(string path)
    {
        // The raw entries keep the offset and length from the file line; each track is then moved
        // past its hidden pregap. Example: offset 0, 1000 frames and 150 hidden give offset 352800
        // and 850 frames.
        var entries = Read(path, out _);
        return entries.Select(t => new TocTrack(t.Mode, t.File!,
            t.Offset + t.Hidden * SectorSize, t.Frames is { } f ? f - t.Hidden : null, t.Swap)).ToList();
    }

    /// <summary>Rewrites the file line of each track whose pregap sectors are held in its
    /// file, so that the offset skips them and the length leaves them out.</summary>
    /// <returns>The fixed sheet text, or <see langword="null"/> if there is nothing to fix or the sheet cannot be read.</returns>
    public static string? Repair(string path)
    {
        try
        {
            var entries = Read(path, out var lines);
            // Null means no track holds a pregap in its file, so the sheet is left alone.
            if (!entries.Any(t => t.Hidden > 0)) return null;

            foreach (var track in entries.Where(t => t.Hidden > 0))
            {
                // The new length leaves out the hidden sectors. A minute is 4500 frames (60 × 75),
                // so 18000 frames is written as 04:00:00.
                long address = track.Frames!.Value - track.Hidden;
                string msf = $"{address / 4500:00}:{address / 75 % 60:00}:{address % 75:00}";
                string offset = (track.Offset + track.Hidden * SectorSize)
                    .ToString(System.Globalization.CultureInfo.InvariantCulture);
                // Keeps the line up to and including the closing quote of the file name, then
                // writes SWAP, offset and length afresh; anything after the old length is dropped.
                lines[track.FileLine] = $"{lines[track.FileLine][..track.FileNameEnd]} {(track.Swap ? "SWAP " : "")}#{offset} {msf}";
            }
            // Lines are joined with CRLF and end with a final line break, whatever the sheet used.
            return string.Join("\r\n", lines) + "\r\n";
        }
        catch
        {
            // A sheet that cannot be read, or holds a malformed number, also gives null.
            return null;
        }
    }

    /// <summary>Whether the file starts like a TOC sheet.</summary>
    public static bool IsToc(string path)
    {
        try
        {
            var info = new FileInfo(path);
            // Empty files and files over 1 MiB are never sheets, which also bounds what FindFor
            // opens.
            if (!info.Exists || info.Length is 0 or > MaxTocBytes) return false;
            using var reader = new StreamReader(path, System.Text.Encoding.Latin1);
            // Only the first 64 lines are read, blank and comment lines included; the first other
            // line decides.
            for (int lines = 0; lines++ < 64 && reader.ReadLine() is { } line;)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("//", StringComparison.Ordinal)) continue;
                // The header must be the whole trimmed line, with exact case.
                return Headers.Any(h => line.Equals(h, StringComparison.Ordinal));
            }
        }
        catch { }
        return false;
    }

    /// <summary>The sheet in the same directory that names this file.</summary>
    public static string? FindFor(string binPath)
    {
        try
        {
            string bin = Path.GetFullPath(binPath);
            string? dir = Path.GetDirectoryName(bin);
            if (dir is null) return null;
            // The size filter and the 500-file cap bound the work; files past the cap are never
            // tried.
            foreach (var file in new DirectoryInfo(dir).EnumerateFiles().Where(f => f.Length <= MaxTocBytes).Take(500))
            {
                if (!IsToc(file.FullName)) continue;
                // Parse resolves each file name against the sheet's directory, so full paths are
                // compared, ignoring case. A sheet that fails to parse is passed over.
                try
                {
                    if (Parse(file.FullName).Any(t => string.Equals(t.File, bin, StringComparison.OrdinalIgnoreCase)))
                        return file.FullName;
                }
                catch { }
            }
        }
        catch { }
        return null;
    }

    private sealed class Entry(string mode)
    {
        public string Mode = mode;
        public string? File;
        public long Offset;
        public long? Frames;
        public int FileLine = -1;
        public int FileNameEnd;
        public bool Swap;
        /// <summary>
        /// Sum of ZERO and SILENCE lengths seen before the track's file line.
        /// </summary>
        public long Zero;
        public long Start;
        /// <summary>
        /// Pregap frames found inside the file; 0 when none.
        /// </summary>
        public long Hidden;
    }

    [GeneratedRegex(@"^\s*TRACK\s+(\S+)", RegexOptions.IgnoreCase)]
    private static partial Regex TrackRegex();
    [GeneratedRegex(@"^\s*(?:DATAFILE|AUDIOFILE|FILE)\s+""([^""]+)""(?:\s+SWAP)?(?:\s+#(\d+))?(?:\s+(\d+:\d+:\d+))?", RegexOptions.IgnoreCase)]
    private static partial Regex FileRegex();
    [GeneratedRegex(@"^\s*(ZERO|SILENCE|START)\b.*?(\d+:\d+:\d+)", RegexOptions.IgnoreCase)]
    private static partial Regex GapRegex();

    /// <summary>Decodes a BCD byte.</summary>
    internal static int BcdToInt(byte b) => (b >> 4) * 10 + (b & 0x0F);

    /// <summary>
    /// The address a raw sector carries after its 12 sync bytes, as frames less the 150-frame
    /// lead-in; null without a sync pattern or when the read fails.
    /// </summary>
    internal static long? SectorAddress(string file, long offset)
    {
        try
        {
            using var fs = File.OpenRead(file);
            var header = new byte[15];
            fs.Position = offset;
            if (fs.ReadAtLeast(header, header.Length, throwOnEndOfStream: false) < header.Length
                || !header.AsSpan(0, 12).SequenceEqual(Detector.SectorSync))
                return null;
            return (BcdToInt(header[12]) * 60L + BcdToInt(header[13])) * 75 + BcdToInt(header[14]) - 150;
        }
        catch { return null; }
    }

    private static List<Entry> Read(string path, out string[] lines)
    {
        string dir = Path.GetDirectoryName(Path.GetFullPath(path)) ?? string.Empty;
        List<Entry> tracks = [];
        lines = File.ReadAllLines(path, System.Text.Encoding.Latin1);
        Entry? track = null;
        for (int line = 0; line < lines.Length; line++)
        {
            string text = lines[line];
            if (TrackRegex().Match(text) is { Success: true } t)
            {
                tracks.Add(track = new Entry(t.Groups[1].Value));
            }
            else if (track is not null)
            {
                // Only the first file line of a track counts; later ones fall through to the gap
                // check.
                if (track.File is null && FileRegex().Match(text) is { Success: true } f)
                {
                    track.File = Path.Combine(dir, f.Groups[1].Value);
                    track.Offset = f.Groups[2].Success
                        ? long.Parse(f.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture) : 0;
                    track.Frames = f.Groups[3].Success ? MsfToFrames(f.Groups[3].Value) : null;
                    track.FileLine = line;
                    track.FileNameEnd = f.Groups[1].Index + f.Groups[1].Length + 1;
                    track.Swap = text[track.FileNameEnd..].Contains(" SWAP", StringComparison.OrdinalIgnoreCase);
                    continue;
                }

                if (GapRegex().Match(text) is { Success: true } g)
                {
                    long frames = MsfToFrames(g.Groups[2].Value);
                    // START may come from any line of the track; zero gaps count only before the
                    // file line.
                    if (g.Groups[1].Value.Equals("START", StringComparison.OrdinalIgnoreCase))
                        track.Start = frames;
                    else if (track.File is null)
                        track.Zero += frames;
                }
            }
        }

        // Position of each track on the disc in frames, counting the zero gaps that
        // are not held in a file.
        long? position = 0;
        foreach (var t in tracks)
        {
            // Checked only when every earlier track had a length, so the position is known, and
            // when zero gaps cover the START gap and the track is longer than it.
            if (position.HasValue && t.File is not null && t.Start > 0 && t.Zero >= t.Start
                && t.Frames > t.Start)
            {
                // A raw data track holds its pregap in the file when the sector after it
                // carries the address that sector has on the disc.
                string mode = t.Mode.ToUpperInvariant();
                if ((mode is "MODE1_RAW" or "MODE2_RAW")
                    && SectorAddress(t.File, t.Offset + t.Start * SectorSize) == position + t.Start)
                    t.Hidden = t.Start;
            }
            // A track without a length makes every later position unknown. A hidden gap already
            // lies inside the frames, so its zero length is not added again.
            position = t.Frames is { } frames ? position + frames + (t.Hidden > 0 ? 0 : t.Zero) : null;
        }
        return tracks;
    }

    /// <summary>
    /// Frames at 75 per second: 01:02:03 is (1 × 60 + 2) × 75 + 3 = 4653. A malformed field throws.
    /// </summary>
    private static long MsfToFrames(string msf)
    {
        var p = msf.Split(':');
        return ((long.Parse(p[0], System.Globalization.CultureInfo.InvariantCulture) * 60
            + long.Parse(p[1], System.Globalization.CultureInfo.InvariantCulture)) * 75)
            + long.Parse(p[2], System.Globalization.CultureInfo.InvariantCulture);
    }
}
