/*
 * Converts one disc-image job by choosing a route from the detected source format and the
 * requested target, then running an external command-line tool for that route. Convert calls
 * Dispatch, which validates the pair and calls one route method; each route builds an argument
 * list and hands it to Run, which streams the tool's output into Log and ParseProgress and records
 * failures through Fail. The job object carries the shared state: Status, Error, Progress and
 * TempFiles, which Cleanup deletes once Convert is done. The _stopped flag set by Stop is read
 * while a tool runs and after it exits.
 */
using System.Text;
using System.Text.RegularExpressions;
using OpenRom.Core.Internal;

namespace OpenRom.Core;

/// <summary>Core conversion logic: routes a job to the matching external tool.</summary>
public sealed partial class Converter
{
    /// <summary>
    /// Optional callback that receives every message passed to Log, in addition to Logger; any
    /// exception it throws is swallowed inside Log.
    /// </summary>
    private readonly Action<string>? _onLog;
    /// <summary>
    /// Receives the job and a percentage on a 0–100 scale: values parsed from tool output, values
    /// from lossy audio preparation, and 100 when a tool exits with code 0.
    /// </summary>
    private readonly Action<ConversionJob, double>? _onProgress;
    /// <summary>
    /// Volatile because Stop may be called from another thread while Run's output callback and
    /// cancel predicate read it; nothing in the class clears it, so after Stop every later Run on
    /// this instance returns false.
    /// </summary>
    private volatile bool _stopped;

    public Converter(Action<string>? onLog = null, Action<ConversionJob, double>? onProgress = null)
    {
        _onLog = onLog;
        _onProgress = onProgress;
    }

    /// <summary>
    /// Only sets the flag; Run hands ProcessRunner a predicate that reads it and ignores output
    /// lines from then on.
    /// </summary>
    public void Stop() => _stopped = true;

    /// <summary>Performs a single conversion.</summary>
    public bool Convert(ConversionJob job)
    {
        // Status moves from Converting to Done or Failed; the finally block runs Cleanup on every
        // path, including exceptions.
        job.Status = "Converting";
        try
        {
            var success = Dispatch(job);

            // CHD integrity verification: open the output with chdman and walk every chunk.
            if (success && job.Verify && job.TargetFormat.ToUpperInvariant() == "CHD")
            {
                // Rebuilds the .chd output path the same way ToChd does; if no file is there,
                // verification is skipped and the result is left as it was.
                var outPath = OutPath(job, job.FilePath, ".chd");
                if (File.Exists(outPath))
                {
                    Log($"[VERIFY] Verifying CHD integrity: {Path.GetFileName(outPath)}");
                    // Only a failed verification can turn a successful conversion into a failure
                    // here; passing Log routes its messages to the callback too.
                    if (!Validator.VerifyChd(outPath, Log)) success = false;
                }
            }

            job.Status = success ? "Done" : "Failed";
            return success;
        }
        catch (Exception ex)
        {
            // Any exception from a route becomes a false result with its message in job.Error, so
            // callers of Convert do not need to catch.
            job.Error = ex.Message;
            job.Status = "Failed";
            Log($"[ERROR] {ex.Message}");
            return false;
        }
        finally
        {
            Cleanup(job);
        }
    }

    // ─────────────────────────────────────────────────────────────────
    // DISPATCH — route opérations
    // ─────────────────────────────────────────────────────────────────
    private bool Dispatch(ConversionJob job)
    {
        // Detection supplies the format, platform, error, paired cue and CHD type used by the
        // routes below.
        var info = job.GetFileInfo();
        var src = job.FilePath;

        // In this method the override only affects this log line; when detection failed, the
        // detected platform is shown as UNKNOWN.
        if (!string.IsNullOrWhiteSpace(job.ForcePlatform))
        {
            Log($"[INFO] Platform override: using '{job.ForcePlatform}' " +
                $"(auto-detected: {(info.HasError ? "UNKNOWN" : info.Platform)})");
        }

        // Checked after the override log so that the log line still appears for files that fail
        // detection.
        if (info.HasError)
        {
            Log("[ERROR] " + info.Error);
            job.Error = info.Error;
            return false;
        }

        var fmt = info.Format;   // detected source format e.g. "ISO", "CHD", "CUE", "GDI", etc.
        var tgt = job.TargetFormat.ToUpperInvariant();  // "CHD", "CSO", "RVZ", "ECM", etc.

        // ECM source: unecm to its original format first.
        if (fmt == "ECM") return FromEcm(job, src, tgt);

        // Validate that a conversion route exists for this format → target combination
        var validTargets = Detector.GetValidTargets(fmt);
        // ECM sources return before this check, so any target passes through for them. BIN/CUE and
        // FILES are accepted even when GetValidTargets does not list them; for example, a CSO
        // source with an RVZ target that is not listed fails here, and the message names the
        // supported targets.
        if (!validTargets.Contains(tgt) && tgt != "BIN/CUE" && tgt != "FILES")
        {
            // An empty list is reported as "none" rather than an empty string.
            var supported = validTargets.Count > 0 ? string.Join(", ", validTargets) : "none";
            var msg = $"Cannot convert {fmt} → {tgt}. Supported targets for {fmt}: {supported}";
            return Fail(job, msg, "[ERROR] ");
        }

        // --- routing ---
        if (tgt == "CHD") return ToChd(job, src, fmt, info);
        // Routes are tried top to bottom and the first match wins; target-only tests such as CSO,
        // RVZ, ECM and XISO take any source that passed validation.
        if (fmt == "CHD" && (tgt == "ISO" || tgt == "BIN" || tgt == "BIN/CUE" || tgt == "GDI"))
            return FromChd(job, src, tgt, info);
        if (tgt == "CSO") return ToCso(job, src);
        if (tgt == "RVZ") return ToRvz(job, src);
        // All four of these container formats are turned back into ISO by the same nodtool call.
        if ((fmt == "RVZ" || fmt == "WIA" || fmt == "WBFS" || fmt == "GCZ") && tgt == "ISO")
            return FromNodtool(job, src);
        if ((fmt == "CSO" || fmt == "ZSO") && tgt == "ISO") return CsoToIso(job, src);
        if (tgt == "ECM") return ToEcm(job, src);
        if (fmt == "XISO" && (tgt == "ISO" || tgt == "FILES")) return XisoToFiles(job, src);
        if (tgt == "XISO") return ToXiso(job, src);
        // && binds tighter than ||, so this reads as (WUD, WUX, NKIT or WUA source to ISO, WUA or
        // WUD) or (ISO to NKIT).
        if ((fmt is "WUD" or "WUX" or "NKIT" or "WUA") && (tgt is "ISO" or "WUA" or "WUD") || fmt == "ISO" && tgt == "NKIT")
            return NkitConvert(job, src, tgt);
        if ((fmt == "CCI" || fmt == "ZAR") && tgt == "ISO")
            return XboxConvert(job, src);

        // Reached by pairs that pass validation but match no branch above, including BIN/CUE or
        // FILES requested from formats that have no handler for them.
        return Fail(job, $"Unhandled conversion route: {fmt} → {tgt}", "[ERROR] ");
    }

    // ─────────────────────────────────────────────────────────────────
    // CHD avec media type CD/DVD
    // ─────────────────────────────────────────────────────────────────
    private bool ToChd(ConversionJob job, string src, string fmt, DetectionResult info)
    {
        var chdman = Detector.GetChdmanPath();
        var outPath = OutPath(job, src, ".chd");

        // mode détecté
        string chdCmd;
        // CD-style sheets and images use createcd. For ISO and IMG, the media override decides
        // first and then the platform. Any other format falls back to createcd.
        if (fmt == "GDI" || fmt == "CUE" || fmt == "BIN" || fmt == "CDI" || fmt == "TOC")
            chdCmd = "createcd";
        else if (fmt == "ISO" || fmt == "IMG")
        {
            // ISO: check for explicit --media override first, then platform
            var platform = info.Platform;
            // The override is trimmed and lowercased; values other than cd or dvd are ignored and
            // the platform decides.
            var mediaOverride = job.Media?.Trim().ToLowerInvariant();
            // The CD keywords are checked before the DVD ones, using case-insensitive substring
            // matching, so any platform name containing "CD" gets createcd. When neither list
            // matches, the job fails rather than guessing.
            if (mediaOverride == "cd")
                chdCmd = "createcd";
            else if (mediaOverride == "dvd")
                chdCmd = "createdvd";
            else if (CdPlatforms.Any(kw => platform.Contains(kw, StringComparison.OrdinalIgnoreCase)))
                chdCmd = "createcd";
            else if (DvdPlatforms.Any(kw => platform.Contains(kw, StringComparison.OrdinalIgnoreCase)))
                chdCmd = "createdvd";
            else
                return Fail(job, $"Unsupported or ambiguous media type for platform '{platform}'. Please specify --media cd or --media dvd.", "[ERROR] ");
        }
        else
            chdCmd = "createcd"; // fallback safe

        var isCdMedia = chdCmd == "createcd";
        var compressionMap = isCdMedia ? ChdCdCompression : ChdDvdCompression;
        // Used when job.Compression is not an exact key of the map, because the dictionaries use
        // the default case-sensitive comparer. For example, Max on CD gives "cdlz,cdzs,cdfl",
        // while an unknown level gives "cdlz".
        var fallbackCompression = isCdMedia ? "cdlz" : "zlib";

        // Audio codec on CD media: "compat" and "vorbis" use cdzl (zlib) only; "lossy" and
        // "flac" use their own chains; otherwise the compression level picks the chain.
        var audioCodec = job.AudioCodec?.Trim().ToLowerInvariant();
        // The audio codec only applies to CD media; for DVD it is ignored and the compression
        // level alone picks the codec chain.
        string chdCompression;
        if (isCdMedia && (audioCodec is "compat" or "vorbis"))
            chdCompression = "cdzl";
        else if (isCdMedia && audioCodec == "lossy")
            chdCompression = "cdlz,cdzl,cdfl";
        else if (isCdMedia && audioCodec == "flac")
            chdCompression = "cdlz,cdfl";
        else
            chdCompression = compressionMap.TryGetValue(job.Compression, out var c) ? c : fallbackCompression;

        // TOC sources: when the sheet can be repaired (pregap already stored in the BIN), or the
        // source is not a .toc file, chdman reads a temporary .toc copy instead.
        var chdSource = src;
        // The temporary sheet "<name>.openrom-tmp.toc" is written next to the source, not in
        // OutputDir. It is registered in TempFiles so that Cleanup removes it after the run.
        if (fmt == "TOC")
        {
            var repaired = TocSheet.Repair(src);
            // This goes to Logger directly, so the _onLog callback does not see it.
            if (repaired != null)
                Logger.Log("TOC: pregap already stored in the BIN, track start corrected");
            if (repaired != null ||
                !Path.GetExtension(src).Equals(".toc", StringComparison.OrdinalIgnoreCase))
            {
                chdSource = Path.Combine(PathUtil.DirName(src),
                    Path.GetFileNameWithoutExtension(src) + ".openrom-tmp.toc");
                if (repaired != null)
                    File.WriteAllText(chdSource, repaired, Encoding.Latin1);
                else
                    File.Copy(src, chdSource, true);
                job.TempFiles.Add(chdSource);
            }
        }

        // chdman createcd needs a cue sheet for a .bin input: use the paired one, or else
        // cover the BIN with a generated single-track cue.
        if (fmt == "BIN")
        {
            // A paired cue is preferred. A generated cue is recorded as temporary. If generation
            // fails, the BIN itself is passed to chdman.
            var cueSource = info.PairedCue;
            if (string.IsNullOrEmpty(cueSource))
            {
                cueSource = AutoCue(src);
                if (cueSource != null)
                    job.TempFiles.Add(cueSource);
            }
            if (cueSource != null)
                chdSource = cueSource;
        }

        // Lossy preparation runs only for CD media with the lossy codec when chdman's input is a
        // cue or toc. Its cue then replaces the input, and its work directory is deleted in
        // finally after chdman returns, even if Run throws.
        LossyAudio.Prepared? prepared = null;
        if (isCdMedia && audioCodec == "lossy" &&
            Path.GetExtension(chdSource).ToLowerInvariant() is ".cue" or ".toc")
        {
            prepared = PrepareLossyAudio(job, chdSource);
            if (prepared is not null) chdSource = prepared.CuePath;
        }
        try
        {
            Log($"[CHD] {Path.GetFileName(src)} → {Path.GetFileName(outPath)}");
            return Run(new[] { chdman, chdCmd, "-i", chdSource, "-o", outPath, "--compression", chdCompression }, job);
        }
        finally
        {
            if (prepared is not null) TryDeleteDirectory(prepared.WorkDirectory);
        }
    }

    /// <summary>
    /// The scratch folder sits under OutputDir with a GUID suffix, so parallel jobs do not share
    /// it. Returning null, whether because there is no audio or because of an exception, makes
    /// ToChd keep the original sheet, so a failure here downgrades the job to lossless instead of
    /// failing it.
    /// </summary>
    private LossyAudio.Prepared? PrepareLossyAudio(ConversionJob job, string cuePath)
    {
        var scratch = Path.Combine(job.OutputDir, $".openrom-lossy-{Guid.NewGuid():N}");
        try
        {
            Log("[LOSSY] Reducing the precision of the audio tracks...");
            // Preparation progress is written to the job and reported through the same callback
            // that Run later updates from chdman output.
            var prepared = LossyAudio.Prepare(cuePath, scratch, Log, pct =>
            {
                job.Progress = pct;
                _onProgress?.Invoke(job, pct);
            });
            if (prepared is null)
            {
                Log("[LOSSY] No audio track to process: the image is converted unchanged.");
                TryDeleteDirectory(scratch);
                return null;
            }
            // The invariant culture keeps a dot as the decimal separator; for example, 1860
            // seconds of audio is logged as "31.0 min".
            var invariant = System.Globalization.CultureInfo.InvariantCulture;
            Log($"[LOSSY] {(prepared.AudioSeconds / 60).ToString("F1", invariant)} min of audio, " +
                $"{prepared.AverageBitsRemoved.ToString("F1", invariant)} bits removed per sample on average.");
            return prepared;
        }
        catch (Exception ex)
        {
            Log($"[WARN] Lossy audio preparation failed, converting losslessly: {ex.Message}");
            TryDeleteDirectory(scratch);
            return null;
        }
    }

    /// <summary>
    /// Delete failures are swallowed so that cleanup never changes a job's result.
    /// </summary>
    private static void TryDeleteDirectory(string path)
    {
        try { if (Directory.Exists(path)) Directory.Delete(path, recursive: true); }
        catch { /* leftover scratch folder is harmless */ }
    }

    // ─────────────────────────────────────────────────────────────────
    // CHD extract
    // ─────────────────────────────────────────────────────────────────
    private bool FromChd(ConversionJob job, string src, string tgt, DetectionResult info)
    {
        var chdman = Detector.GetChdmanPath();
        // A missing CHD type is treated as cd. An ISO target on a non-DVD CHD is rewritten to
        // BIN/CUE before branching.
        var chdType = info.ChdType ?? "cd";

        // media mismatch warnings
        if (tgt == "ISO" && chdType != "dvd")
        {
            Log("[WARN] CD-type CHD extracted as BIN/CUE (ISO is for DVD images)");
            tgt = "BIN/CUE";
        }

        List<string> cmd;
        // Resulting outputs: a dvd CHD always gives extractdvd to .iso. A gd CHD, or a GDI target
        // on a cd CHD, gives extractcd to .gdi. A cd CHD with a BIN or BIN/CUE target gives
        // extractcd to a .cue plus a .bin.
        if (chdType == "dvd" || (tgt != "GDI" && chdType != "gd"))
        {
            if (tgt == "BIN" || tgt == "BIN/CUE" || tgt == "GDI")
            {
                // CHD → BIN/CUE (extractcd)
                if (chdType == "dvd")
                {
                    Log("[WARN] DVD-type CHD extracted as ISO (BIN/CUE is for CD images)");
                    cmd = new List<string> { chdman, "extractdvd", "-i", src, "-o", OutPath(job, src, ".iso") };
                }
                else
                    cmd = new List<string> {
                        chdman, "extractcd", "-i", src,
                        "-o", OutPath(job, src, ".cue"),
                        "--outputbin", OutPath(job, src, ".bin") };
            }
            else
            {
                cmd = new List<string> {
                    chdman,
                    chdType == "dvd" ? "extractdvd" : "extractcd",
                    "-i", src,
                    "-o", OutPath(job, src, ".iso") };
            }
        }
        else
        {
            cmd = new List<string> { chdman, "extractcd", "-i", src, "-o", OutPath(job, src, ".gdi") };
            // The target is overwritten here only so that the log line names GDI.
            tgt = "GDI";
        }

        Log($"[CHD EXTRACT] {Path.GetFileName(src)} → {tgt}");
        return Run(cmd, job);
    }

    // ─────────────────────────────────────────────────────────────────
    // ISO/BIN → CSO / ZSO
    // ─────────────────────────────────────────────────────────────────
    private bool ToCso(ConversionJob job, string src)
    {
        // The thread count follows the processor count. Max inserts --use-zopfli and High inserts
        // --use-zlib right after the executable, while other levels add no flag; for example, High
        // on 8 cores gives "maxcso --use-zlib --threads=8 src -o out.cso".
        var tool = AppConfig.GetToolPath("maxcso");
        var outPath = OutPath(job, src, ".cso");
        List<string> cmd = new() { tool, $"--threads={Environment.ProcessorCount}", src, "-o", outPath };
        if (job.Compression == "Max")
            cmd.Insert(1, "--use-zopfli");
        else if (job.Compression == "High")
            cmd.Insert(1, "--use-zlib");
        Log($"[CSO] {Path.GetFileName(src)} → {Path.GetFileName(outPath)}");
        return Run(cmd, job);
    }

    // ─────────────────────────────────────────────────────────────────
    // CSO / ZSO → ISO
    // ─────────────────────────────────────────────────────────────────
    private bool CsoToIso(ConversionJob job, string src)
    {
        var tool = AppConfig.GetToolPath("maxcso");
        var outPath = OutPath(job, src, ".iso");
        Log($"[CSO→ISO] {Path.GetFileName(src)} → {Path.GetFileName(outPath)}");
        return Run(new[] { tool, "--decompress", src, "-o", outPath }, job);
    }

    // ─────────────────────────────────────────────────────────────────
    // ISO/BIN → ECM
    // ─────────────────────────────────────────────────────────────────
    private bool ToEcm(ConversionJob job, string src)
    {
        var tool = AppConfig.GetToolPath("ecm");
        // The ecm tool takes the input and output paths as plain positional arguments.
        var outPath = OutPath(job, src, "ecm");
        Log($"[ECM] {Path.GetFileName(src)} → {Path.GetFileName(outPath)}");
        return Run(new[] { tool, src, outPath }, job);
    }

    // ─────────────────────────────────────────────────────────────────
    // ECM → ISO/BIN
    // ─────────────────────────────────────────────────────────────────
    private bool FromEcm(ConversionJob job, string src, string tgt)
    {
        var tool = AppConfig.GetToolPath("unecm");
        // The output extension is the lowercased target, so an ISO target gives an "iso" extension
        // passed to GetOutputName.
        var outPath = OutPath(job, src, tgt.ToLowerInvariant());
        Log($"[UNECM] {Path.GetFileName(src)} → {Path.GetFileName(outPath)}");
        var result = Run(new[] { tool, src, outPath }, job);
        if (result && File.Exists(outPath))
        {
            // When the extension Detector reports for the written file differs from a requested
            // iso or bin, the file is moved, with overwrite, to a name built for that extension. A
            // failed move only logs a warning and leaves the result true.
            var newExt = Detector.GetExtension(outPath);
            var tLower = tgt.ToLowerInvariant();
            if ((tLower == "iso" || tLower == "bin") && newExt != tLower)
            {
                var correctedPath = Path.Combine(job.OutputDir, Detector.GetOutputName(Path.GetFileName(outPath), tLower));
                try
                {
                    File.Move(outPath, correctedPath, true);
                    Log($"[UNECM AUTO-DETECT] Renamed output to: {Path.GetFileName(correctedPath)}");
                }
                catch (Exception ex)
                {
                    Log($"[WARN] Failed to rename {outPath} to {correctedPath}: {ex.Message}");
                }
            }
        }
        return result;
    }

    // ─────────────────────────────────────────────────────────────────
    // ISO → XISO
    // ─────────────────────────────────────────────────────────────────
    private bool ToXiso(ConversionJob job, string src)
    {
        // No output path is passed; extract-xiso rewrites the input ISO itself.
        var tool = AppConfig.GetToolPath("extract-xiso");
        Log($"[XISO] {Path.GetFileName(src)} — repacking to XISO...");
        // extract-xiso repacks in-place: -r with the input ISO
        return Run(new[] { tool, "-r", src }, job);
    }

    // ─────────────────────────────────────────────────────────────────
    // XISO → ISO / FILES
    // ─────────────────────────────────────────────────────────────────
    private bool XisoToFiles(ConversionJob job, string src)
    {
        var tool = AppConfig.GetToolPath("extract-xiso");
        // The folder "<name>_extracted" in OutputDir is created before the run. Both the ISO and
        // the FILES targets produce this folder of files.
        var outDir = Path.Combine(job.OutputDir,
            $"{Path.GetFileNameWithoutExtension(src)}_extracted");
        Directory.CreateDirectory(outDir);
        Log($"[XISO→FILES] Extracting {Path.GetFileName(src)} → {outDir}/");
        Log($"[XISO→FILES] Output is a folder of extracted files, not a single ISO.");
        return Run(new[] { tool, "-x", src, "-d", outDir }, job);
    }

    // ─────────────────────────────────────────────────────────────────
    // ISO → RVZ  (Dolphin)
    // ─────────────────────────────────────────────────────────────────
    private bool ToRvz(ConversionJob job, string src)
    {
        // The same nodtool convert command serves both directions; only the output extension
        // differs.
        var tool = AppConfig.GetToolPath("nodtool");
        var outPath = OutPath(job, src, "rvz");
        Log($"[RVZ] {Path.GetFileName(src)} → {Path.GetFileName(outPath)}");
        return Run(new[] { tool, "convert", src, outPath }, job);
    }

    // ─────────────────────────────────────────────────────────────────
    // RVZ / WIA / WBFS / GCZ → ISO
    // ─────────────────────────────────────────────────────────────────
    private bool FromNodtool(ConversionJob job, string src)
    {
        var tool = AppConfig.GetToolPath("nodtool");
        var outPath = OutPath(job, src, "iso");
        // The label is the source extension in upper case; for example, "game.wbfs" is logged as
        // "WBFS→ISO".
        var label = Path.GetExtension(src).ToUpperInvariant().Replace(".", "");
        Log($"[{label}→ISO] {Path.GetFileName(src)} → {Path.GetFileName(outPath)}");
        return Run(new[] { tool, "convert", src, outPath }, job);
    }

    // ─────────────────────────────────────────────────────────────────
    // NKIT engine
    // ─────────────────────────────────────────────────────────────────
    private bool NkitConvert(ConversionJob job, string src, string tgt)
    {
        var tool = AppConfig.GetToolPath("nkit");
        // An NKIT target gets the double extension "nkit.iso"; other targets use their lowercased
        // name.
        var extLabel = tgt == "NKIT" ? "nkit.iso" : tgt.ToLowerInvariant();
        var outPath = OutPath(job, src, extLabel);
        Log($"[NKIT] {Path.GetFileName(src)} → {Path.GetFileName(outPath)}");
        return Run(new[] { tool, "convert", "-i", src, "-o", outPath }, job);
    }

    // ─────────────────────────────────────────────────────────────────
    // Xbox CCI / ZAR → ISO  (XGDTool)
    // ─────────────────────────────────────────────────────────────────
    private bool XboxConvert(ConversionJob job, string src)
    {
        // Only the output directory is passed, so XGDTool chooses the output file name.
        var tool = AppConfig.GetToolPath("xgdtool");
        Log($"[Xbox→ISO] {Path.GetFileName(src)} → ISO via XGDTool");
        return Run(new[] { tool, "--xiso", src, "--out", job.OutputDir }, job);
    }

    // ─────────────────────────────────────────────────────────────────
    // Shared helpers
    // ─────────────────────────────────────────────────────────────────
    private bool Run(IReadOnlyList<string> cmd, ConversionJob job)
    {
        // The first element is the executable; the remaining elements are passed as arguments.
        var exe = cmd[0];

        // Only fully qualified paths are checked up front. Bare names go to ProcessRunner, and a
        // not-found error for them is caught as Win32Exception code 2 below.
        if (Path.IsPathFullyQualified(exe) && !File.Exists(exe))
        {
            var fileName = Path.GetFileName(exe);
            var msg = $"Tool not found: \"{fileName}\" is missing from the assets folder. " +
                      "Please reinstall OpenROM or set the tool path manually in Settings.";
            return Fail(job, msg, "  ❌ ");
        }

        // The log shows only the executable's file name, followed by the arguments.
        Log($"  cmd: {string.Join(' ', cmd.Select((part, i) => i == 0 ? Path.GetFileName(part) : part))}");

        // Keeps the last non-blank output line so that a non-zero exit can be reported with the
        // tool's own final message.
        var lastLine = string.Empty;
        try
        {
            var result = ProcessRunner.Run(exe, cmd.Skip(1), line =>
            {
                // Once Stop has been called, further output is neither logged nor parsed for
                // progress.
                if (_stopped) return;
                var clean = line.TrimEnd();
                if (clean.Length == 0) return;
                lastLine = clean;
                Log("  " + clean);

                // Progress heuristics, targeted at chdman output:
                if (ParseProgress(clean) is { } pct)
                {
                    // Lines without a recognizable percentage leave Progress unchanged; each line
                    // that has one overwrites it.
                    job.Progress = pct;
                    _onProgress?.Invoke(job, pct);
                }
            }, () => _stopped, Encoding.UTF8);

            // Check if termination was due to user cancellation (_stopped flag)
            if (_stopped)
            {
                // A stop is checked before the exit code, so it is reported as a user stop
                // regardless of the code, and no Fail message is logged for it.
                job.Error = "Process terminated by user";
                return false;
            }

            if (result.ExitCode == 0)
            {
                Log("  ✅ Command executed successfully");
                // Success always reports 100, even when the tool printed no progress.
                job.Progress = 100;
                _onProgress?.Invoke(job, 100);
                return true;
            }
            else
            {
                // For example, exit code 1 with a last line of "Error: bad input" gives "Process
                // failed (code 1): Error: bad input".
                var details = lastLine.Length > 0
                    ? $"Process failed (code {result.ExitCode}): {lastLine}"
                    : $"Process failed with exit code {result.ExitCode}";
                return Fail(job, details, "  ❌ ");
            }
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 2)
        {
            // ERROR_FILE_NOT_FOUND — happens when a relative exe isn't on the PATH
            // and isn't in our assets directory (caller passed a bare name).
            var missing = Path.GetFileName(exe);
            var msg = $"Tool not found: \"{missing}\" is neither in the assets folder nor on the PATH. " +
                      "Add it to assets\\windows or set its path in config.json.";
            return Fail(job, msg, "  ❌ ");
        }
        catch (Exception ex)
        {
            // Any other launch or runtime exception becomes a failed job instead of propagating up
            // to Convert.
            return Fail(job, $"Tool failed: {ex.Message}", "  ❌ ");
        }
    }

    /// <summary>
    /// Records the error, logs it with the prefix and returns false, so callers can return its
    /// result directly; Dispatch and ToChd pass "[ERROR] " instead of the default cross mark.
    /// </summary>
    private bool Fail(ConversionJob job, string error, string logPrefix = "  ❌ ")
    {
        job.Error = error;
        Log(logPrefix + error);
        return false;
    }

    /// <summary>
    /// Every output goes into OutputDir, whatever the source folder, under a name built from the
    /// source file name and the given extension.
    /// </summary>
    private static string OutPath(ConversionJob job, string src, string ext) =>
        Path.Combine(job.OutputDir, Detector.GetOutputName(Path.GetFileName(src), ext));

    private void Log(string msg)
    {
        Logger.Log(msg);
        try { _onLog?.Invoke(msg); } catch { /* never let logging kill a conversion */ }
    }

    /// <summary>
    /// Logs only through Logger. A file that cannot be deleted is reported, and the loop continues
    /// with the rest.
    /// </summary>
    private static void Cleanup(ConversionJob job)
    {
        foreach (var tmp in job.TempFiles)
        {
            try
            {
                if (File.Exists(tmp))
                {
                    File.Delete(tmp);
                    Logger.Log($"[CLEANUP] Removed temp file: {Path.GetFileName(tmp)}");
                }
            }
            catch (Exception ex)
            {
                Logger.Log($"[CLEANUP WARN] Could not remove {tmp}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Generates a single-track cue sitting next to <paramref name="binPath"/>, used when the BIN
    /// is loose. Returns the cue path written, or <c>null</c> when the file could not be written.
    /// </summary>
    private string? AutoCue(string binPath)
    {
        // The cue is written next to the BIN as "<name>_auto.cue". Its track mode comes from the
        // sector sync or size checks in CueGenerator.DetectBinMode.
        var cuePath = Path.Combine(PathUtil.DirName(binPath), Path.GetFileNameWithoutExtension(binPath) + "_auto.cue");
        var mode = CueGenerator.DetectBinMode(binPath);
        Log($"[AUTO-CUE] Detected BIN mode: {mode}");
        try
        {
            File.WriteAllText(cuePath, CueGenerator.BuildSingleTrackCue(Path.GetFileName(binPath), mode));
            Log($"[AUTO-CUE] Generated CUE file: {Path.GetFileName(cuePath)}");
            return cuePath;
        }
        catch (Exception ex)
        {
            Log($"[WARN] Could not write auto CUE: {ex.Message}");
            return null;
        }
    }

    // ─────────────────────────────────────────────────────────────────
    // Progress detection
    // ─────────────────────────────────────────────────────────────────
    [GeneratedRegex(@"\b(?:cpu|memory|ram|disk|swap|usage|load)\b", RegexOptions.IgnoreCase)]
    private static partial Regex NoiseRegex();

    /// <summary>
    /// Matches an optional keyword, a number with an optional decimal part, and a percent sign; for
    /// example, "Compressing, 45.3% complete" gives 45.3.
    /// </summary>
    [GeneratedRegex(@"(?:progress|complete|done)?\s*(\d+(?:\.\d+)?)\s*%", RegexOptions.IgnoreCase)]
    private static partial Regex PercentRegex();

    /// <summary>
    /// Matches byte counters of the form "Wrote N of M bytes".
    /// </summary>
    [GeneratedRegex(@"Wrote\s+(\d+)\s+of\s+(\d+)\s+bytes", RegexOptions.IgnoreCase)]
    private static partial Regex BytesRegex();

    /// <summary>
    /// Noise is tested first, so "CPU usage 80%" yields null. A percent match is tried before byte
    /// counters, and if the number in a percent match fails to parse, the result is null without
    /// trying the byte form. For example, "Wrote 512 of 2048 bytes" gives 25, while a total of 0
    /// yields null.
    /// </summary>
    internal static double? ParseProgress(string line)
    {
        if (NoiseRegex().IsMatch(line)) return null;   // ignore system resource lines

        var m = PercentRegex().Match(line);
        if (m.Success)
            return double.TryParse(m.Groups[1].Value,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var pct) ? pct : null;

        var m2 = BytesRegex().Match(line);
        if (m2.Success
            && long.TryParse(m2.Groups[1].Value, out var done)
            && long.TryParse(m2.Groups[2].Value, out var total)
            && total > 0)
            return done / (double)total * 100.0;

        return null;
    }

    // ── Platform classification for CHD (CD vs DVD) ──────────────────
    public static readonly IReadOnlyList<string> CdPlatforms = new[]
    {
        "PS1", "Dreamcast", "Saturn", "Sega CD", "PC-Engine CD",
        "Neo Geo CD", "CD", "3DO", "CD-i", "PC-FX"
    };

    /// <summary>
    /// These keywords are only consulted when no CD keyword matched the platform.
    /// </summary>
    public static readonly IReadOnlyList<string> DvdPlatforms = new[]
    {
        "PS2", "Xbox", "Xbox 360", "PSP", "GameCube", "Wii", "Wii U", "DVD"
    };

    /// <summary>
    /// Keys must match job.Compression exactly; the values are passed unchanged to chdman
    /// --compression for createcd.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> ChdCdCompression =
        new Dictionary<string, string>
        {
            ["Normal"] = "cdlz",
            ["High"] = "cdzs,cdlz",
            ["Max"] = "cdlz,cdzs,cdfl"
        };

    /// <summary>
    /// The DVD codec chains are used for createdvd, with zlib as the fallback for unknown levels.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> ChdDvdCompression =
        new Dictionary<string, string>
        {
            ["Normal"] = "zlib",
            ["High"] = "zstd,zlib,huff",
            ["Max"] = "zstd,zlib,huff,flac"
        };
}
