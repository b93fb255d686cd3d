/*
 * Zips a single file or a whole directory into OutputDir, or unpacks a ZIP into OutputDir when the
 * job's Format is "extract". Compress and Extract each clear the stop flag, check the source,
 * write Status, Error and Progress onto the job, and report through optional callbacks whose
 * exceptions are swallowed. Success always goes through Finish, which marks the job Done and can
 * delete the source. Stop is checked only between entries during extraction. Exceptions during the
 * work are caught and turned into a false result with Status "Failed".
 */
using System.IO.Compression;
using OpenRom.Core.Internal;

namespace OpenRom.Core;

/// <summary>Runs <see cref="CompressionJob"/>s using managed ZIP compression (and extraction).</summary>
public sealed class Compressor
{
    private readonly Action<string>? _onLog;
    private readonly Action<CompressionJob, double>? _onProgress;
    /// <summary>
    /// Volatile so a Stop call from another thread is seen by the extraction loop; it is cleared at
    /// the start of each run, so a Stop issued before a run begins has no effect.
    /// </summary>
    private volatile bool _stopped;

    public Compressor(Action<string>? onLog = null, Action<CompressionJob, double>? onProgress = null)
    {
        _onLog = onLog;
        _onProgress = onProgress;
    }

    /// <summary>Requests the current operation to stop after the in-flight step.</summary>
    public void Stop() => _stopped = true;

    /// <summary>
    /// Callback exceptions are swallowed so a faulty log or progress handler cannot abort a job.
    /// </summary>
    private void Log(string msg) { try { _onLog?.Invoke(msg); } catch { /* ignore */ } }
    private void UpdateProgress(CompressionJob job, double pct)
    {
        // Stored and reported values are clamped to 0–100; a request of 120 records 100.
        job.Progress = Math.Clamp(pct, 0, 100);
        try { _onProgress?.Invoke(job, job.Progress); } catch { /* ignore */ }
    }

    /// <summary>Extensions that are already containers; compressing them again is a no-op.</summary>
    public static readonly IReadOnlySet<string> ExcludedExtensions = new HashSet<string>
        { ".chd", ".cso", ".rvz", ".7z", ".zip", ".gz", ".zst", ".csz", ".zso" };

    /// <summary>
    /// The extension is lowercased first, so "Game.ZIP" counts as already compressed.
    /// </summary>
    public static bool IsAlreadyCompressed(string filepath) =>
        ExcludedExtensions.Contains(Path.GetExtension(filepath).ToLowerInvariant());

    /// <summary>Compress (or extract, depending on <see cref="CompressionJob.Format"/>) the job.</summary>
    public bool Compress(CompressionJob job)
    {
        _stopped = false;
        if (job.Format == "extract") return Extract(job);

        if (!File.Exists(job.FilePath) && !Directory.Exists(job.FilePath))
        {
            job.Status = "Failed"; job.Error = $"File or directory not found: {job.FilePath}"; Log("[ERROR] " + job.Error);
            return false;
        }
        // A skip counts as success but bypasses Finish, so the source is never deleted even when
        // DeleteSource is set.
        if (IsAlreadyCompressed(job.FilePath))
        {
            job.Status = "Done"; job.Error = "Skipped (already compressed)";
            Log($"[SKIP] {PathUtil.BaseName(job.FilePath)} is already compressed. Skipped.");
            UpdateProgress(job, 100);
            return true;
        }

        job.Status = "Compressing"; UpdateProgress(job, 0);
        try
        {
            Directory.CreateDirectory(job.OutputDir);
            CompressZip(job);
            return Finish(job);
        }
        catch (Exception ex)
        {
            job.Status = "Failed"; job.Error = ex.Message; Log("[ERROR] Compression failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>Extract the archive referenced by <see cref="CompressionJob.FilePath"/>.</summary>
    public bool Extract(CompressionJob job)
    {
        _stopped = false;
        if (!File.Exists(job.FilePath))
        {
            job.Status = "Failed"; job.Error = $"Archive file not found: {job.FilePath}"; Log("[ERROR] " + job.Error);
            return false;
        }
        job.Status = "Extracting"; UpdateProgress(job, 0);
        try
        {
            Directory.CreateDirectory(job.OutputDir);
            // ExtractZip returns false only when stopped; Error keeps its previous value in that
            // case.
            if (!ExtractZip(job)) { job.Status = "Failed"; return false; }
            return Finish(job);
        }
        catch (Exception ex)
        {
            job.Status = "Failed"; job.Error = ex.Message; Log("[ERROR] Extraction failed: " + ex.Message);
            return false;
        }
    }

    private bool Finish(CompressionJob job)
    {
        job.Status = "Done"; UpdateProgress(job, 100);
        // The source is deleted only after a successful run; a failed delete is logged as a
        // warning and the result stays true.
        if (job.DeleteSource) DeleteSourcePath(job.FilePath);
        return true;
    }

    private void CompressZip(CompressionJob job)
    {
        // The archive is named after the source without its extension, so "game.iso" becomes
        // "game.zip" in OutputDir, and an existing file of that name is deleted first.
        string zipPath = Path.Combine(job.OutputDir, PathUtil.BaseNameWithoutExtension(job.FilePath) + ".zip");
        Log($"[ZIP] Compressing {PathUtil.BaseName(job.FilePath)} → {Path.GetFileName(zipPath)}");
        // Any level other than "fast" or "ultra" falls back to Optimal.
        var level = job.Level switch { "fast" => CompressionLevel.Fastest, "ultra" => CompressionLevel.SmallestSize, _ => CompressionLevel.Optimal };

        if (File.Exists(zipPath)) File.Delete(zipPath);
        if (File.Exists(job.FilePath))
        {
            using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
            zip.CreateEntryFromFile(job.FilePath, Path.GetFileName(job.FilePath), level);
        }
        else
        {
            // The directory's own name becomes the top-level folder inside the archive.
            ZipFile.CreateFromDirectory(job.FilePath, zipPath, level, includeBaseDirectory: true);
        }
        // Zipping reports no intermediate progress; it jumps to 50 here and Finish sets 100.
        UpdateProgress(job, 50);
    }

    private bool ExtractZip(CompressionJob job)
    {
        Log($"[UNZIP] Extracting {Path.GetFileName(job.FilePath)} → {job.OutputDir}");
        using var zip = ZipFile.OpenRead(job.FilePath);
        // The total is at least 1 so an empty archive cannot divide by zero; with 4 entries,
        // progress after the third entry is 75.
        int total = zip.Entries.Count == 0 ? 1 : zip.Entries.Count;
        string destDir = PathUtil.Canonical(job.OutputDir);
        int done = 0;

        foreach (var entry in zip.Entries)
        {
            if (_stopped) return false;
            // Reject archive entries that escape the output dir (Zip Slip).
            string fullPath = Path.GetFullPath(Path.Combine(destDir, entry.FullName)).TrimEnd('\\', '/');
            if (!PathUtil.IsWithin(destDir, fullPath))
                throw new InvalidDataException($"Malicious archive entry (Zip Slip): {entry.FullName}");
            if (ZipUtil.IsFile(entry))
            {
                // The parent folder is created here because a file entry may come before, or
                // without, an entry for its directory.
                Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
                entry.ExtractToFile(fullPath, overwrite: true);
            }
            else
            {
                Directory.CreateDirectory(fullPath);
            }
            done++;
            UpdateProgress(job, (double)done / total * 100.0);
        }
        return true;
    }

    private void DeleteSourcePath(string filepath)
    {
        try
        {
            // A file at the path is checked before a directory, and a missing path is silently
            // ignored.
            if (File.Exists(filepath)) { File.Delete(filepath); Log($"[CLEANUP] Deleted source file: {filepath}"); }
            else if (Directory.Exists(filepath)) { Directory.Delete(filepath, recursive: true); Log($"[CLEANUP] Deleted source directory: {filepath}"); }
        }
        catch (Exception ex) { Log($"[WARN] Failed to delete source {filepath}: {ex.Message}"); }
    }
}
