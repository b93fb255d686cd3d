using System.Buffers.Binary;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;

namespace OpenRom.Core;

/// <summary>
/// Prepares a CD image for the "lossy" CD audio codec: copies every file a .cue or .toc sheet
/// names into a work folder, data unchanged, and rounds away the low bits of the audio samples
/// so that the FLAC stage of chdman compresses them far better.
/// </summary>
public static partial class LossyAudio
{
    /// <summary>One CD sector of audio: 588 stereo frames of 16-bit samples.</summary>
    private const int BlockBytes = 2352;
    private const int MaxBits = 8;
    /// <summary>A block keeps nine significant bits above what it loses.</summary>
    private const int KeptBits = 9;

    public sealed class Prepared
    {
        /// <summary>The rewritten sheet, of the same kind as the source, in WorkDirectory.</summary>
        public required string CuePath { get; init; }
        public required string WorkDirectory { get; init; }
        public double AudioSeconds { get; init; }
        /// <summary>Bits removed per audio sample, over all the audio.</summary>
        public double AverageBitsRemoved { get; init; }
    }

    private sealed record AudioRange(long Start, long End, bool BigEndian);

    [GeneratedRegex(@"^(\s*(?:FILE|DATAFILE|AUDIOFILE)\s+)(?:""(?<name>[^""]+)""|'(?<name>[^']+)'|(?<name>\S+))", RegexOptions.IgnoreCase)]
    private static partial Regex FileLineRegex();

    /// <summary>
    /// Returns null when the sheet has no audio track; otherwise writes the files and the new
    /// sheet into workDirectory. Progress runs from 0 to 100 over the bytes written.
    /// </summary>
    public static Prepared? Prepare(string sheetPath, string workDirectory, Action<string>? log = null, Action<double>? progress = null)
    {
        var files = TocSheet.IsToc(sheetPath) ? TocRanges(sheetPath) : CueRanges(sheetPath);
        if (!files.Any(f => f.Value.Count > 0)) return null;

        Directory.CreateDirectory(workDirectory);
        long total = Math.Max(1, files.Sum(f => new FileInfo(f.Key).Length));
        long written = 0, audioBytes = 0;
        double removedBits = 0;
        int shown = 0;
        progress?.Invoke(0);

        var block = new byte[BlockBytes];
        foreach (var (file, ranges) in files)
        {
            log?.Invoke($"[LOSSY] {Path.GetFileName(file)}: {ranges.Count} audio track(s)");
            using var input = File.OpenRead(file);
            using var output = File.Create(Path.Combine(workDirectory, Path.GetFileName(file)));
            while (true)
            {
                long pos = input.Position;
                var range = ranges.FirstOrDefault(r => pos >= r.Start && pos < r.End);
                // Outside the audio, the copy stops at the next range so that no block straddles
                // a track boundary.
                long limit = range?.End ?? ranges.Where(r => r.Start > pos).Select(r => r.Start).DefaultIfEmpty(long.MaxValue).Min();
                var span = block.AsSpan(0, (int)Math.Min(BlockBytes, limit - pos));
                int n = input.ReadAtLeast(span, span.Length, throwOnEndOfStream: false);
                if (n == 0) break;
                if (range is not null)
                {
                    removedBits += (double)ReduceBlock(block.AsSpan(0, n & ~1), range.BigEndian) * (n / 2);
                    audioBytes += n;
                }
                output.Write(block, 0, n);
                written += n;
                int pct = (int)(written * 100 / total);
                if (pct > shown) progress?.Invoke(shown = Math.Min(pct, 100));
            }
        }

        var sheetOut = Path.Combine(workDirectory, Path.GetFileName(sheetPath));
        var lines = File.ReadAllLines(sheetPath, Encoding.Latin1).Select(line => FileLineRegex().Replace(line, m =>
            $"{m.Groups[1].Value}\"{Path.GetFileName(m.Groups["name"].Value)}\""));
        File.WriteAllLines(sheetOut, lines, Encoding.Latin1);
        progress?.Invoke(100);

        return new Prepared
        {
            CuePath = sheetOut,
            WorkDirectory = workDirectory,
            AudioSeconds = audioBytes / (44100.0 * 4),
            AverageBitsRemoved = audioBytes > 0 ? removedBits / (audioBytes / 2) : 0,
        };
    }

    /// <summary>
    /// Rounds away the low bits of every sample in the block: loud blocks lose more bits than quiet
    /// ones, silence none, at most eight. Returns the bits removed from each sample.
    /// </summary>
    private static int ReduceBlock(Span<byte> block, bool bigEndian)
    {
        static int Read(Span<byte> sample, bool bigEndian) => bigEndian
            ? BinaryPrimitives.ReadInt16BigEndian(sample)
            : BinaryPrimitives.ReadInt16LittleEndian(sample);

        int count = block.Length / 2;
        int peak = 0;
        for (int i = 0; i < count; i++) peak = Math.Max(peak, Math.Abs(Read(block[(i * 2)..], bigEndian)));
        int bits = Math.Clamp(32 - BitOperations.LeadingZeroCount((uint)peak) - KeptBits, 0, MaxBits);
        if (bits == 0) return 0;

        int top = short.MaxValue & ~((1 << bits) - 1);
        for (int i = 0; i < count; i++)
        {
            // Round to the nearest multiple of 2^bits, kept inside the 16-bit range.
            short value = (short)Math.Clamp(((Read(block[(i * 2)..], bigEndian) + (1 << (bits - 1))) >> bits) << bits, short.MinValue, top);
            if (bigEndian) BinaryPrimitives.WriteInt16BigEndian(block[(i * 2)..], value);
            else BinaryPrimitives.WriteInt16LittleEndian(block[(i * 2)..], value);
        }
        return bits;
    }

    /// <summary>
    /// Each file of a cue sheet, in order, with the byte ranges of its audio tracks. A track runs
    /// from its first index to the first index of the next track in the same file.
    /// </summary>
    private static OrderedDictionary<string, List<AudioRange>> CueRanges(string cuePath)
    {
        static long Start(CueTrack t) => t.Indexes.Count == 0 ? 0 : t.Indexes.Min(i => BinMerger.MsfToSectors(i.Msf)) * (long)BlockBytes;

        var files = new OrderedDictionary<string, List<AudioRange>>();
        // A FILE of another kind than BINARY (WAVE, MOTOROLA) is not read here; such a sheet stays lossless.
        if (File.ReadLines(cuePath).Any(l => FileLineRegex().IsMatch(l) && !l.TrimEnd().EndsWith("BINARY", StringComparison.OrdinalIgnoreCase))) return files;
        foreach (var group in BinMerger.ParseCue(cuePath).Where(t => t.File is not null).GroupBy(t => t.File))
        {
            var tracks = group.ToList();
            files[group.Key] = tracks
                .Select((t, i) => (t, i))
                .Where(x => x.t.Mode.Equals("AUDIO", StringComparison.OrdinalIgnoreCase))
                .Select(x => new AudioRange(Start(x.t), x.i + 1 < tracks.Count ? Start(tracks[x.i + 1]) : long.MaxValue, false))
                .ToList();
        }
        return files;
    }

    /// <summary>Each file of a TOC sheet with its audio ranges; samples are big-endian unless SWAP is given.</summary>
    private static OrderedDictionary<string, List<AudioRange>> TocRanges(string tocPath)
    {
        var files = new OrderedDictionary<string, List<AudioRange>>();
        foreach (var group in TocSheet.Parse(tocPath).GroupBy(t => t.File))
        {
            files[group.Key] = group.Where(t => t.IsAudio)
                .Select(t => new AudioRange(t.Offset, t.Frames is { } f ? t.Offset + f * BlockBytes : long.MaxValue, !t.Swap))
                .ToList();
        }
        return files;
    }
}
