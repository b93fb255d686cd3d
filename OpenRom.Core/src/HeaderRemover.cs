/*
 * Classifies ROM files by extension, decides whether they start with a header to strip, and writes
 * a copy without it. DetectHeader picks a system from SupportedHeaders, then checks a magic prefix
 * for NES, internal checksum pairs with a size fallback for SNES, and file size alone for GB/GBC,
 * while GBA is reported headerless. RemoveHeader calls DetectHeader and either copies the file
 * unchanged or copies everything after HeaderSize bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;

namespace OpenRom.Core;

public sealed record HeaderInfo(
    string System,
    int HeaderSize,
    bool HasHeader,
    string Confidence);

public static class HeaderRemover
{
    public static readonly IReadOnlyDictionary<string, IReadOnlyList<string>> SupportedHeaders =
        new Dictionary<string, IReadOnlyList<string>>
        {
            ["NES"] = new[] { ".nes" },
            ["SNES"] = new[] { ".smc", ".sfc", ".fig", ".swc" },
            ["GB/GBC"] = new[] { ".gb", ".gbc" },
            ["GBA"] = new[] { ".gba" },
        };

    private static ReadOnlySpan<byte> NesMagic => new byte[] { 0x4E, 0x45, 0x53, 0x1A };

    /// <summary>
    /// Reads little-endian 16-bit words at offset+28 and offset+30 and accepts them when they are
    /// bitwise complements and the first is nonzero, e.g. 0x1234 with 0xEDCB; fewer than 64 bytes
    /// from offset gives false.
    /// </summary>
    private static bool VerifySnesInternalHeader(ReadOnlySpan<byte> data, int offset)
    {
        if (data.Length < offset + 0x40)
            return false;

        int checksum = data[offset + 28] | (data[offset + 29] << 8);
        int complement = data[offset + 30] | (data[offset + 31] << 8);
        return ((checksum ^ complement) == 0xFFFF) && checksum != 0;
    }

    /// <summary>
    /// Returns at most size bytes from the file's start, fewer for a short file, so callers must
    /// allow for a short buffer.
    /// </summary>
    private static byte[] ReadPrefix(string filepath, int size)
    {
        using var fs = File.OpenRead(filepath);
        int toRead = (int)Math.Min(size, fs.Length);
        byte[] buffer = new byte[toRead];
        int read = fs.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false);
        return read == buffer.Length ? buffer : buffer[..read];
    }

    public static HeaderInfo? DetectHeader(string filepath)
    {
        if (!File.Exists(filepath))
            return null;

        string ext = Path.GetExtension(filepath).ToLowerInvariant();
        string? systemKey = SupportedHeaders
            .FirstOrDefault(kv => kv.Value.Contains(ext)).Key;
        if (systemKey is null)
            return null;

        long fileSize = new FileInfo(filepath).Length;
        // Only the SNES and GB/GBC cases use this remainder; e.g. a 524800-byte file gives 512 and
        // reads as headered.
        long mod = fileSize % 1024;

        switch (systemKey)
        {
            case "NES":
                try
                {
                    byte[] hdr = ReadPrefix(filepath, 4);
                    return hdr.AsSpan().SequenceEqual(NesMagic)
                        ? new HeaderInfo("NES", 16, true, "certain")
                        : new HeaderInfo("NES", 0, false, "certain");
                }
                catch { return null; }

            case "SNES":
                try
                {
                    // 66048 is 65984 + 64, enough for the furthest check; each headered offset
                    // lies 512 beyond a headerless one (33216 vs 32704, 65984 vs 65472), and the
                    // headered pair is tried first.
                    var h = ReadPrefix(filepath, 66048);
                    if (VerifySnesInternalHeader(h, 33216) || VerifySnesInternalHeader(h, 65984))
                        return new HeaderInfo("SNES", 512, true, "certain");
                    if (VerifySnesInternalHeader(h, 32704) || VerifySnesInternalHeader(h, 65472))
                        return new HeaderInfo("SNES", 0, false, "certain");
                }
                catch { /* fall through to modulo analysis */ }

                // Header analysis not definitive, fall back to modulo
                if (mod == 512)
                    return new HeaderInfo("SNES", 512, true, "likely");
                if (mod == 0)
                    return new HeaderInfo("SNES", 0, false, "certain");
                return new HeaderInfo("SNES", 0, false, "unlikely");

            case "GB/GBC":
                // GB/GBC relies on size alone: a remainder of 512 means a header, and any other
                // remainder means none.
                if (mod == 512)
                    return new HeaderInfo("GB/GBC", 512, true, "certain");
                if (mod == 0)
                    return new HeaderInfo("GB/GBC", 0, false, "certain");
                return new HeaderInfo("GB/GBC", 0, false, "likely");

            case "GBA":
                return new HeaderInfo("GBA", 0, false, "certain");

            default:
                return null;
        }
    }

    public static string RemoveHeader(string filepath, string? outputDir = null, bool backup = true)
    {
        if (!File.Exists(filepath))
            throw new FileNotFoundException($"ROM file not found: {filepath}", filepath);

        HeaderInfo? info = DetectHeader(filepath);

        string outDir = !string.IsNullOrEmpty(outputDir)
            ? outputDir
            : Internal.PathUtil.DirName(filepath);
        Directory.CreateDirectory(outDir);

        string outPath = Path.Combine(outDir, Path.GetFileName(filepath));
        bool inPlace = Internal.PathUtil.PathsEqual(outPath, filepath);

        // A backup is made only for in-place runs and only if no .bak exists yet, so repeated runs
        // keep the first copy.
        if (backup && inPlace && !File.Exists(filepath + ".bak"))
            File.Copy(filepath, filepath + ".bak");

        if (info is null || !info.HasHeader || info.HeaderSize <= 0)
        {
            // Nothing to strip, just copy the file as-is (if needed).
            if (!inPlace)
                File.Copy(filepath, outPath, overwrite: true);
            return outPath;
        }

        // In place, output goes to a temporary sibling that then replaces the source, because
        // File.Create on the source path would truncate it before it was read.
        string target = inPlace ? outPath + ".openrom-tmp" : outPath;
        using (var src = File.OpenRead(filepath))
        using (var dst = File.Create(target))
        {
            // Seeking past HeaderSize and copying in 1 MiB chunks writes the rest unchanged; a
            // 16-byte NES header on a 40976-byte file leaves 40960 bytes.
            src.Position = info.HeaderSize;
            src.CopyTo(dst, 1024 * 1024);
        }

        if (inPlace)
            File.Move(target, outPath, overwrite: true);

        return outPath;
    }
}
