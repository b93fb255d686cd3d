/*
 * Hosts the main window. It holds one HomeViewModel and supplies it with callbacks for the
 * media-type prompt and for mapping a dropped file to its disc sheet. It also handles page
 * navigation, a self-hiding snackbar, the title-bar theme and right-to-left layout. Browse,
 * Convert and the scripted AddAndConvertAsync all feed the same view-model calls,
 * AddFilesFromPaths and StartConversionAsync. LoadDemoContent fills the job list and log with
 * fixed sample entries for screenshots.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using OpenRom.Core;
using OpenRom.Gui.Dialogs;
using OpenRom.Gui.Models;
using OpenRom.Gui.Services;
using OpenRom.Gui.ViewModels;

namespace OpenRom.Gui;

public partial class MainWindow : Window
{
    /// <summary>
    /// The one view model is set as the DataContext of both the window and the Home view, so both
    /// bind to the same state.
    /// </summary>
    private readonly HomeViewModel _home = new();
    /// <summary>
    /// The snackbar hides itself 3.5 seconds after the most recent ShowSnackbar call.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _snackbarTimer =
        new() { Interval = TimeSpan.FromSeconds(3.5) };

    public MainWindow()
    {
        InitializeComponent();
        DataContext = _home;
        Home.DataContext = _home;

        // Called when a job's media type cannot be detected. It asks the user to choose CD or DVD
        // and returns whatever AppDialog.Show returns. Of the two buttons, only the DVD button has
        // the third argument set to true.
        _home.PromptMedia = job =>
        {
            var title = "Unrecognized Media Type";
            var msg = "Unrecognized Media Type: Is this game a CD or DVD?\n\nFile: " + job.FileName;
            IReadOnlyList<DialogButton> buttons =
            [
                new DialogButton("cd", "CD"),
                new DialogButton("dvd", "DVD", true),
            ];
            return AppDialog.Show(title, msg, iconGlyph: null, buttons: buttons);
        };

        // A dropped or browsed track stands for the disc set whose sheet names it: a BIN's cue or
        // toc, or any track's gdi.
        _home.ResolveInput = path => (Path.GetExtension(path).Equals(".bin", StringComparison.OrdinalIgnoreCase)
            ? Detector.FindCueFor(path) ?? TocSheet.FindFor(path)
            : null) ?? GdiReader.FindFor(path) ?? path;

        // Stopping the timer in Tick makes it fire once per show instead of repeating.
        _snackbarTimer.Tick += (_, _) =>
        {
            _snackbarTimer.Stop();
            Snackbar.Visibility = Visibility.Collapsed;
        };

        SourceInitialized += (_, _) => Ui.ApplyTitleBarTheme(this);
        ThemeService.Instance.Changed += () => Ui.ApplyTitleBarTheme(this);
        Loc.Instance.PropertyChanged += (_, _) => ApplyFlowDirection();
        // Runs once now so the current language's direction applies before any change event fires.
        ApplyFlowDirection();
    }

    private void ApplyFlowDirection()
    {
        FlowDirection = Loc.Instance.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
    }

    public static void ShowSnackbar(string message)
    {
        // Does nothing unless the application's main window is this window type.
        if (Application.Current.MainWindow is not MainWindow window) return;
        window.SnackbarText.Text = message;
        window.Snackbar.Visibility = Visibility.Visible;
        // Stop followed by Start restarts the countdown, so a new message always gets the full 3.5
        // seconds.
        window._snackbarTimer.Stop();
        window._snackbarTimer.Start();
    }

    public void Navigate(int index)
    {
        // Indices outside the nav button range are ignored. Checking the button selects it;
        // OnNavChecked does the actual page switch.
        if (index >= 0 && index < Nav.Children.Count)
        {
            ((RadioButton)Nav.Children[index]).IsChecked = true;
        }
    }

    private void OnNavChecked(object sender, RoutedEventArgs e)
    {
        // Checked can fire while InitializeComponent is still building the tree, before Pages is
        // assigned.
        if (Pages is null) return;
        // Each nav button's Tag must be a numeric string matching its page's position in Pages, or
        // int.Parse throws.
        var index = int.Parse((string)((RadioButton)sender).Tag);
        for (var i = 0; i < Pages.Children.Count; i++)
        {
            Pages.Children[i].Visibility = i == index ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private void OnBrowseClick(object sender, RoutedEventArgs e)
    {
        // Switches to the first page so the added files are visible.
        Navigate(0);
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Multiselect = true,
            CheckFileExists = true,
        };
        if (dialog.ShowDialog(this) == true)
        {
            _home.AddFilesFromPaths(dialog.FileNames);
        }
    }

    private async void OnConvertClick(object sender, RoutedEventArgs e)
    {
        Navigate(0);
        await _home.StartConversionAsync();
    }

    public async Task AddAndConvertAsync(IReadOnlyList<string> files, bool convert)
    {
        _home.AddFilesFromPaths(files);
        if (convert)
        {
            await _home.StartConversionAsync();
        }
    }

    public void LoadDemoContent()
    {
        var sample = new[]
        {
            ("Gran Turismo 4 (USA).iso", "ISO", "PS2", 4_390_000_000L, JobStatus.Done, 100.0),
            ("Crazy Taxi (USA).gdi", "GDI", "Dreamcast", 1_180_000_000L, JobStatus.Converting, 42.5),
            ("Metroid Prime (Europe).iso", "ISO", "GameCube", 1_459_978_240L, JobStatus.Queued, 0.0),
            ("Final Fantasy VII (Disc 1).bin", "BIN", "PS1", 747_435_024L, JobStatus.Failed, 0.0),
        };
        foreach (var (name, fmt, platform, size, status, progress) in sample)
        {
            var det = new DetectionResult
            {
                Format = fmt,
                Platform = platform,
                SizeBytes = size,
                SizeStr = $"{size / 1_073_741_824.0:F1} GB",
                ValidTargets = Detector.GetValidTargets(fmt),
                BadgeColor = Detector.GetBadgeColor(fmt),
                FileName = name,
            };
            var job = new JobItem(det) { Progress = progress, Status = status };
            // Only queued entries get an estimated output size, always computed for CHD at Normal
            // compression.
            if (status == JobStatus.Queued)
            {
                job.EstimatedOutputSize = JobItem.EstimateSize(size, "CHD", "Normal");
            }
            _home.Jobs.Add(job);
        }
        // Shows the terminal panel so the sample log lines below are visible.
        _home.ShowTerminal = true;
        Home.AppendLog("[START] Batch conversion started");
        Home.AppendLog("[CHD] Crazy Taxi (USA).gdi → Crazy Taxi (USA).chd");
        Home.AppendLog("  cmd: chdman.exe createcd -i Crazy Taxi (USA).gdi -o Crazy Taxi (USA).chd --compression cdlz,cdfl");
        Home.AppendLog("  Compressing, 42.5% complete... (ratio=61.2%)");
    }
}
