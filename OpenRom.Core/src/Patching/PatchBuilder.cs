using System.Text;
using OpenRom.Core.Internal;

namespace OpenRom.Core.Patching;

/// <summary>
/// Creates patches in the supported formats. The IPS family, PPF3 and APS records hold
/// only the bytes that differ from the original.
/// </summary>
public static class PatchBuilder
{
    /// <summary>Format names offered for patch creation.</summary>
    public static readonly IReadOnlyList<string> Formats =
        ["xdelta", "IPS", "IPS32", "BPS", "UPS", "EBP", "PPF3", "APS (GBA)", "APS (N64)", "DCP"];

    /// <summary>Description written into the PPF3 and N64 APS headers.</summary>
    private const string DefaultDescription = "Created with OpenROM";

    /// <summary>
    /// Any name not listed maps to .xdelta.
    /// </summary>
    public static string ExtensionFor(string format) => format.ToLowerInvariant() switch
    {
        "ips" => ".ips",
        "ips32" => ".ips32",
        "bps" => ".bps",
        "ups" => ".ups",
        "ebp" => ".ebp",
        "ppf" or "ppf3" => ".ppf",
        "aps" or "aps (gba)" or "aps (n64)" or "aps_gba" or "aps_n64" => ".aps",
        "dcp" => ".dcp",
        _ => ".xdelta",
    };

    public static bool ComparesFolders(string format) => format.Equals("dcp", StringComparison.OrdinalIgnoreCase);

    /// <summary>Writes a patch. DCP compares two folders; every other format compares two files.</summary>
    public static PatchBuildReport Build(string originalPath, string modifiedPath, string outputPath, string format)
    {
        string key = format.ToLowerInvariant();

        // DCP works on folders, skips the same-path check and writes no manifest.
        if (key == "dcp")
        {
            if (!Directory.Exists(originalPath)) throw new PatchException($"Original directory not found: {originalPath}");
            if (!Directory.Exists(modifiedPath)) throw new PatchException($"Modified directory not found: {modifiedPath}");
            new DcpBuilder(originalPath, modifiedPath, outputPath, true).Build();
        }
        else
        {
            if (!File.Exists(originalPath)) throw new PatchException($"Original ROM file not found: {originalPath}");
            if (!File.Exists(modifiedPath)) throw new PatchException($"Modified ROM file not found: {modifiedPath}");
            // The patch may not be written over either input.
            if (PathUtil.PathsEqual(outputPath, originalPath) || PathUtil.PathsEqual(outputPath, modifiedPath))
                throw new PatchException("The patch file must be different from both ROMs.");

            if (key == "xdelta")
            {
                // xdelta3 refuses to overwrite unless told to; replace deliberately.
                BuildXdelta(originalPath, modifiedPath, outputPath);
            }
            else
            {
                // Both files are read whole into memory and indexed with int.
                byte[] original = File.ReadAllBytes(originalPath);
                byte[] modified = File.ReadAllBytes(modifiedPath);
                byte[] patch = key switch
                {
                    "ips" => BuildIps(original, modified, wide: false, truncate: true),
                    "ebp" => BuildIps(original, modified, wide: false, truncate: false),
                    "ips32" => BuildIps(original, modified, wide: true, truncate: true),
                    "bps" => BuildBps(original, modified),
                    "ups" => BuildUps(original, modified),
                    "ppf" or "ppf3" => BuildPpf(original, modified),
                    "aps_gba" or "aps (gba)" => BuildApsGba(original, modified),
                    "aps" or "aps_n64" or "aps (n64)" => BuildApsN64(original, modified),
                    _ => throw new PatchException($"Unsupported output format: {format}"),
                };
                File.WriteAllBytes(outputPath, patch);
            }
        }

        // Mainly guards the xdelta path, where an external tool writes the file.
        if (!File.Exists(outputPath)) throw new PatchException("Patch file was not generated.");

        string? manifestPath = null;
        if (key != "dcp")
        {
            var manifest = new PatchManifest(format.ToUpperInvariant(),
                RomIdentity.FromFile(originalPath), RomIdentity.FromFile(modifiedPath));
            manifest.WriteForPatch(outputPath);
            manifestPath = PatchManifest.SidecarPath(outputPath);
        }

        return new PatchBuildReport(format.ToUpperInvariant(), new FileInfo(outputPath).Length, outputPath, manifestPath);
    }

    /// <summary>
    /// End of a record starting at start: it runs over the differing bytes and over
    /// unchanged gaps shorter than lookahead bytes, up to maxLength bytes.
    /// </summary>
    private static int FindRecordEnd(byte[] original, byte[] modified, int start, int maxLength, int lookahead)
    {
        // Every byte past the original's end counts as different.
        bool Differs(int i) => i >= original.Length || modified[i] != original[i];
        int end = start;
        while (end < modified.Length && end - start < maxLength)
        {
            if (Differs(end))
            {
                end++;
            }
            else
            {
                bool moreDiffs = false;
                // An unchanged byte stays in the record only if a differing byte follows within
                // lookahead − 1 bytes. With lookahead 3, differences at 10 and 13 give one record
                // 10..13; differences at 10 and 14 give two.
                for (int j = 1; j < lookahead && end + j < modified.Length; j++)
                {
                    if (!Differs(end + j)) continue;
                    moreDiffs = true;
                    break;
                }
                if (!moreDiffs) break;
                end++;
            }
        }
        return end;
    }

    /// <summary>
    /// Only runs of eight or more equal bytes become RLE records; shorter runs stay literal.
    /// </summary>
    private static bool IsRun(byte[] data, int start, int end) =>
        end - start >= 8 && data.AsSpan(start, end - start).IndexOfAnyExcept(data[start]) < 0;

    private static void WriteBigEndian(Stream stream, long value, int byteCount)
    {
        // Most significant byte first: 0x123456 in three bytes writes 12 34 56.
        for (int i = (byteCount - 1) * 8; i >= 0; i -= 8)
            stream.WriteByte((byte)(value >> i));
    }

    private static void WriteLittleEndian(Stream stream, long value, int byteCount)
    {
        for (int i = 0; i < byteCount; i++)
            stream.WriteByte((byte)(value >> (i * 8)));
    }

    /// <summary>
    /// IPS / EBP / IPS32 records of the bytes that differ from the original, with runs of
    /// one repeated byte stored as RLE records. A record offset that would read as the end
    /// marker (EOF, or EEOF for the 32-bit variant) is moved back one byte. With truncate,
    /// the modified size follows the end marker when the file shrinks.
    /// </summary>
    private static byte[] BuildIps(byte[] original, byte[] modified, bool wide, bool truncate)
    {
        // The 3-byte offsets of IPS and EBP reach only 0xFFFFFF.
        if (!wide && (original.Length > 0xFFFFFF || modified.Length > 0xFFFFFF))
            throw new PatchException("File too large for IPS format. Use xdelta instead.");

        int offsetBytes = wide ? 4 : 3;
        // An offset whose bytes spell the end marker would end the patch early, so such a record
        // starts one byte earlier and repeats the modified byte there.
        int gapFold = wide ? 0x4545_4F46 /* EEOF */ : 0x0045_4F46 /* EOF */;

        using var ms = new MemoryStream();
        ms.Write(wide ? "IPS32"u8 : "PATCH"u8);

        int i = 0;
        while (i < modified.Length)
        {
            // Bytes past the original's end never match, so a grown file's tail is always
            // recorded.
            if (i < original.Length && modified[i] == original[i]) { i++; continue; }

            int recordStart = i == gapFold ? i - 1 : i;
            // The size field has 2 bytes, hence the 0xFFFF cap. Size 0 marks RLE and never occurs
            // here, since each record covers a differing byte.
            int end = FindRecordEnd(original, modified, recordStart, 0xFFFF, lookahead: 3);

            WriteBigEndian(ms, recordStart, offsetBytes);
            // RLE layout: offset, size 0, 2-byte count, then the byte.
            if (IsRun(modified, recordStart, end))
            {
                WriteBigEndian(ms, 0, 2);
                WriteBigEndian(ms, end - recordStart, 2);
                ms.WriteByte(modified[recordStart]);
            }
            else
            {
                WriteBigEndian(ms, end - recordStart, 2);
                ms.Write(modified, recordStart, end - recordStart);
            }
            i = end;
        }

        ms.Write(wide ? "EEOF"u8 : "EOF"u8);
        // Growth is covered by the records, so only a shrink needs the size after the marker. EBP
        // never writes it.
        if (truncate && modified.Length < original.Length)
            WriteBigEndian(ms, modified.Length, offsetBytes);
        return ms.ToArray();
    }

    /// <summary>
    /// Variable-length number shared by UPS and BPS: seven bits per byte, the top bit
    /// marks the last byte, and each continuation subtracts one so that no value has
    /// two encodings.
    /// </summary>
    private static void EncodeNumber(Stream stream, long value)
    {
        // Example: 127 is 0xFF; 128 is 0x00 0x80, because the continuation takes one off the
        // remainder.
        while (true)
        {
            byte b = (byte)(value & 0x7F);
            value >>= 7;
            if (value == 0) { stream.WriteByte((byte)(b | 0x80)); break; }
            stream.WriteByte(b);
            value--;
        }
    }

    /// <summary>Appends the CRC32 of the original, the modified file and the patch so far.</summary>
    private static byte[] WithChecksums(MemoryStream patch, byte[] original, byte[] modified)
    {
        WriteLittleEndian(patch, Checksums.Crc32(original), 4);
        WriteLittleEndian(patch, Checksums.Crc32(modified), 4);
        // The third CRC covers the header, the body and the two CRCs just written, so it must come
        // last. GetBuffer avoids a copy, hence the length limit.
        WriteLittleEndian(patch, Checksums.Crc32(patch.GetBuffer().AsSpan(0, (int)patch.Length)), 4);
        return patch.ToArray();
    }

    /// <summary>UPS: XOR-based patch, self-inverse (applying it to the modified file
    /// gives back the original), hence the two checksums over both files.</summary>
    private static byte[] BuildUps(byte[] original, byte[] modified)
    {
        // Past either file's end, the XOR is taken against zero, so the other file's bytes
        // themselves are stored: the patch covers the longer of the two.
        byte Xor(int i) => (byte)((i < original.Length ? original[i] : 0) ^ (i < modified.Length ? modified[i] : 0));
        int size = Math.Max(original.Length, modified.Length);

        using var ms = new MemoryStream();
        ms.Write("UPS1"u8);
        EncodeNumber(ms, original.Length);
        EncodeNumber(ms, modified.Length);

        int last = 0;
        int i = 0;
        while (i < size)
        {
            if (Xor(i) == 0) { i++; continue; }
            // The distance counts from the byte after the previous block's terminator.
            EncodeNumber(ms, i - last);
            while (i < size && Xor(i) != 0) ms.WriteByte(Xor(i++));
            ms.WriteByte(0);
            // The terminator stands for a byte whose XOR is zero. Example: blocks at 5..6 and at
            // 10 write the distances 5 and 2.
            last = i + 1;
        }
        return WithChecksums(ms, original, modified);
    }

    /// <summary>BPS (beat): a source-read action for bytes the original already has at the
    /// same place, a target-read action carrying the bytes for the rest.</summary>
    private static byte[] BuildBps(byte[] original, byte[] modified)
    {
        bool Same(int i) => i < original.Length && modified[i] == original[i];
        using var ms = new MemoryStream();
        ms.Write("BPS1"u8);
        EncodeNumber(ms, original.Length);
        EncodeNumber(ms, modified.Length);
        EncodeNumber(ms, 0); // no patch metadata
        int i = 0;
        while (i < modified.Length)
        {
            int sameRun = 0;
            while (i + sameRun < modified.Length && Same(i + sameRun)) sameRun++;
            // Action word is (length − 1) << 2, with the kind in the low bits: 0 reads from the
            // original, 1 from the patch. Four matching bytes encode as 12.
            if (sameRun > 0) { EncodeNumber(ms, ((long)(sameRun - 1) << 2) | 0); i += sameRun; }
            int diffRun = 0;
            while (i + diffRun < modified.Length && !Same(i + diffRun)) diffRun++;
            if (diffRun > 0)
            {
                EncodeNumber(ms, ((long)(diffRun - 1) << 2) | 1);
                ms.Write(modified, i, diffRun);
                i += diffRun;
            }
        }
        return WithChecksums(ms, original, modified);
    }

    /// <summary>
    /// PPF3: records of up to 255 modified bytes, each with a 64-bit offset; no block
    /// check and no undo data.
    /// </summary>
    private static byte[] BuildPpf(byte[] original, byte[] modified, string description = DefaultDescription, byte imageType = 0)
    {
        using var ms = new MemoryStream();
        ms.Write("PPF30"u8);
        ms.WriteByte(2); // encoding method (PPF3)
        // The description is cut to 50 characters and padded with spaces; non-ASCII characters
        // become '?'.
        var desc = Enumerable.Repeat((byte)' ', 50).ToArray();
        Encoding.ASCII.GetBytes(description.Length > 50 ? description[..50] : description).CopyTo(desc, 0);
        ms.Write(desc);
        ms.WriteByte(imageType);     // 0 = BIN/ISO, 1 = GI
        ms.WriteByte(0);             // no block check
        ms.WriteByte(0);             // no undo data either
        ms.WriteByte(0);             // fill byte

        int i = 0;
        while (i < modified.Length)
        {
            if (i < original.Length && modified[i] == original[i]) { i++; continue; }
            // The record length is one byte, hence 255.
            int end = FindRecordEnd(original, modified, i, 0xFF, lookahead: 4);
            WriteLittleEndian(ms, i, 8);
            ms.WriteByte((byte)(end - i));
            ms.Write(modified, i, end - i);
            i = end;
        }
        return ms.ToArray();
    }

    /// <summary>APS for GBA: fixed 64 KB blocks, each stored as a CRC16 pair (original and
    /// modified) plus the byte XOR between them; blocks identical in both files are dropped.</summary>
    private static byte[] BuildApsGba(byte[] original, byte[] modified)
    {
        void LoadChunk(byte[] source, int offset, byte[] chunk)
        {
            Array.Clear(chunk);
            if (offset < source.Length)
                source.AsSpan(offset, Math.Min(chunk.Length, source.Length - offset)).CopyTo(chunk);
        }

        using var ms = new MemoryStream();
        ms.Write("APS1"u8);
        WriteLittleEndian(ms, original.Length, 4);
        WriteLittleEndian(ms, modified.Length, 4);

        var bufOriginal = new byte[0x10000];
        var bufModified = new byte[0x10000];
        var xor = new byte[0x10000];
        // Blocks cover the longer file, and bytes past either file's end read as zero. Example: a
        // 0x18000-byte file gives blocks at 0 and 0x10000, the second half padding.
        for (int offset = 0; offset < Math.Max(original.Length, modified.Length); offset += 0x10000)
        {
            LoadChunk(original, offset, bufOriginal);
            LoadChunk(modified, offset, bufModified);
            // Blocks equal in both files, padding included, are left out.
            if (bufOriginal.AsSpan().SequenceEqual(bufModified)) continue;

            for (int i = 0; i < 0x10000; i++) xor[i] = (byte)(bufOriginal[i] ^ bufModified[i]);
            WriteLittleEndian(ms, offset, 4);
            WriteLittleEndian(ms, Checksums.Crc16(bufOriginal), 2);
            WriteLittleEndian(ms, Checksums.Crc16(bufModified), 2);
            ms.Write(xor);
        }
        return ms.ToArray();
    }

    /// <summary>
    /// APS for N64: records with little-endian 32-bit offsets, runs of one byte stored as
    /// the byte and a count. For an N64 original the header also records its byte order,
    /// cartridge id, country code and the two header CRCs.
    /// </summary>
    private static byte[] BuildApsN64(byte[] original, byte[] modified, string description = DefaultDescription)
    {
        using var ms = new MemoryStream();
        ms.Write("APS10"u8);

        // An original counts as N64 when it holds the 64-byte header and starts with 0x37 or 0x80.
        bool n64Header = original.Length >= 0x40 && original[0] is 0x37 or 0x80;
        ms.WriteByte((byte)(n64Header ? 1 : 0)); // patch type: 1 = N64 header follows
        ms.WriteByte(0);                         // encoding method

        // Unlike PPF, the description is padded with zeros.
        var desc = new byte[50];
        Encoding.ASCII.GetBytes(description.Length > 50 ? description[..50] : description).CopyTo(desc, 0);
        ms.Write(desc);

        if (n64Header)
        {
            // Byte order of the original (0 = byte-swapped, 1 = big-endian), then the
            // cartridge id, the country code and CRC1/CRC2, all in big-endian order.
            bool swapped = original[0] == 0x37;
            ms.WriteByte((byte)(swapped ? 0 : 1));
            // A byte-swapped image stores each byte pair reversed, so each byte is read from its
            // partner offset.
            ms.WriteByte(original[swapped ? 0x3D : 0x3C]);
            ms.WriteByte(original[swapped ? 0x3C : 0x3D]);
            ms.WriteByte(original[swapped ? 0x3F : 0x3E]);

            var bootCode = original[0x10..0x18];
            // A byte-swapped original has its pairs put back into big-endian order.
            if (swapped)
                for (int j = 0; j < bootCode.Length; j += 2) (bootCode[j], bootCode[j + 1]) = (bootCode[j + 1], bootCode[j]);
            ms.Write(bootCode);
            // Five zero bytes end the header.
            ms.Write(stackalloc byte[5]);
        }

        // Size of the modified file.
        WriteLittleEndian(ms, modified.Length, 4);

        int i = 0;
        while (i < modified.Length)
        {
            if (i < original.Length && modified[i] == original[i]) { i++; continue; }
            int end = FindRecordEnd(original, modified, i, 0xFF, lookahead: 4);
            WriteLittleEndian(ms, i, 4);
            if (IsRun(modified, i, end))
            {
                // Run record: size 0, the byte, then its count, at most 255.
                ms.WriteByte(0);
                ms.WriteByte(modified[i]);
                ms.WriteByte((byte)(end - i));
            }
            else
            {
                ms.WriteByte((byte)(end - i));
                ms.Write(modified, i, end - i);
            }
            i = end;
        }
        return ms.ToArray();
    }

    private static void BuildXdelta(string originalPath, string modifiedPath, string outputPath)
    {
        // -e encodes with the original given by -s as source; -f allows replacing an existing
        // output.
        var result = ProcessRunner.Run(RomPatcher.RequireXdelta3(), ["-e", "-f", "-s", originalPath, modifiedPath, outputPath]);
        // A non-zero exit raises the error with xdelta3's message.
        if (result.ExitCode != 0) throw new PatchException($"xdelta3 creation failed: {result.StdErr.Trim()}");
    }
}

/// <summary>Patch creation failure.</summary>
public sealed class PatchException(string message) : Exception(message);
