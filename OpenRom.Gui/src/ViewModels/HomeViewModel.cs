using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Threading;
using OpenRom.Core;
using OpenRom.Gui.Models;
using OpenRom.Gui.Services;

namespace OpenRom.Gui.ViewModels;

/// <summary>
/// Queue owner for the main view; jobs convert one at a time, in list order, on a worker thread.
/// </summary>
public sealed class HomeViewModel : ObservableObject
{
    public ObservableCollection<JobItem> Jobs { get; } = [];

    private const int MaxLogLines = 5000;
    private bool _isConverting;
    private bool _showTerminal;

    public HomeViewModel()
    {
        Jobs.CollectionChanged += (_, _) => RaiseQueueState();
        // Both handlers run after any change; a language switch raises two property changes, so
        // jobs refresh twice.
        ThemeService.Instance.Changed += RefreshJobs; // job text adopts the active theme
        Loc.Instance.PropertyChanged += (_, _) => { RefreshJobs(); Raise(nameof(ConvertText)); };
    }

    // Log routing is a view concern (the terminal lives in MainWindow).
    public event Action<string?>? LogAdded;
    /// <summary>
    /// A null or empty answer fails that job instead of converting it without a media type.
    /// </summary>
    public Func<JobItem, string?>? PromptMedia { get; set; }
    /// <summary>Resolves a dropped path to a CUE/GDI when it belongs to a multitrack disc set, so the dropped blob is queued exactly once as the container instead of the detector turning it into multiple BIN/ISO jobs. Null keeps the original path.</summary>
    public Func<string, string>? ResolveInput { get; set; }
    /// <summary>View pre-check for a folder sweep: reject formats for which the user has no destination before they are queued.</summary>
    public Predicate<DetectionResult>? AcceptFile { get; set; }
    /// <summary>Chooses the default target for newly queued jobs (the first preset a file's format supports). Returns the format to use, or null to clear the override.</summary>
    public Func<JobItem, string?>? SelectTarget { get; set; }

    public bool IsConverting
    {
        get => _isConverting;
        private set { if (Set(ref _isConverting, value)) RaiseQueueState(); }
    }

    public bool ShowTerminal
    {
        get => _showTerminal;
        set => Set(ref _showTerminal, value);
    }

    public bool HasJobs => Jobs.Count > 0;
    public bool CanConvert => Jobs.Count > 0 && !IsConverting;
    public bool HasCompleted => Jobs.Any(j => j.Status is JobStatus.Done or JobStatus.Failed);

    /// <summary>
    /// ToUpper uses the current culture's casing rules.
    /// </summary>
    public string ConvertText => (IsConverting ? Loc.Instance["statusConverting"]
        : Jobs.Count > 0 ? Loc.Instance.Format("convertButtonWithCount", ("count", Jobs.Count))
        : Loc.Instance["convertButton"]).ToUpper();

    /// <summary>Derived platform and file-size text adopt the active locale.</summary>
    private void RefreshJobs()
    {
        foreach (var job in Jobs) job.RefreshAppearance();
    }

    private void RaiseQueueState()
    {
        Raise(nameof(HasJobs));
        Raise(nameof(CanConvert));
        Raise(nameof(HasCompleted));
        Raise(nameof(ConvertText));
    }

    private void Log(string? line) => LogAdded?.Invoke(line);

    public void ClearLogs() => LogAdded?.Invoke(null);

    public void AddFilesFromPaths(IEnumerable<string> paths)
    {
        foreach (var path in paths)
        {
            if (File.Exists(path)) AddFile(path, false);
            else if (Directory.Exists(path))
                // A console/ROM folder: one level deep, recognized formats only (foreign
                // files in the folder are quietly skipped).
                foreach (var nested in Directory.EnumerateFiles(path)) AddFile(nested, true);
        }
    }

    private void AddFile(string path, bool requireKnownFormat)
    {
        // Dropping any track of a disc image targets the whole disc set (its CUE/GDI).
        path = ResolveInput?.Invoke(path) ?? path;
        // Runs after resolution, so dropping a track of a set already queued through its CUE/GDI
        // adds nothing. Paths compare case-insensitively.
        if (Jobs.Any(j => string.Equals(j.Rom.FilePath, path, StringComparison.OrdinalIgnoreCase))) return;
        var result = Detector.DetectFile(path);
        // Only folder sweeps drop UNKNOWN formats; a file dropped directly is queued even when
        // unrecognized.
        if (result.HasError || (requireKnownFormat && result.Format == "UNKNOWN")) return;
        // View pre-check for folder sweeps: skip formats the user has no
        // destination for.
        if (AcceptFile != null && !AcceptFile(result)) return;
        // The job keeps the resolved path, which later duplicate checks compare against.
        result.FilePath = path;
        result.FileName = Path.GetFileName(path);
        var job = new JobItem(result);
        if (SelectTarget != null) job.TargetFormat = SelectTarget(job);
        job.EstimatedOutputSize = JobItem.EstimateSize(result.SizeBytes, job.TargetFormat, Prefs.GetString("default_compression") ?? "Normal");
        Jobs.Add(job);
        // Not awaited; the job appears in the queue before this lookup finishes.
        _ = job.CheckRetroAchievementsAsync();
        if (result.Format == "CHD") _ = IdentifyChdAsync(job);
    }

    /// <summary>A CHD's creating system isn't knowable from its header, so its extended header is read here (one metadata pass at import, off the UI thread; fire-and-forget; throttled). A non-null answer replaces the generic platform with the actual system; a failed read keeps the generic one.</summary>
    private static readonly SemaphoreSlim ChdProbes = new(2);

    /// <summary>
    /// The semaphore allows at most two probes at once; later CHDs wait their turn.
    /// </summary>
    private static async Task IdentifyChdAsync(JobItem job)
    {
        await ChdProbes.WaitAsync();
        try
        {
            // The read runs on the thread pool. SetPlatform runs after the await, on the context
            // that started the probe.
            var platform = await Task.Run(() => ChdInspector.GuessPlatform(job.Rom.FilePath));
            if (platform != null) job.SetPlatform(platform);
        }
        finally { ChdProbes.Release(); }
    }

    public void RemoveJob(JobItem job)
    {
        // Membership and order stay fixed during a batch.
        if (IsConverting) return;
        Jobs.Remove(job);
    }

    public void ClearCompleted()
    {
        foreach (var job in Jobs.Where(j => j.Status is JobStatus.Done or JobStatus.Failed).ToList())
            Jobs.Remove(job);
    }

    public void MoveJob(JobItem job, JobItem target)
    {
        if (IsConverting) return;
        var from = Jobs.IndexOf(job);
        var to = Jobs.IndexOf(target);
        // IndexOf gives -1 for a job not in the queue, so that move is ignored.
        if (from >= 0 && to >= 0 && from != to) Jobs.Move(from, to);
    }

    public async Task StartConversionAsync()
    {
        if (Jobs.Count == 0 || IsConverting) return;

        var globalFormat = Prefs.GetString("default_format") ?? "CHD";
        var compression = Prefs.GetString("default_compression") ?? "Normal";
        var audioCodec = Prefs.GetString("cd_audio_codec") ?? "flac";
        var verify = Prefs.GetBool("verify_conversion");
        // An empty string means "beside each source file"; RunConversion resolves it per job.
        var outputDir = Prefs.GetBool("same_folder", true) ? string.Empty : (Prefs.GetString("output_dir") ?? string.Empty);

        IsConverting = true;
        ShowTerminal = true;
        Log($"[START] Batch conversion started at {DateTime.Now:yyyy-MM-dd HH:mm:ss}");

        // Iterates a snapshot, so edits to Jobs during the awaits below cannot break the loop.
        foreach (var job in Jobs.ToList())
        {
            // The target is chosen again at start, so preference changes made after queueing
            // apply. Without SelectTarget, the global format is used only if the ROM lists it,
            // except BIN/CUE, which is always accepted.
            if (SelectTarget != null)
                job.TargetFormat = SelectTarget(job);
            else if (globalFormat.Length > 0 && (job.Rom.ValidTargets.Contains(globalFormat) || globalFormat == "BIN/CUE"))
                job.TargetFormat = globalFormat;

            job.Compression = compression;
            job.Verify = verify;
            job.AudioCodec = audioCodec;
            // Computed after compression is assigned, because the estimate depends on it.
            job.EstimatedOutputSize = JobItem.EstimateSize(job.Rom.SizeBytes, job.TargetFormat, job.Compression);

            // Prompts only for raw ISO/IMG images headed to CHD whose platform is unrecognized and
            // whose media is still unset.
            if (job.TargetFormat.ToUpperInvariant() == "CHD" &&
                job.Rom.Format is "ISO" or "IMG" &&
                job.Platform is "UNKNOWN" or "Unknown Disc" or "ROM File" &&
                string.IsNullOrEmpty(job.Media) &&
                PromptMedia != null)
            {
                job.Media = PromptMedia(job);
                if (string.IsNullOrEmpty(job.Media))
                {
                    // The job fails and the batch moves on to the next job.
                    Fail(job, OpenRomError.ConversionFailed, "Error: Platform could not be detected. Please specify media type.");
                    continue;
                }
            }

            job.Status = JobStatus.Converting;
            RaiseQueueState();

            try
            {
                // Status is set after the await, back on the calling context.
                await Task.Run(() => RunConversion(job, outputDir));
                job.Status = JobStatus.Done;
            }
            catch (OpenRomException ex)
            {
                // Details from the converter are preferred over the generic message for the error
                // code.
                Fail(job, ex.Error, ex.Details ?? ex.Error.Message());
            }
            catch (Exception ex)
            {
                Fail(job, OpenRomError.UnknownError, ex.Message);
            }
            RaiseQueueState();
        }

        // Each job's exceptions are caught inside the loop, so one failed job does not stop the
        // rest.
        IsConverting = false;
        Log("[FINISHED] All jobs processed.");
    }

    private void Fail(JobItem job, OpenRomError error, string message)
    {
        job.Status = JobStatus.Failed;
        job.Error = error;
        job.ErrorMessage = message;
        Log("[ERROR] " + message);
        RaiseQueueState();
    }

    private void RunConversion(JobItem job, string outputDir)
    {
        var filePath = job.Rom.FilePath;
        if (!File.Exists(filePath))
            throw new OpenRomException(OpenRomError.FileNotFound, "File not found: " + filePath);
        // An empty outputDir skips this check.
        if (outputDir.Length > 0 && !Directory.Exists(outputDir))
            throw new OpenRomException(OpenRomError.OutputDirNotFound, "Output directory not found: " + outputDir);

        // Captured here because the callbacks below fire on the converter's thread and must update
        // bound objects on the UI thread.
        var dispatcher = System.Windows.Application.Current.Dispatcher;
        var conversion = new ConversionJob
        {
            FilePath = filePath,
            OutputDir = outputDir.Length > 0 ? outputDir : Path.GetDirectoryName(Path.GetFullPath(filePath))!,
            TargetFormat = job.TargetFormat,
            Compression = job.Compression,
            Verify = job.Verify,
            Media = job.Media,
            AudioCodec = job.AudioCodec,
        };

        var converter = new Converter(onLog: msg =>
            dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() =>
            {
                job.Logs.Add(msg);
                if (job.Logs.Count > MaxLogLines) job.Logs.RemoveAt(0);
                Log(msg);
            })),
            onProgress: (_, pct) => dispatcher.BeginInvoke(DispatcherPriority.Send, new Func<double>(() => job.Progress = pct)));

        if (converter.Convert(conversion))
        {
            return;
        }
        var err = conversion.Error ?? "Conversion failed";
        // Matches on message text, in order: tool prefixes first, then unsupported prefixes, then
        // "denied" in any case. "Tool failed: access denied" therefore maps to ToolFailed. Anything
        // else becomes ConversionFailed.
        throw new OpenRomException(
            err.StartsWith("Tool not found", StringComparison.Ordinal) || err.StartsWith("Tool failed", StringComparison.Ordinal)
                ? OpenRomError.ToolFailed
                : err.StartsWith("Cannot convert", StringComparison.Ordinal) ||
                  err.StartsWith("Unhandled conversion", StringComparison.Ordinal)
                    ? OpenRomError.UnsupportedFormat
                    : err.Contains("denied", StringComparison.OrdinalIgnoreCase)
                        ? OpenRomError.PermissionDenied
                        : OpenRomError.ConversionFailed,
            err);
    }

}
