using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using OpenRom.Core.Internal;

namespace OpenRom.Core
{
/// <summary>
/// Builds a DreamPatch (<c>.dcp</c>) archive from a modified disc image.
///
/// Format: ZIP containing:
/// <list type="bullet">
///   <item><c>bootsector/IP.BIN</c> — verbatim copy of the modified bootsector, when it changed.</item>
///   <item>New or changed files, verbatim, at their relative path.</item>
/// </list>
/// <para>
/// When xdelta3 is enabled and available, each changed file is stored instead
/// as an xdelta3 diff against the original at <c>xdelta/&lt;path&gt;.xdelta</c>.
/// If encoding fails, the file is stored verbatim.
/// </para>
/// </summary>
public sealed class DcpBuilder
{
    private readonly string            _originalDir;
    private readonly string            _modifiedDir;
    private readonly string            _outputFile;
    private readonly bool              _useXdelta;
    private readonly Action<string>?   _onLog;
    private readonly Action<double>?   _onProgress;

    public DcpBuilder(string originalDir, string modifiedDir, string outputFile, bool useXdelta = true,
        Action<string>? onLog = null, Action<double>? onProgress = null)
    {
        _originalDir = originalDir;
        _modifiedDir = modifiedDir;
        _outputFile  = outputFile;
        _useXdelta   = useXdelta;
        _onLog       = onLog;
        _onProgress  = onProgress;
    }

    private void Log(string msg)
    {
        Logger.Log(msg);
        // A throwing callback cannot abort a build, and the message has already gone to Logger.
        try { _onLog?.Invoke(msg); } catch { /* callback failures are ignored */ }
    }

    private void UpdateProgress(double pct)
    {
        try { _onProgress?.Invoke(pct); } catch { /* callback failures are ignored */ }
    }

    public void Build()
    {
        // The constructor stores paths unchecked. They are validated here, before any temp folder
        // is created.
        if (!Directory.Exists(_originalDir)) throw new DirectoryNotFoundException($"Original disc directory not found: {_originalDir}");
        if (!Directory.Exists(_modifiedDir)) throw new DirectoryNotFoundException($"Modified disc directory not found: {_modifiedDir}");

        Log("[DCP Builder] Scanning directory differences...");
        UpdateProgress(5);

        string tempDir = Directory.CreateTempSubdirectory("openrom_dcp_build_").FullName;
        try
        {
            var files = new List<(string zipEntry, string modFile)>();
            string[] allModFiles = Directory.GetFiles(_modifiedDir, "*", SearchOption.AllDirectories);
            // Clamped to 1 so the progress calculation never divides by zero.
            int totalFiles = allModFiles.Length > 0 ? allModFiles.Length : 1;
            int xdeltaCount = 0;
            int verbatimCount = 0;
            bool hasIpBin = false;

            string xdelta3Path = AppConfig.GetToolPath("xdelta3");
            bool xdeltaAvailable = _useXdelta && File.Exists(xdelta3Path);
            if (_useXdelta && !xdeltaAvailable)
            {
                Log($"[DCP Builder WARN] xdelta3 tool not found at \"{xdelta3Path}\". Falling back to verbatim files.");
            }

            for (int i = 0; i < allModFiles.Length; i++)
            {
                // Progress runs from 5 to 85 over the scan; with 4 files, the second reports 5 +
                // 0.5 × 80 = 45.
                UpdateProgress(5 + ((i + 1.0) / totalFiles * 80));
                string modFile = allModFiles[i];
                // Zip entry names use forward slashes on every platform. The lowercase copy makes
                // the IP.BIN and bootsector checks case-insensitive.
                string rel = Path.GetRelativePath(_modifiedDir, modFile).Replace('\\', '/');
                string relLower = rel.ToLowerInvariant();

                // bootsector/IP.BIN — always store verbatim
                if (relLower == "bootsector/ip.bin" || relLower == "ip.bin")
                {
                    // The original IP.BIN may sit under bootsector/ or at the root. If neither
                    // exists, the modified one is always included.
                    string origIpBin = new[] { Path.Combine(_originalDir, "bootsector", "IP.BIN"), Path.Combine(_originalDir, "IP.BIN") }.FirstOrDefault(File.Exists);
                    if (origIpBin is null || !FilesEqual(origIpBin, modFile))
                    {
                        Log($"[DCP Builder] Adding bootsector/IP.BIN");
                        files.Add(("bootsector/IP.BIN", modFile));
                        hasIpBin = true;
                    }
                    continue;
                }

                // Other bootsector files are not included in the patch.
                if (relLower.StartsWith("bootsector/", StringComparison.Ordinal))
                {
                    continue;
                }
                // The relative path is converted back to native separators to locate the original.
                string origFile = Path.Combine(_originalDir, rel.Replace('/', Path.DirectorySeparatorChar));
                if (!File.Exists(origFile))
                {
                    // New file — store verbatim
                    Log($"[DCP Builder] Adding verbatim: {rel}");
                    files.Add((rel, modFile));
                    verbatimCount++;
                    continue;
                }

                // Unchanged files are skipped.
                if (FilesEqual(origFile, modFile)) continue;

                if (!xdeltaAvailable)
                {
                    Log($"[DCP Builder] Adding changed file verbatim: {rel}");
                    files.Add((rel, modFile));
                    verbatimCount++;
                    continue;
                }

                // Try xdelta diff — the entry keeps the original file's path
                // and extension, with ".xdelta" appended.
                string tmpDiff = Path.Combine(tempDir, $"patch_{xdeltaCount}.xd");
                Log($"[DCP Builder] Encoding xdelta diff for {rel}...");
                // The counter advances only on success, so a failed encode leaves its temp name to
                // be reused by the next changed file.
                bool diffOk = EncodeXdelta(xdelta3Path, origFile, modFile, tmpDiff);
                if (diffOk && File.Exists(tmpDiff))
                {
                    files.Add(($"xdelta/{rel}.xdelta", tmpDiff));
                    xdeltaCount++;
                }
                else
                {
                    Log($"[DCP Builder WARN] xdelta encoding failed for {rel}. Including verbatim.");
                    files.Add((rel, modFile));
                    verbatimCount++;
                }
            }

            // Ordinal sort makes the entry order independent of how the file system enumerates
            // files.
            files.Sort((a, b) => string.CompareOrdinal(a.zipEntry, b.zipEntry));

            Log($"[DCP Builder] Writing DCP archive to {_outputFile}...");
            UpdateProgress(90);
            Directory.CreateDirectory(PathUtil.DirName(_outputFile));
            // ZipArchiveMode.Create opens the file with CreateNew, so an existing archive must be
            // removed first or Open throws.
            if (File.Exists(_outputFile)) File.Delete(_outputFile);
            using (var fs = ZipFile.Open(_outputFile, ZipArchiveMode.Create))
            {
                foreach (var (entry, src) in files)
                {
                    fs.CreateEntryFromFile(src, entry, CompressionLevel.Optimal);
                }
            }

            UpdateProgress(100);
            Log($"[DCP Builder] Complete. Added verbatim: {verbatimCount}, xdelta diffs: {xdeltaCount}, IP.BIN included: {hasIpBin}");
        }
        finally
        {
            // Temp diffs are deleted only after the archive above has been closed, since
            // CreateEntryFromFile reads them.
            try { Directory.Delete(tempDir, true); } catch { /* best effort */ }
        }
    }

    /// <summary>
    /// Invokes the xdelta3 encoder to compute a delta between two files.
    /// <para>
    /// Arguments are passed via <see cref="ProcessRunner.Run"/>'s argv
    /// array so that any unusual character in a file path is delivered
    /// verbatim to xdelta3.
    /// </para>
    /// </summary>
    private bool EncodeXdelta(string xdelta3Path, string origFile, string modFile, string outputTmpFile)
    {
        try
        {
            // -e encodes and -s names the original as the source; the diff is written to
            // outputTmpFile.
            var res = ProcessRunner.Run(xdelta3Path, new[] { "-e", "-s", origFile, modFile, outputTmpFile });
            return res.ExitCode == 0;
        }
        catch (Exception ex)
        {
            Log($"[DCP Builder ERROR] xdelta execution failed: {ex.Message}");
            return false;
        }
    }

    private static bool FilesEqual(string a, string b)
    {
        // Sizes are compared first so files of differing length are never hashed.
        if (new FileInfo(a).Length != new FileInfo(b).Length) return false;
        using var sa = File.OpenRead(a);
        using var sb = File.OpenRead(b);
        return System.Security.Cryptography.SHA256.HashData(sa).AsSpan().SequenceEqual(System.Security.Cryptography.SHA256.HashData(sb));
    }
}

/// <summary>
/// Outcome of Apply. FilesPatched counts verbatim replacements plus successful deltas, but not
/// IP.BIN.
/// </summary>
public sealed class DcpResult
{
    public bool    Success        { get; set; }
    public int     FilesPatched   { get; set; }
    public int     XdeltaApplied  { get; set; }
    public bool    IpBinReplaced  { get; set; }
    public string? Error          { get; set; }

    /// <summary>
    /// Only Error is set, so Success stays false and all counts stay zero.
    /// </summary>
    internal static DcpResult Failure(string error) => new() { Error = error };
}

/// <summary>
/// Applies a DreamPatch (<c>.dcp</c>) archive to a disc image, producing
/// a patched copy in <c>outputDir</c>.
/// <para>
/// DCP is the OpenRom Studio patch format.  It is a verbatim ZIP container
/// for most files, with optional xdelta3-delta-encoded file payloads.
/// </para>
/// </summary>
public sealed class DcpPatcher
{
    private readonly Action<string>? _onLog;
    private readonly Action<double>? _onProgress;

    public DcpPatcher(Action<string>? onLog = null, Action<double>? onProgress = null)
    {
        _onLog      = onLog;
        _onProgress = onProgress;
    }

    private void Log(string msg)
    {
        Logger.Log(msg);
        try { _onLog?.Invoke(msg); } catch { /* callback failures are ignored */ }
    }

    private void UpdateProgress(double pct)
    {
        try { _onProgress?.Invoke(pct); } catch { /* callback failures are ignored */ }
    }

    /// <summary>
    /// Resolves an archive entry path against the staging root and ensures the
    /// result stays within that root. Prevents malicious "../" entries from
    /// writing outside the staging directory.
    ///
    /// CWE-22: Improper Limitation of a Pathname to a Restricted Directory.
    /// </summary>
    private static string ResolveInside(string basePath, string entryName)
    {
        // Trailing separators are trimmed so a directory entry like "data/" resolves to the same
        // form as the folder path.
        string resolved = Path.GetFullPath(Path.Combine(basePath, entryName)).TrimEnd('\\', '/');
        if (!PathUtil.IsWithin(basePath, resolved))
        {
            throw new InvalidDataException($"Malicious archive entry detected (Path Traversal): {entryName}");
        }
        return resolved;
    }

    /// <summary>
    /// Applies a DCP patch to a disc image.
    /// </summary>
    /// <param name="dcpPath">Path to the .dcp patch file.</param>
    /// <param name="discDir">Path to the extracted base disc image directory.</param>
    /// <param name="outputDir">Destination for the patched disc image.</param>
    /// <param name="ignoreChecksum">Skip checksum verification in xdelta patches.</param>
    public DcpResult Apply(
        string dcpPath,
        string discDir,
        string outputDir,
        bool ignoreChecksum = false)
    {
        if (!File.Exists(dcpPath)) return DcpResult.Failure($"DCP file not found: {dcpPath}");
        if (!Directory.Exists(discDir)) return DcpResult.Failure($"Disc directory not found: {discDir}");

        // An output directory equal to or inside the source disc directory
        // would be copied into itself, so it is rejected.  The work is done
        // in a separate staging folder first.
        string canonicalDisc = PathUtil.Canonical(discDir);
        string canonicalOutput = PathUtil.Canonical(outputDir);

        if (PathUtil.IsWithin(canonicalDisc, canonicalOutput))
        {
            return DcpResult.Failure("Output directory must be outside the source disc directory.");
        }

        // The staging folder is a sibling of the output path with a tick suffix. It never sits
        // inside the source disc, and repeated runs do not collide.
        string stagingDir = $"{canonicalOutput}.openrom-staging-{DateTime.UtcNow.Ticks}";
        try
        {
            Directory.CreateDirectory(stagingDir);
        }
        catch (Exception ex)
        {
            return DcpResult.Failure("Could not create staging directory: " + ex.Message);
        }

        try
        {
            Log("[DCP] Copying source disc to output directory...");
            CopyTree(canonicalDisc, stagingDir);
            UpdateProgress(10);
        }
        catch (Exception ex)
        {
            // Staging is removed on copy failure; the output directory has not been touched yet.
            TryDeleteDirectory(stagingDir);
            return DcpResult.Failure("Could not stage source disc: " + ex.Message);
        }

        var result = new DcpResult();
        try
        {
            using var archive = ZipFile.OpenRead(dcpPath);
            ReadOnlyCollection<ZipArchiveEntry> entries = archive.Entries;
            int total = entries.Count > 0 ? entries.Count : 1;
            Log($"[DCP] Archive contains {total} entries.");

            // Resolve the staging root once; all entry paths must stay inside it.
            string dstBase = PathUtil.Canonical(stagingDir);
            var xdeltaEntries = new List<ZipArchiveEntry>();

            for (int i = 0; i < entries.Count; i++)
            {
                // Uses i rather than i + 1, so the last entry reports just under 90 before the
                // jump to 100.
                UpdateProgress(10 + ((i * 1.0) / total * 80));
                ZipArchiveEntry entry = entries[i];
                string entryName = entry.FullName;
                // Every entry is checked here, including IP.BIN and queued deltas. A rejected path
                // throws, and the catch below turns that into a failed result before anything
                // reaches the output directory.
                string dst = ResolveInside(dstBase, entryName);

                if (entryName.Equals("bootsector/ip.bin", StringComparison.OrdinalIgnoreCase))
                {
                    // The patch's IP.BIN is always written at the staging root, whatever folder
                    // the disc kept it in.
                    entry.ExtractToFile(Path.Combine(stagingDir, "IP.BIN"), overwrite: true);
                    result.IpBinReplaced = true;
                    Log("[DCP] Replaced IP.BIN from patch.");
                    continue;
                }

                // xdelta entries → queue for batch apply after extraction
                if (entryName.StartsWith("xdelta/", StringComparison.Ordinal) ||
                    entryName.StartsWith("xdelta\\", StringComparison.Ordinal))
                {
                    // Directory entries under xdelta/ are dropped.
                    if (ZipUtil.IsFile(entry))
                    {
                        xdeltaEntries.Add(entry);
                    }
                    continue;
                }

                // Verbatim file replace
                if (ZipUtil.IsFile(entry))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
                    entry.ExtractToFile(dst, overwrite: true);
                    result.FilesPatched++;
                    Log($"[DCP] Replaced: {entryName}");
                }
            }

            // Apply xdelta patches if any
            if (xdeltaEntries.Count > 0)
            {
                // Deltas run only after every verbatim entry has been extracted. A diff is
                // therefore applied to the staged file as it stands after any verbatim replacement
                // of the same path.
                result.XdeltaApplied = ApplyXdeltaPatches(xdeltaEntries, dstBase, ignoreChecksum);
                result.FilesPatched += result.XdeltaApplied;
            }

            UpdateProgress(100);
            // Final completion: copy staging to the output directory
            Directory.CreateDirectory(canonicalOutput);
            // The output directory receives files only after all entries have been processed.
            // Files already there that the staged disc lacks are left in place, because CopyTree
            // only adds and overwrites.
            CopyTree(stagingDir, canonicalOutput);

            result.Success = true;
            Log($"[DCP] Done. Files patched: {result.FilesPatched}, " +
                $"xdelta: {result.XdeltaApplied}, " +
                $"IP.BIN replaced: {result.IpBinReplaced}");
            return result;
        }
        catch (Exception ex)
        {
            // Counts gathered before the failure remain in the returned result alongside the
            // error.
            result.Error = ex.Message;
            Log($"[DCP ERROR] {ex.Message}");
            return result;
        }
        finally
        {
            TryDeleteDirectory(stagingDir);
        }
    }

    /// <summary>
    /// Applies all collected xdelta3 diff entries to their corresponding base files.
    /// <para>
    /// Per-entry arguments are built as an argv array rather than a shell
    /// string, so shell metacharacters in a disc asset path reach xdelta3
    /// unchanged.
    /// </para>
    /// </summary>
    private int ApplyXdeltaPatches(
        List<ZipArchiveEntry> xdeltaEntries,
        string basePath,
        bool ignoreChecksum)
    {
        string xdelta3Path = AppConfig.GetToolPath("xdelta3");
        int applied = 0;

        string tempDir = Directory.CreateTempSubdirectory("openrom_dcp_").FullName;
        try
        {
            foreach (ZipArchiveEntry entry in xdeltaEntries)
            {
                string entryName = entry.FullName;
                // Strip leading "xdelta/" prefix (normalize both forward & back slash).
                string rel = entryName["xdelta/".Length..];
                // Only one known suffix is removed, e.g. "xdelta/data/FILE.BIN.xdelta" becomes
                // "data/FILE.BIN". A name with none of the suffixes targets the path as written.
                string targetName = rel.Replace('\\', '/');
                if (XdeltaExtensions.FirstOrDefault(e => targetName.EndsWith(e, StringComparison.OrdinalIgnoreCase)) is { } suffix) targetName = targetName[..^suffix.Length];

                // Deltas are extracted one at a time just before use, so two entries sharing a
                // base name overwrite the temp copy only after the earlier one is done.
                string xdeltaFile  = Path.Combine(tempDir, PathUtil.BaseName(rel));
                string outputFile  = ResolveInside(basePath, targetName);
                string tempOutput  = outputFile + ".patched";

                // A delta needs an existing base. A missing staged file is skipped and not
                // counted.
                if (!File.Exists(outputFile))
                {
                    Log($"[DCP WARN] xdelta source not found: {targetName} — skipping");
                    continue;
                }

                entry.ExtractToFile(xdeltaFile, overwrite: true);

                var argv = new List<string>()
                {
                    "-d",   // decode
                };
                // -n makes xdelta3 skip verifying the checksum of the decoded file.
                if (ignoreChecksum)
                    argv.Add("-n");
                argv.AddRange(new[] {
                    "-s",   // source base file
                    outputFile,
                    xdeltaFile,
                    tempOutput
                });

                try
                {
                    ProcessResult res = ProcessRunner.Run(xdelta3Path, argv);
                    if (res.ExitCode == 0)
                    {
                        // xdelta3 writes to a separate ".patched" file because it is still reading
                        // the base. The base is replaced only on exit code 0, so a failed decode
                        // leaves the staged file unchanged.
                        File.Move(tempOutput, outputFile, overwrite: true);
                        applied++;
                        Log($"[DCP xdelta] Patched: {targetName}");
                    }
                    else
                    {
                        // A partly written output must not be copied into the disc.
                        File.Delete(tempOutput);
                        Log($"[DCP xdelta ERROR] {targetName}: {res.StdErr.Trim()}");
                    }
                }
                catch
                {
                    Log($"[DCP ERROR] xdelta3 binary execution failed.");
                    // A thrown exception, for example when the tool cannot be started, stops all
                    // remaining deltas. A non-zero exit only skips this entry.
                    break;
                }
            }
        }
        finally
        {
            TryDeleteDirectory(tempDir);
        }

        return applied;
    }

    // ── Helpers ───────────────────────────────────────────────────────────

    private static void CopyTree(string srcDir, string dstDir)
    {
        string[] allFiles = Directory.GetFiles(srcDir, "*", SearchOption.AllDirectories);
        foreach (string file in allFiles)
        {
            string relative = Path.GetRelativePath(srcDir, file);
            string destination = Path.Combine(dstDir, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(file, destination, overwrite: true);
        }
    }

    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
        }
        catch { /* best-effort cleanup */ }
    }

    /// <summary>
    /// Suffixes stripped from delta entry names; the builder writes ".xdelta".
    /// </summary>
    private static readonly string[] XdeltaExtensions = { ".xdelta3", ".xdelta", ".xd", ".vcdiff" };
}
}
