/*
 * Code-behind for a WPF tools panel that hosts several independent utilities: a compress/extract
 * queue, an M3U playlist builder, a CUE generator, a BIN merger, a ROM header remover, a CUE text
 * editor, a DAT-based renamer and a 1G1R duplicate cleaner. Each utility keeps its own private
 * fields and handlers, and radio-button tabs choose which child of Panels is visible. Long work
 * reads its inputs from controls on the UI thread, runs through Task.Run, and then writes results
 * back to controls after the await. Progress callbacks from worker threads reach the UI through
 * Dispatcher.BeginInvoke. The compressor, M3U, CUE, merger and header tools wrap their work in
 * Guard, which shows an error dialog instead of throwing, while the editor, renamer and cleaner
 * catch errors themselves.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using OpenRom.Core;
using OpenRom.Gui.Dialogs;
using OpenRom.Gui.Models;
using OpenRom.Gui.Services;

namespace OpenRom.Gui.Views;

public partial class ToolsView : System.Windows.Controls.UserControl
{
    /// <summary>A displayed row with an explicit one-based number.</summary>
    private sealed record NumberedRow(int Number, string Name, string Path);

    /// <summary>A displayed row of the imported DAT list.</summary>
    private sealed record DatRow(string Name, string Summary, string StoredPath);

    /// <summary>A displayed row of the region priority list.</summary>
    private sealed record RegionRow(int Number, string Name, bool CanMoveUp, bool CanMoveDown);

    /// <summary>A displayed row of a scan/operation result list.</summary>
    private sealed record ResultRow(string Glyph, Brush GlyphBrush, string File, string Detail,
        FontWeight Weight)
    {
        /// <summary>
        /// True for any non-empty Detail; the renamer passes an empty string for unmatched files
        /// and for files whose name already matches.
        /// </summary>
        public bool HasDetail => Detail.Length > 0;
    }

    /// <summary>One in-flight or finished compression/extraction job.</summary>
    private sealed class QueueItem : ObservableObject
    {
        /// <summary>
        /// Holds one of the literal strings "Queued", "Compressing", "Extracting", "Done", "Failed"
        /// or "Skipped" as assigned in this file; the computed properties below switch on these
        /// exact spellings.
        /// </summary>
        private string _status;
        private double _progress;

        /// <summary>
        /// A new item starts as "Queued" with Progress 0 and no Error.
        /// </summary>
        public QueueItem(string filePath)
        {
            FilePath = filePath;
            _status = "Queued";
        }

        public string FilePath { get; }
        public string FileName => Path.GetFileName(FilePath);
        /// <summary>
        /// Set only after a job finishes; StatusText reads it only while Status is "Failed".
        /// </summary>
        public string? Error { get; set; }

        public string Status
        {
            get => _status;
            // The setter raises a notice for Status and for the three properties derived from it,
            // so bindings to StatusText, StatusBrush and IsBusy refresh together; it raises even
            // when the value is unchanged.
            set
            {
                _status = value;
                Raise(nameof(Status));
                Raise(nameof(StatusText));
                Raise(nameof(StatusBrush));
                Raise(nameof(IsBusy));
            }
        }

        public double Progress
        {
            get => _progress;
            // A percentage: 0 when a job starts, 100 on success or skip, and values in between
            // from the compressor's progress callback.
            set => Set(ref _progress, value);
        }

        /// <summary>
        /// True only during the two running states, never for queued or finished items.
        /// </summary>
        public bool IsBusy => Status is "Compressing" or "Extracting";

        /// <summary>
        /// "Skipped" is localized, and "Failed" appends the error when one is present, e.g. Error
        /// "disk full" gives "Failed: disk full"; every other status is shown as its raw string.
        /// </summary>
        public string StatusText => Status switch
        {
            "Skipped" => Loc.Instance["compressorSkipped"],
            "Failed" when !string.IsNullOrEmpty(Error) => $"Failed: {Error}",
            _ => Status,
        };

        /// <summary>
        /// Done is green ("Ok"), Failed uses "Danger", Skipped is orange, and queued or running
        /// items use the secondary text brush.
        /// </summary>
        public Brush StatusBrush => Status switch
        {
            "Done" => Ui.Brush("Ok"),
            "Failed" => Ui.Brush("Danger"),
            "Skipped" => System.Windows.Media.Brushes.Orange,
            _ => Ui.Brush("Text2"),
        };

        /// <summary>Flag an item as already compressed so it is skipped rather than recompressed.</summary>
        public void MarkSkipped()
        {
            // A skipped item is drawn as complete so it does not look pending.
            Progress = 100;
            Status = "Skipped";
        }
    }

    /// <summary>
    /// Bound to CompressorQueue; every add, remove or clear triggers RefreshCompressor through
    /// CollectionChanged, which the constructor subscribes.
    /// </summary>
    private readonly ObservableCollection<QueueItem> _queue = new();
    /// <summary>
    /// True while OnCompressorStart's loop runs; it blocks a second start, removal and clearing
    /// until the run ends.
    /// </summary>
    private bool _compressing;

    // M3U Generator state.
    private readonly List<string> _discFiles = new();
    /// <summary>
    /// Rebuilt from _discFiles on every change; _discFiles holds the real order and content, and
    /// these rows are only its numbered view.
    /// </summary>
    private readonly ObservableCollection<NumberedRow> _discRows = new();

    // CUE Generator / BIN Merger state.
    private string _binPath = string.Empty;
    /// <summary>
    /// Empty until a CUE is chosen; OnMergerStart returns early while it is empty.
    /// </summary>
    private string _mergeCuePath = string.Empty;

    // Header Remover state.
    private string _romPath = string.Empty;

    // Cue Editor state.
    private string? _editCuePath;
    /// <summary>
    /// Set while OpenCue assigns the editor text, so the TextChanged it causes does not enable
    /// Save.
    /// </summary>
    private bool _loadingCue;

    // Renamer state.
    private List<DatInfo> _dats = new();
    /// <summary>
    /// Null until a folder is picked; RefreshRenamer keeps Scan and Rename disabled while it is
    /// null.
    /// </summary>
    private string? _renameFolder;
    /// <summary>
    /// True during ScanRomsAsync; it disables the renamer buttons until the scan ends.
    /// </summary>
    private bool _renamerBusy;

    // Cleaner (1G1R) state.
    private readonly List<string> _regionPriority = new() { "USA", "EUR", "JPN", "World" };
    /// <summary>
    /// Mirrors _regionPriority one row per entry; row numbers are positions, so RefreshRegions
    /// rebuilds every row after any move.
    /// </summary>
    private readonly ObservableCollection<RegionRow> _regionRows = new();
    /// <summary>
    /// Null until a folder is picked; OnCleanerStart does nothing while it is null.
    /// </summary>
    private string? _cleanFolder;

    /// <summary>
    /// Lowercase and without a leading dot, matching how HasExtension normalizes a path's
    /// extension.
    /// </summary>
    private static readonly string[] DiscExtensions = { "chd", "bin", "cue", "iso", "gdi", "img", "cdi" };
    /// <summary>
    /// Extensions offered and accepted by the header remover's picker and drop target.
    /// </summary>
    private static readonly string[] HeaderExtensions = { "nes", "smc", "sfc", "fig", "swc", "gb", "gbc", "gba" };

    /// <summary>
    /// InitializeComponent must run first so the named controls exist; RefreshTexts then calls
    /// RefreshCompressor, which reads the checked chip of CompressorFormat.
    /// </summary>
    public ToolsView()
    {
        InitializeComponent();

        CompressorQueue.ItemsSource = _queue;
        // Keeps the queue title, empty hint and start button in step with the queue's count.
        _queue.CollectionChanged += (_, _) => RefreshCompressor();

        M3uDiscs.ItemsSource = _discRows;
        CleanerRegions.ItemsSource = _regionRows;

        // Any change on the localizer redraws the M3U hint and the compressor button text in the
        // new language.
        Loc.Instance.PropertyChanged += (_, _) => RefreshTexts();
        RefreshTexts();

        RefreshRegions();
        // Loads stored DATs and evaluates the renamer buttons once at startup.
        LoadDats();
    }

    private void RefreshTexts()
    {
        // The extension list is appended outside the localized string, so it reads the same in
        // every language.
        M3uHint.Text = $"{Loc.Instance["m3uDropHint"]} (CHD, BIN, CUE, ISO, GDI, IMG, CDI)";
        RefreshCompressor();
    }

    // ---------- generic tab switching ----------

    private void OnTabChecked(object sender, RoutedEventArgs e)
    {
        if (Panels == null)
        {
            return; // fires during InitializeComponent before Panels exists
        }
        // Each tab's Tag holds the index of its panel as a string; e.g. Tag "2" shows the third
        // child and collapses all others. int.Parse throws if a Tag is not a number.
        int index = int.Parse((string)((RadioButton)sender).Tag);
        for (int i = 0; i < Panels.Children.Count; i++)
        {
            Panels.Children[i].Visibility = i == index ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>The checked chip in a panel, used as its "selected option".</summary>
    private static string Selected(Panel chips) =>
        (string)chips.Children.OfType<RadioButton>()
            .First(c => c.IsChecked == true).Tag;

    // ---------- shared, small helpers ----------

    private static bool HasExtension(string path, IEnumerable<string> extensions) =>
        extensions.Contains(Path.GetExtension(path).TrimStart('.').ToLowerInvariant());

    /// <summary>
    /// Runs <paramref name="action"/> and turns failures into a friendly dialog
    /// rather than letting them escape as an unhandled exception.
    /// </summary>
    private static async Task<bool> Guard(Func<Task> action)
    {
        // Returns true only when the action completes; any exception is shown as a dialog and
        // gives false, which callers such as OnHeaderStart use to decide on follow-up work.
        try
        {
            await action();
            return true;
        }
        catch (OpenRomException ex)
        {
            // Errors raised by the core library already carry their own error kind and details.
            AppDialog.ShowError(ex.Error, ex.Details);
        }
        catch (FileNotFoundException ex)
        {
            AppDialog.ShowError(OpenRomError.FileNotFound, ex.Message);
        }
        catch (UnauthorizedAccessException ex)
        {
            AppDialog.ShowError(OpenRomError.PermissionDenied, ex.Message);
        }
        catch (Exception ex)
        {
            // Any exception not matched above is reported as a conversion failure with its
            // message.
            AppDialog.ShowError(OpenRomError.ConversionFailed, ex.Message);
        }
        return false;
    }

    /// <summary>
    /// Read from the chip on each access, so it reflects the current selection and is not cached.
    /// </summary>
    private bool IsExtract => Selected(CompressorFormat) == "Extract";

    private void RefreshCompressor()
    {
        // Updates the title, empty hint, start button state and label, and the level chips from
        // the queue and the selected format.
        int count = _queue.Count;
        CompressorQueueTitle.Text = $"Queue ({count})";
        CompressorEmpty.Visibility = count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Start is enabled only with at least one item and no run in progress.
        CompressorStart.IsEnabled = count > 0 && !_compressing;
        // In extract mode the label is built here, e.g. 3 items give "Extract (3 Files)";
        // otherwise the localized "compressorButton" text gets the count.
        CompressorStart.Content = IsExtract
            ? $"Extract ({count} Files)"
            : Loc.Instance.Format("compressorButton", ("count", count));

        // Level chips are disabled and dimmed to 0.4 opacity while Extract is selected.
        CompressorLevel.IsEnabled = !IsExtract;
        CompressorLevel.Opacity = IsExtract ? 0.4 : 1;
    }

    // ---------- Compressor ----------

    private void AddToCompressor(IEnumerable<string> paths)
    {
        // Duplicates are found by exact path string, so the same file reached through differently
        // spelled paths is added twice.
        foreach (string path in paths)
        {
            if (_queue.Any(i => i.FilePath == path))
            {
                continue;
            }
            var item = new QueueItem(path);
            // Already-compressed files are marked skipped when added in compress mode, but they
            // stay in the list so the user can see them.
            if (!IsExtract && Compressor.IsAlreadyCompressed(path))
            {
                item.MarkSkipped();
            }
            _queue.Add(item);
        }
    }

    /// <summary>
    /// The picker is not filtered by extension; any file may be queued.
    /// </summary>
    private void OnCompressorAddFiles(object sender, RoutedEventArgs e) =>
        AddToCompressor(Pick.Files());

    private void OnCompressorAddFolder(object sender, RoutedEventArgs e)
    {
        string? folder = Pick.Folder();
        if (folder != null)
        {
            // Every file in the folder and its subfolders is added, whatever its extension.
            AddToCompressor(Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories));
        }
    }

    private void OnCompressorDrop(object sender, DragEventArgs e)
    {
        foreach (string path in Pick.Dropped(e))
        {
            // A dropped folder is expanded recursively, and a dropped file is queued as itself.
            IEnumerable<string> expanded = Directory.Exists(path)
                ? Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories)
                : new[] { path };
            AddToCompressor(expanded);
        }
    }

    /// <summary>
    /// Changing format relabels the button and toggles the level chips; items already marked
    /// Skipped are re-checked only when a run starts.
    /// </summary>
    private void OnCompressorFormatClick(object sender, RoutedEventArgs e) => RefreshCompressor();

    /// <summary>
    /// The custom output row is hidden while "same folder" is checked, since the output path is
    /// then ignored.
    /// </summary>
    private void OnCompressorSameFolderClick(object sender, RoutedEventArgs e) =>
        CompressorOutputRow.Visibility = CompressorSameFolder.IsChecked == true
            ? Visibility.Collapsed : Visibility.Visible;

    private void OnCompressorPickOutput(object sender, RoutedEventArgs e)
    {
        string? folder = Pick.Folder();
        if (folder != null)
        {
            CompressorOutput.Text = folder;
        }
    }

    private void OnCompressorRemove(object sender, RoutedEventArgs e)
    {
        // Items cannot be removed during a run, because the running loop still holds and updates
        // them.
        if (_compressing)
        {
            return;
        }
        // The remove button sits in an item template, so its DataContext is the QueueItem for that
        // row.
        if (((FrameworkElement)sender).DataContext is QueueItem item)
        {
            _queue.Remove(item);
        }
    }

    private void OnCompressorClear(object sender, RoutedEventArgs e)
    {
        if (!_compressing)
        {
            _queue.Clear();
        }
    }

    private async void OnCompressorStart(object sender, RoutedEventArgs e)
    {
        if (_queue.Count == 0 || _compressing)
        {
            return;
        }

        // All options are read once on the UI thread before the run, so changing controls during
        // the run does not affect jobs already queued.
        bool extract = IsExtract;
        string format = Selected(CompressorFormat).ToLowerInvariant();
        string level = Selected(CompressorLevel).ToLowerInvariant();
        bool deleteSource = CompressorDeleteSource.IsChecked == true;
        // An empty string means each output goes next to its source file.
        string customOutput = CompressorSameFolder.IsChecked == true ? string.Empty : CompressorOutput.Text;

        // Set before the first await so RefreshCompressor disables Start and a second click
        // returns early.
        _compressing = true;
        RefreshCompressor();

        await Guard(async () =>
        {
            // Iterates a copy of the queue, so the collection can change without breaking the
            // enumeration.
            foreach (QueueItem item in _queue.ToList())
            {
                // An item done in an earlier run is not redone; its source may be gone. A failed
                // one is tried again.
                if (item.Status == "Done")
                {
                    continue;
                }

                // Checked again at start time, because the item may have been added while Extract
                // was selected.
                if (!extract && Compressor.IsAlreadyCompressed(item.FilePath))
                {
                    item.MarkSkipped();
                    continue;
                }

                // Progress is reset so a failed item retried in a later run starts again from
                // zero.
                item.Status = extract ? "Extracting" : "Compressing";
                item.Progress = 0;

                // Without a custom output, the directory comes from the full path, so a relative
                // path still resolves; e.g. C:\roms\a.iso writes to C:\roms. In extract mode
                // Format is "extract" whatever chip is selected.
                var job = new CompressionJob
                {
                    FilePath = item.FilePath,
                    OutputDir = customOutput.Length > 0
                        ? customOutput
                        : Path.GetDirectoryName(Path.GetFullPath(item.FilePath))!,
                    Format = extract ? "extract" : format,
                    Level = level,
                    DeleteSource = deleteSource,
                };

                // The callback runs on the worker thread, so each percentage is posted to the UI
                // thread rather than set directly; the callback's first argument is not used.
                var compressor = new Compressor(onProgress: (_, pct) =>
                    Dispatcher.BeginInvoke(() => item.Progress = pct));

                // Compress runs synchronously on a pool thread and reports success as a bool,
                // leaving failure details in job.Error.
                bool ok = await Task.Run(() => compressor.Compress(job));
                // Error is assigned before Status, because the Status setter raises the StatusText
                // notice that reads Error.
                item.Error = ok ? null : job.Error;
                item.Status = ok ? "Done" : "Failed";
                // On failure Progress stays at the last reported value instead of jumping to 100.
                if (ok)
                {
                    item.Progress = 100;
                }
            }
        });

        // Runs after Guard returns, whether the loop finished or an exception ended it early, so
        // the buttons are always enabled again.
        _compressing = false;
        RefreshCompressor();
    }

    // ---------- M3U Generator ----------

    // "Disc 1", "Disk 2", "CD 3" and similar.
    [GeneratedRegex(@"(?:disc|disk|cd)[\s\-_]*(\d+)", RegexOptions.IgnoreCase)]
    private static partial Regex DiscNumberRegex();

    /// <summary>
    /// Matches optional separators, an optional opening bracket, the tag and its number, and an
    /// optional closing bracket; e.g. "Game (Disc 1)" becomes "Game" once it is removed.
    /// </summary>
    [GeneratedRegex(@"[\s\-_]*[\(\[\{]?(?:Disc|Disk|CD)[\s\-_]*\d+[\)\]\}]?", RegexOptions.IgnoreCase)]
    private static partial Regex DiscTagRegex();

    /// <summary>
    /// Adds only disc-image extensions not already listed, then re-sorts the whole list by disc
    /// number so files added later still fall into place.
    /// </summary>
    private void AddDiscs(IEnumerable<string> paths)
    {
        foreach (string path in paths)
        {
            if (HasExtension(path, DiscExtensions) && !_discFiles.Contains(path))
            {
                _discFiles.Add(path);
            }
        }
        // OrderBy is stable, so files with the same number keep the order they were added in, and
        // files without a tag (999) go last.
        var ordered = _discFiles.OrderBy(ParseDiscNumber).ToList();
        _discFiles.Clear();
        _discFiles.AddRange(ordered);
        RefreshDiscs();
    }

    /// <summary>
    /// Looks only at the file name, not the folder, and uses the first tag found; e.g. "Game (Disc
    /// 2).chd" gives 2 and "Game.chd" gives 999.
    /// </summary>
    internal static int ParseDiscNumber(string path)
    {
        Match m = DiscNumberRegex().Match(Path.GetFileName(path));
        // A digit run too long for int fails TryParse and also gives 999.
        return m.Success && int.TryParse(m.Groups[1].Value, out int n) ? n : 999;
    }

    /// <summary>
    /// Rows are numbered from 1 in list order, so removing a disc renumbers those after it.
    /// </summary>
    private void RefreshDiscs()
    {
        _discRows.Clear();
        for (int i = 0; i < _discFiles.Count; i++)
        {
            _discRows.Add(new NumberedRow(i + 1, Path.GetFileName(_discFiles[i]), _discFiles[i]));
        }

        if (_discFiles.Count > 0)
        {
            // The playlist name comes from the first disc after sorting, with its disc tag
            // removed.
            string first = Path.GetFileNameWithoutExtension(_discFiles[0]);
            string stripped = DiscTagRegex().Replace(first, string.Empty).Trim();
            // If removing the tag leaves nothing, e.g. a file named "Disc 1", the raw name is
            // kept, so the result is never just ".m3u".
            M3uFileName.Text = (stripped.Length > 0 ? stripped : first) + ".m3u";
            // The output folder is defaulted only while empty, so a folder the user chose is kept
            // when discs change.
            if (M3uOutput.Text.Length == 0)
            {
                M3uOutput.Text = Path.GetDirectoryName(_discFiles[0]) ?? string.Empty;
            }
        }

        M3uGenerate.IsEnabled = _discFiles.Count > 0;
        // Any change clears the previous success message, since it no longer matches the list.
        M3uSuccess.Text = string.Empty;
    }

    /// <summary>
    /// The picker is filtered here; dropped files are filtered by AddDiscs instead.
    /// </summary>
    private void OnM3uAddFiles(object sender, RoutedEventArgs e) => AddDiscs(Pick.Files(DiscExtensions));

    private void OnM3uDrop(object sender, DragEventArgs e) => AddDiscs(Pick.Dropped(e));

    private void OnM3uRemove(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is NumberedRow row)
        {
            // Removal is by path; RefreshDiscs then renumbers the remaining rows.
            _discFiles.Remove(row.Path);
            RefreshDiscs();
        }
    }

    private void OnM3uPickOutput(object sender, RoutedEventArgs e)
    {
        string? folder = Pick.Folder();
        if (folder != null)
        {
            M3uOutput.Text = folder;
        }
    }

    private async void OnM3uGenerate(object sender, RoutedEventArgs e)
    {
        if (_discFiles.Count == 0)
        {
            return;
        }

        M3uSuccess.Text = string.Empty;
        string filename = M3uFileName.Text.Trim();
        // Compared case-insensitively, so "games.M3U" is kept as is while "games" becomes
        // "games.m3u".
        if (!filename.EndsWith(".m3u", StringComparison.OrdinalIgnoreCase))
        {
            filename += ".m3u";
        }

        string outputPath = Path.Combine(M3uOutput.Text, filename);
        var discs = _discFiles.ToList(); // snapshot before leaving the UI thread

        await Guard(async () =>
        {
            // The success text is set after the await, back on the UI thread, and names the file
            // GenerateM3u returned.
            string result = await Task.Run(() => M3uGenerator.GenerateM3u(discs, outputPath, true));
            M3uSuccess.Text = Loc.Instance.Format(
                "m3uSuccess", ("filename", Path.GetFileName(result)));
        });
    }

    // ---------- CUE Generator ----------

    private void SelectBin(string path)
    {
        // Choosing a new BIN clears the previous success message and fills the output folder only
        // while it is empty.
        _binPath = path;
        CueGenBin.Text = path;
        CueGenSuccess.Text = string.Empty;
        if (CueGenOutput.Text.Length == 0)
        {
            CueGenOutput.Text = Path.GetDirectoryName(path) ?? string.Empty;
        }
        // Mode detection runs synchronously on the UI thread as soon as a file is chosen.
        CueGenMode.Text = Loc.Instance["cueGeneratorDetectedMode"] + ": "
            + CueGenerator.DetectBinMode(path);
        CueGenStart.IsEnabled = true;
    }

    private void OnCueGenPickBin(object sender, RoutedEventArgs e)
    {
        string? path = Pick.File("bin");
        if (path != null)
        {
            SelectBin(path);
        }
    }

    private void OnCueGenDrop(object sender, DragEventArgs e)
    {
        // Only the first dropped .bin is used; other dropped files are ignored.
        string? path = Pick.Dropped(e).FirstOrDefault(p => HasExtension(p, new[] { "bin" }));
        if (path != null)
        {
            SelectBin(path);
        }
    }

    private void OnCueGenPickOutput(object sender, RoutedEventArgs e)
    {
        string? folder = Pick.Folder();
        if (folder != null)
        {
            CueGenOutput.Text = folder;
        }
    }

    private async void OnCueGenStart(object sender, RoutedEventArgs e)
    {
        if (_binPath.Length == 0)
        {
            return;
        }
        CueGenSuccess.Text = string.Empty;

        // Values are copied to locals on the UI thread before the background call reads them.
        string bin = _binPath;
        string output = CueGenOutput.Text;
        await Guard(async () =>
        {
            // An empty output box is passed as null, so GenerateCue chooses where the file goes.
            string result = await Task.Run(() =>
                CueGenerator.GenerateCue(bin, output.Length > 0 ? output : null));
            CueGenSuccess.Text = Loc.Instance.Format(
                "cueGeneratorSuccess", ("filename", Path.GetFileName(result)));
        });
    }

    // ---------- BIN Merger ----------

    private void SelectMergeCue(string path)
    {
        _mergeCuePath = path;
        MergerCue.Text = path;
        MergerSuccess.Text = string.Empty;
        // Hides the progress bar left from a previous merge.
        MergerProgress.Visibility = Visibility.Collapsed;
        if (MergerOutput.Text.Length == 0)
        {
            MergerOutput.Text = Path.GetDirectoryName(path) ?? string.Empty;
        }

        List<string> bins;
        try
        {
            // Tracks are reduced to distinct file names; OfType drops tracks whose File is null,
            // and comparison is case-sensitive.
            bins = BinMerger.ParseCue(path).Select(t => t.File).Distinct().OfType<string>().ToList();
        }
        catch
        {
            // A CUE that cannot be parsed shows zero files, yet Start stays enabled; the merge
            // reports any error through Guard.
            bins = new List<string>();
        }

        MergerBins.ItemsSource = bins.Select(Path.GetFileName).ToList();
        MergerDetected.Text = Loc.Instance.Format(
            "binMergerDetected", ("count", bins.Count));
        MergerStart.IsEnabled = true;
    }

    private void OnMergerPickCue(object sender, RoutedEventArgs e)
    {
        string? path = Pick.File("cue");
        if (path != null)
        {
            SelectMergeCue(path);
        }
    }

    private void OnMergerDrop(object sender, DragEventArgs e)
    {
        string? path = Pick.Dropped(e).FirstOrDefault(p => HasExtension(p, new[] { "cue" }));
        if (path != null)
        {
            SelectMergeCue(path);
        }
    }

    private void OnMergerPickOutput(object sender, RoutedEventArgs e)
    {
        string? folder = Pick.Folder();
        if (folder != null)
        {
            MergerOutput.Text = folder;
        }
    }

    private async void OnMergerStart(object sender, RoutedEventArgs e)
    {
        if (_mergeCuePath.Length == 0)
        {
            return;
        }
        MergerSuccess.Text = string.Empty;
        MergerProgress.Value = 0;
        MergerProgress.Visibility = Visibility.Visible;
        // Start is disabled during the merge and enabled again at the end, whether it succeeded or
        // failed.
        MergerStart.IsEnabled = false;

        string cue = _mergeCuePath;
        string output = MergerOutput.Text;

        await Guard(async () =>
        {
            // Captured by the progress callback, which runs on the worker thread, so repeats can
            // be dropped before any posting.
            int lastShown = -1;
            BinMergeResult result = await Task.Run(() => BinMerger.MergeBins(cue,
                output.Length > 0 ? output : null,
                // Only marshal to the UI thread when the rounded percentage changes.
                onProgress: pct =>
                {
                    // Truncation groups values, e.g. 41.2 and 41.9 both give 41, so the second
                    // does not post an update.
                    int rounded = (int)pct;
                    if (rounded == lastShown)
                    {
                        return;
                    }
                    lastShown = rounded;
                    // The value posted is the unrounded percentage; rounding only decides whether
                    // to post.
                    Dispatcher.BeginInvoke(() => MergerProgress.Value = pct);
                }));
            // Names the merged file returned by MergeBins.
            MergerSuccess.Text = Loc.Instance.Format(
                "binMergerSuccess", ("filename", Path.GetFileName(result.MergedBinPath)));
        });

        MergerStart.IsEnabled = true;
    }

    // ---------- Header Remover ----------

    private void SelectRom(string path)
    {
        _romPath = path;
        HeaderRom.Text = path;
        HeaderSuccess.Text = string.Empty;

        // A detection failure leaves info null: the info card is hidden, the "no header" text is
        // shown and Start is disabled.
        HeaderInfo? info = null;
        try
        {
            info = HeaderRemover.DetectHeader(path);
        }
        catch
        {
            // leave info null; the card stays hidden
        }

        HeaderInfoCard.Visibility = info != null ? Visibility.Visible : Visibility.Collapsed;
        // HeaderNone is visible both when detection failed and when a file has no header.
        HeaderNone.Visibility = info != null && info.HasHeader ? Visibility.Collapsed : Visibility.Visible;
        HeaderStart.IsEnabled = info != null && info.HasHeader;

        if (info == null)
        {
            return;
        }

        HeaderSystem.Text = $"{Loc.Instance["headerRemoverSystem"]}: {info.System}";
        // The header size is shown only when one was found.
        HeaderFound.Text = info.HasHeader
            ? $"Header: ✅ {Loc.Instance["headerRemoverFound"]} ({info.HeaderSize} bytes)"
            : $"Header: ❌ {Loc.Instance["headerRemoverNotFound"]}";
        HeaderFound.Foreground = info.HasHeader ? Ui.Brush("Ok") : Ui.Brush("Text2");
        HeaderConfidence.Text = $"{Loc.Instance["headerRemoverConfidence"]}: {info.Confidence}";
    }

    private void OnHeaderPickRom(object sender, RoutedEventArgs e)
    {
        // The picker is filtered to the header-capable extensions.
        string? path = Pick.File(HeaderExtensions);
        if (path != null)
        {
            SelectRom(path);
        }
    }

    private void OnHeaderDrop(object sender, DragEventArgs e)
    {
        string? path = Pick.Dropped(e).FirstOrDefault(p => HasExtension(p, HeaderExtensions));
        if (path != null)
        {
            SelectRom(path);
        }
    }

    private async void OnHeaderStart(object sender, RoutedEventArgs e)
    {
        if (_romPath.Length == 0)
        {
            return;
        }
        HeaderSuccess.Text = string.Empty;

        string rom = _romPath;
        bool backup = HeaderBackup.IsChecked == true;

        // ok is true only when the removal finished without an exception.
        bool ok = await Guard(async () =>
        {
            // outputDir is null, and the backup checkbox value is passed on as read before the
            // run.
            string result = await Task.Run(() => HeaderRemover.RemoveHeader(rom, outputDir: null, backup));
            HeaderSuccess.Text = Loc.Instance.Format(
                "headerRemoverSuccess", ("filename", Path.GetFileName(result)));
        });

        // Only after a successful removal is the ROM detected again to show its state now.
        if (ok)
        {
            // SelectRom clears the success text, so it is saved here and restored after
            // re-detection.
            string keep = HeaderSuccess.Text;
            SelectRom(rom); // re-detect the header after removal
            HeaderSuccess.Text = keep;
        }
    }

    // ---------- Cue Editor ----------

    private void OpenCue(string path)
    {
        try
        {
            // Set before Text is assigned, because the assignment raises TextChanged at once,
            // which would otherwise enable Save.
            _loadingCue = true;
            CueEditText.Text = File.ReadAllText(path);
            // The path is recorded only after a successful read; on failure the previous file and
            // text stay in place.
            _editCuePath = path;
            CueEditPath.Text = path;
            // A freshly loaded file has no unsaved edits.
            CueEditSave.IsEnabled = false;
        }
        catch (Exception ex)
        {
            // Any read error is reported as file-not-found with the exception's message.
            AppDialog.ShowError(OpenRomError.FileNotFound, ex.Message);
        }
        finally
        {
            // Cleared even on failure, so later typing enables Save again.
            _loadingCue = false;
        }
    }

    private void OnCueEditOpen(object sender, RoutedEventArgs e)
    {
        string? path = Pick.File("cue");
        if (path != null)
        {
            OpenCue(path);
        }
    }

    private void OnCueEditDrop(object sender, DragEventArgs e)
    {
        string? path = Pick.Dropped(e).FirstOrDefault(p => HasExtension(p, new[] { "cue" }));
        if (path != null)
        {
            OpenCue(path);
        }
    }

    private void OnCueEditChanged(object sender, TextChangedEventArgs e)
    {
        // The placeholder shows only when the box is empty and no file is open; an opened empty
        // file hides it.
        CueEditPlaceholder.Visibility = CueEditText.Text.Length == 0 && _editCuePath == null
            ? Visibility.Visible : Visibility.Collapsed;
        // Save is enabled by user edits only, not by loading, and never before a file is open.
        if (!_loadingCue && _editCuePath != null)
        {
            CueEditSave.IsEnabled = true;
        }
    }

    private void OnCueEditSave(object sender, RoutedEventArgs e)
    {
        if (_editCuePath == null)
        {
            return;
        }
        try
        {
            // Replaces the whole file with the editor text.
            File.WriteAllText(_editCuePath, CueEditText.Text);
            CueEditSave.IsEnabled = false;
            MainWindow.ShowSnackbar("Saved " + Path.GetFileName(_editCuePath));
        }
        catch (Exception ex)
        {
            AppDialog.ShowError(OpenRomError.PermissionDenied, ex.Message);
        }
    }

    // ---------- Renamer ----------

    private void LoadDats()
    {
        // A failure listing DATs is treated as having none, which shows the empty hint and
        // disables scanning.
        try
        {
            _dats = RomRenamer.ListDats();
        }
        catch
        {
            _dats = new List<DatInfo>();
        }

        // Each row shows the DAT's source and game count, and keeps its stored path for removal.
        DatList.ItemsSource = _dats.Select(d => new DatRow(
            d.Name, $"{d.Source} · {d.GameCount} games", d.StoredPath)).ToList();
        DatEmpty.Visibility = _dats.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        RefreshRenamer();
    }

    private void RefreshRenamer()
    {
        // Acting needs no scan in progress, at least one DAT and a chosen folder.
        bool canAct = !_renamerBusy && _dats.Count > 0 && _renameFolder != null;
        RenamerScan.IsEnabled = canAct;
        // Rename also needs a result list from an earlier scan.
        RenamerRename.IsEnabled = canAct && RenamerResults.Items.Count > 0;
        RenamerRenameText.Text = RenamerDryRun.IsChecked == true ? "Preview Rename" : "Rename";
    }

    private void OnDatImport(object sender, RoutedEventArgs e)
    {
        // Accepts .dat or .xml files.
        string? path = Pick.File("dat", "xml");
        if (path == null)
        {
            return;
        }
        try
        {
            // The list is reloaded from storage, so the new DAT appears as stored.
            RomRenamer.ImportDat(path);
            LoadDats();
            RenamerStatus.Text = "DAT imported successfully";
        }
        catch (Exception ex)
        {
            RenamerStatus.Text = "Import failed: " + ex.Message;
        }
    }

    private void OnDatRemove(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is DatRow row)
        {
            // Removed by stored path, and the list is reloaded from storage afterwards.
            RomRenamer.RemoveDat(row.StoredPath);
            LoadDats();
        }
    }

    private void OnRenamerPickFolder(object sender, RoutedEventArgs e)
    {
        string? folder = Pick.Folder();
        if (folder == null)
        {
            return;
        }
        // Results from the previous folder are cleared so they are not taken for the new one.
        _renameFolder = folder;
        RenamerFolder.Text = folder;
        RenamerResults.ItemsSource = null;
        RenamerSummary.Visibility = Visibility.Collapsed;
        RefreshRenamer();
    }

    private void OnRenamerDryRunClick(object sender, RoutedEventArgs e) => RefreshRenamer();

    private async void OnRenamerScan(object sender, RoutedEventArgs e) => await ScanRomsAsync();

    /// <summary>
    /// Returns the scan results, or null when there is nothing to scan or the scan failed; callers
    /// use null to stop.
    /// </summary>
    private async Task<List<RomScanResult>?> ScanRomsAsync()
    {
        if (_renameFolder == null || _dats.Count == 0)
        {
            return null;
        }

        // Busy is set first so the buttons are disabled while the scan runs.
        _renamerBusy = true;
        RefreshRenamer();
        RenamerStatus.Text = "Scanning...";
        RenamerResults.ItemsSource = null;

        List<RomScanResult>? results = null;
        try
        {
            // Folder and DAT paths are copied on the UI thread before the background scan.
            string folder = _renameFolder;
            var datPaths = _dats.Select(d => d.StoredPath).ToList();
            results = await Task.Run(() => RomRenamer.ScanFolder(folder, datPaths));

            RenamerResults.ItemsSource = results.Select(r =>
            {
                // A detail arrow is shown only for matched files whose suggested name differs from
                // the current one.
                bool renamed = r.Matched && r.SuggestedFileName != r.FileName;
                return new ResultRow(
                    r.Matched ? "\uE930" : "\uE897",
                    r.Matched ? System.Windows.Media.Brushes.LimeGreen : System.Windows.Media.Brushes.Gray,
                    r.FileName,
                    renamed ? "→ " + r.SuggestedFileName : string.Empty,
                    FontWeights.Normal);
            }).ToList();

            // E.g. 10 results with 7 matched give "7 matched · 3 unmatched".
            int matched = results.Count(r => r.Matched);
            RenamerSummary.Text = $"Results: {matched} matched · {results.Count - matched} unmatched";
            RenamerSummary.Visibility = Visibility.Visible;
            RenamerStatus.Text = string.Empty;
        }
        catch (Exception ex)
        {
            RenamerStatus.Text = "Scan failed: " + ex.Message;
        }

        // Reached after success and after a caught failure, so the buttons are always re-enabled.
        _renamerBusy = false;
        RefreshRenamer();
        return results;
    }

    /// <summary>
    /// The folder is scanned again before renaming, so the rename works on the folder as it is now,
    /// not on older results.
    /// </summary>
    private async void OnRenamerRename(object sender, RoutedEventArgs e)
    {
        bool dryRun = RenamerDryRun.IsChecked == true;
        List<RomScanResult>? scan = await ScanRomsAsync();
        if (scan == null)
        {
            return;
        }

        RenamerStatus.Text = dryRun ? "Simulating..." : "Renaming...";
        try
        {
            // Success per file is counted from the returned results; every other entry counts as
            // failed.
            List<RenameResult> renames = await Task.Run(() => RomRenamer.RenameRoms(scan, dryRun));
            int renamed = renames.Count(r => r.Success);
            int failed = renames.Count - renamed;

            if (!dryRun)
            {
                // The rescan clears RenamerStatus, so the final status must be set after it.
                await ScanRomsAsync(); // refresh so the user sees the new names
            }

            // E.g. 5 results with 1 failure give "4 files renamed successfully · 1 failed".
            RenamerStatus.Text = dryRun
                ? $"{renamed} files would be renamed (dry run)"
                : $"{renamed} files renamed successfully" + (failed > 0 ? $" · {failed} failed" : string.Empty);
        }
        catch (Exception ex)
        {
            RenamerStatus.Text = "Rename failed: " + ex.Message;
        }
    }

    // ---------- Cleaner (1G1R) ----------

    private void RefreshRegions()
    {
        // Rows are numbered from 1; the first cannot move up and the last cannot move down.
        _regionRows.Clear();
        for (int i = 0; i < _regionPriority.Count; i++)
        {
            _regionRows.Add(new RegionRow(i + 1, _regionPriority[i],
                CanMoveUp: i > 0, CanMoveDown: i < _regionPriority.Count - 1));
        }
    }

    private void OnCleanerMoveRegion(object sender, RoutedEventArgs e)
    {
        var button = (Button)sender;
        if (button.DataContext is not RegionRow row)
        {
            return;
        }
        // The row's number gives its position in _regionPriority.
        int index = row.Number - 1;
        // The button Tag holds a signed offset as text; e.g. row 2 with Tag "-1" targets index 0,
        // swapping it with the first region.
        int target = index + int.Parse((string)button.Tag);
        // A move past either end is ignored.
        if (target < 0 || target >= _regionPriority.Count)
        {
            return;
        }
        (_regionPriority[index], _regionPriority[target]) = (_regionPriority[target], _regionPriority[index]);
        RefreshRegions();
    }

    private void OnCleanerPickFolder(object sender, RoutedEventArgs e)
    {
        string? folder = Pick.Folder();
        if (folder == null)
        {
            return;
        }
        // Picking a folder enables Start; it is never disabled again except during a run.
        _cleanFolder = folder;
        CleanerFolder.Text = folder;
        CleanerStart.IsEnabled = true;
    }

    private void OnCleanerDryRunClick(object sender, RoutedEventArgs e)
    {
        // Only relabels the button; the dry-run box is read again when Start is clicked.
        CleanerStartText.Text = CleanerDryRun.IsChecked == true
            ? "Preview Collection" : "Process Collection";
    }

    private async void OnCleanerStart(object sender, RoutedEventArgs e)
    {
        if (_cleanFolder == null)
        {
            return;
        }
        bool dryRun = CleanerDryRun.IsChecked == true;
        // Only a real run asks for confirmation, naming the _duplicates folder inside the chosen
        // folder.
        if (!dryRun)
        {
            var choice = AppDialog.Show(
                "1G1R Collection Cleaner",
                $"Duplicates will be moved to:\n{Path.Combine(_cleanFolder, "_duplicates")}",
                iconGlyph: "\uEA99",
                buttons: new[]
                {
                    new DialogButton("cancel", "Cancel"),
                    new DialogButton("go", "Process Collection", Primary: true),
                });
            // Any result other than "go" cancels the run.
            if (choice != "go")
            {
                return;
            }
        }

        // Start is disabled and earlier stats and results are cleared before the run.
        CleanerStart.IsEnabled = false;
        CleanerStatus.Text = dryRun ? "Simulating 1G1R filter..." : "Cleaning duplicates...";
        CleanerStats.Visibility = Visibility.Collapsed;
        CleanerResults.ItemsSource = null;

        try
        {
            // Folder and region order are copied, so reordering regions during the run does not
            // change what Filter uses.
            string folder = _cleanFolder;
            var priority = _regionPriority.ToList();
            OneGOneRSummary summary = await Task.Run(() =>
                OneGOneR.Filter(folder, priority, dryRun, true));

            // The three counters come straight from the summary returned by Filter.
            CleanerTotal.Text = summary.TotalFiles.ToString();
            CleanerKept.Text = summary.KeptCount.ToString();
            CleanerMoved.Text = summary.MovedCount.ToString();
            CleanerStats.Visibility = Visibility.Visible;

            // Kept files are bold and show their clean title; the others are listed as moved
            // duplicates.
            CleanerResults.ItemsSource = summary.Results.Select(r => new ResultRow(
                r.IsWinner ? "\uE930" : "\uE8DE",
                r.IsWinner ? Ui.Brush("Ok") : System.Windows.Media.Brushes.Orange,
                r.FileName,
                r.IsWinner ? $"Kept ({r.CleanTitle})" : "Duplicate -> _duplicates/",
                r.IsWinner ? FontWeights.Bold : FontWeights.Normal)).ToList();

            // The wording differs between a dry run and a real run, but both report MovedCount.
            CleanerStatus.Text = dryRun
                ? $"{summary.MovedCount} duplicates would be moved to _duplicates/"
                : $"{summary.MovedCount} duplicates moved to _duplicates/";
        }
        catch (Exception ex)
        {
            // Any failure is shown in the status line instead of a dialog.
            CleanerStatus.Text = "Error: " + ex.Message;
        }

        // Re-enabled after success or error.
        CleanerStart.IsEnabled = true;
    }
}
