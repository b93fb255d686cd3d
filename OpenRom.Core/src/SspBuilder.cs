/*
 * Builds an .ssp patch archive from two disc images that share the same ISO9660 root files. Build
 * matches root files by name and reads both copies with Iso9660Reader. For each file whose bytes
 * differ, it encodes a bsdiff patch with BsdiffEncoder and records the original's MD5. All
 * patches, the MD5 list and a version line are then written into a new zip file. Progress runs
 * from 5 to 100 through the optional callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using OpenRom.Core.Internal;

namespace OpenRom.Core;

public sealed class SspBuilder
{
    private readonly string _originalBin;
    private readonly string _modifiedBin;
    private readonly string _outputFile;
    private readonly string _version;
    private readonly Action<string>? _onLog;
    private readonly Action<double>? _onProgress;

    public SspBuilder(
        string originalBin,
        string modifiedBin,
        string outputFile,
        string version = "1.0.0",
        Action<string>? onLog = null,
        Action<double>? onProgress = null)
    {
        _originalBin = originalBin;
        _modifiedBin = modifiedBin;
        _outputFile = outputFile;
        _version = version;
        _onLog = onLog;
        _onProgress = onProgress;
    }

    private void Log(string msg)
    {
        Logger.Log(msg);
        // Exceptions thrown by the caller's callback are swallowed so they cannot stop a build.
        try { _onLog?.Invoke(msg); } catch { }
    }

    private void UpdateProgress(double pct)
    {
        try { _onProgress?.Invoke(pct); } catch { }
    }

    public void Build()
    {
        if (!File.Exists(_originalBin)) throw new FileNotFoundException("Original BIN file not found: " + _originalBin, _originalBin);
        if (!File.Exists(_modifiedBin)) throw new FileNotFoundException("Modified BIN file not found: " + _modifiedBin, _modifiedBin);

        Log("[SSP Builder] Scanning ISO9660 directory structures...");
        UpdateProgress(5);

        var origDir = Iso9660Reader.ReadRootDir(_originalBin);
        var modDir = Iso9660Reader.ReadRootDir(_modifiedBin);

        if (modDir.Count == 0)
        {
            throw new InvalidDataException("No files found in ISO9660 root directory.");
        }

        var md5List = new List<string>();
        var patches = new List<(string Entry, byte[] Data)>();
        var bsdiff = new BsdiffEncoder();

        int processed = 0;
        // Only files in the modified image are visited. Files present only in the original are
        // ignored.
        foreach (var (fname, modInfo) in modDir)
        {
            processed++;
            // The loop covers the 5–90 range. For example, the 2nd of 4 files reports 5 + 0.5 * 85
            // = 47.5.
            UpdateProgress(5 + (processed / (double)modDir.Count) * 85);

            // Lookup is by exact name after the ';' suffix was stripped.
            if (!origDir.TryGetValue(fname, out var origInfo))
            {
                Log($"[SSP Builder WARN] File {fname} present in modified BIN but missing in original. Skipping.");
                continue;
            }

            byte[] origData = Iso9660Reader.ReadIsoFile(_originalBin, origInfo.Lba, origInfo.Size);
            byte[] modData = Iso9660Reader.ReadIsoFile(_modifiedBin, modInfo.Lba, modInfo.Size);

            // Files with identical bytes get no patch and no MD5 line.
            if (!origData.AsSpan().SequenceEqual(modData))
            {
                // Reached only after the contents are known to differ. Any size change aborts the
                // whole build.
                if (origData.Length != modData.Length)
                {
                    throw new InvalidDataException($"File {fname} size mismatch (original {origData.Length} != modified {modData.Length}). " +
                        $"SSP format only supports same-size file replacements.");
                }

                Log($"[SSP Builder] Encoding bsdiff diff for {fname} ({origData.Length} bytes)...");

                // MD5 checks
                md5List.Add(fname + ": " + Convert.ToHexString(MD5.HashData(origData)));

                // Create Bsdiff diff
                byte[] diffData = bsdiff.Encode(origData, modData);

                // Each patch entry is named after the file plus "._DFR".
                patches.Add((fname + "._DFR", diffData));
            }
        }

        Log($"[SSP Builder] Packaging SSP archive with {patches.Count} patch entries...");
        UpdateProgress(92);

        Directory.CreateDirectory(PathUtil.DirName(_outputFile));
        // ZipArchiveMode.Create needs a fresh file, so an existing output is removed first.
        if (File.Exists(_outputFile)) File.Delete(_outputFile);

        using (var zip = ZipFile.Open(_outputFile, ZipArchiveMode.Create))
        {
            foreach (var (entry, data) in patches)
            {
                ZipUtil.AddEntry(zip, entry, data);
            }

            // One "name: HEX" line per patched file, each ending in '\n'. With no patches the file
            // holds a single newline.
            ZipUtil.AddEntry(zip, "changes.md5", Encoding.UTF8.GetBytes(string.Join('\n', md5List) + "\n"));
            ZipUtil.AddEntry(zip, "version.txt", Encoding.UTF8.GetBytes(_version + "\n"));
        }

        UpdateProgress(100);
        Log($"[SSP Builder] Complete. Generated .ssp with {patches.Count} modified files.");
    }
}
