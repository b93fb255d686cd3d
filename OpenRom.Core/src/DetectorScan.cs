using System.Buffers.Binary;

namespace OpenRom.Core;

/// <summary>File scans that reach past the header buffer.</summary>
public static partial class Detector
{
    private static bool FileHasXboxMagicSlow(string filepath)
    {
        try
        {
            using var fs = File.OpenRead(filepath);
            if (fs.Length < XboxOffset2 + XboxMagic.Length) return false;
            fs.Position = XboxOffset2;
            var buf = new byte[XboxMagic.Length];
            return fs.ReadAtLeast(buf, buf.Length, throwOnEndOfStream: false) == buf.Length
                && buf.AsSpan().SequenceEqual(XboxMagic);
        }
        catch { return false; }
    }

    /// <summary>
    /// Walks a v5 CHD's metadata chain: each entry is a 4-byte tag, a flags byte, a 3-byte length
    /// and the 8-byte offset of the next entry, big-endian; offset 0 ends the chain.
    /// </summary>
    private static bool HasGdRomMetadata(string filepath, long firstMetaOffset)
    {
        try
        {
            using var fs = File.OpenRead(filepath);
            var entry = new byte[16];
            var seen = new HashSet<long>();
            for (long offset = firstMetaOffset; offset > 0 && offset + 16 <= fs.Length && seen.Add(offset);
                 offset = BinaryPrimitives.ReadInt64BigEndian(entry.AsSpan(8)))
            {
                fs.Position = offset;
                if (fs.ReadAtLeast(entry, entry.Length, throwOnEndOfStream: false) < entry.Length) return false;
                if (entry.AsSpan(0, 4).SequenceEqual("CHGD"u8)) return true;
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Byte offsets of the data tracks in a raw 2352-byte-sector image without a usable sheet: a
    /// sector with the sync pattern, clear or byte-pair-swapped, at the start of the image or after
    /// sectors without it. [0] when there is none.
    /// </summary>
    private static List<long> RawDataTrackStarts(string rawImage)
    {
        ReadOnlySpan<byte> swappedSync = new byte[]
            { 0xFF, 0x00, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x00, 0xFF };
        var starts = new List<long>();
        try
        {
            using var fs = File.OpenRead(rawImage);
            var chunk = new byte[2352 * 256];
            bool previousHadSync = false;
            long position = 0;
            int n;
            while ((n = fs.ReadAtLeast(chunk, chunk.Length, throwOnEndOfStream: false)) >= 12)
            {
                for (int off = 0; off + 12 <= n; off += 2352)
                {
                    var sync = chunk.AsSpan(off, 12);
                    bool hasSync = sync.SequenceEqual(SectorSync) || sync.SequenceEqual(swappedSync);
                    if (hasSync && !previousHadSync) starts.Add(position + off);
                    previousHadSync = hasSync;
                }
                position += n;
                if (n < chunk.Length) break;
            }
        }
        catch { }
        return starts.Count > 0 ? starts : [0L];
    }
}
