/*
 * Hosts three Dreamcast panels, DCP patching, IP.BIN editing and GDI track listing, and switches
 * between them through radio-button tabs. Each panel keeps its own path fields, filled from file
 * pickers or drag-and-drop, and copies them into its controls. The DCP panel funnels every change
 * through RefreshDcp, which decides when Apply is enabled, and runs the patch on a worker thread
 * with progress sent back to the UI. The IP.BIN panel loads header fields into editable controls,
 * holds the parsed data in _ip between Load and Save, then writes the edited values back. Failures
 * in any panel are caught and shown in an error dialog rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using OpenRom.Core;
using OpenRom.Gui.Services;

namespace OpenRom.Gui.Views;

/// <summary>
/// Dreamcast tools: DCP Patcher, IP.BIN Editor and GDI info. Each panel runs
/// its own source/options/action flow.
/// </summary>
public partial class DreamcastView : UserControl
{
    // --- DCP Patcher ---
    private string _discDir = string.Empty;
    /// <summary>
    /// Set only through the output picker, and read only when the same-folder box is unchecked.
    /// </summary>
    private string _dcpPath = string.Empty;
    private string _dcpOutput = string.Empty;

    // --- IP.BIN Editor ---
    private string _ipPath = string.Empty;
    /// <summary>
    /// Bit in the hex "peripherals" field that the IpVga checkbox reads on load and sets or clears
    /// on save.
    /// </summary>
    private const int VgaFlag = 0x10;

    // --- GDI ---
    private string _gdiPath = string.Empty;

    public DreamcastView()
    {
        InitializeComponent();
        // Shows the "..." placeholders and leaves Apply disabled until a disc folder and a patch
        // are chosen.
        RefreshDcp();
    }

    // ---------------------------------------------------------------- tabs

    private void OnTabChecked(object sender, RoutedEventArgs e)
    {
        // Does nothing until the Panels container has been assigned.
        if (Panels == null) return;
        // The tab's Tag must hold an integer index into Panels.Children; Tag "1" shows the second
        // panel and collapses all the others.
        var index = int.Parse((string)((RadioButton)sender).Tag!);
        for (var i = 0; i < Panels.Children.Count; i++)
            Panels.Children[i].Visibility = i == index ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The extension keeps its leading dot and is lowercased, so the list must be lowercase with
    /// dots: "Game.GDI" matches ".gdi".
    /// </summary>
    private static bool HasExtension(string path, params string[] extensions)
        => extensions.Contains(Path.GetExtension(path).ToLowerInvariant());

    // --------------------------------------------------------- DCP Patcher

    private string DefaultDcpOutput => _discDir.Length > 0
        ? _discDir.TrimEnd('\\', '/') + "_patched"
        : string.Empty;

    /// <summary>
    /// Re-syncs the DCP controls with the fields after every pick, drop, checkbox click and apply.
    /// With same-folder checked, output is the disc folder minus any trailing slash plus
    /// "_patched", so "D:\Disc\" gives "D:\Disc_patched".
    /// </summary>
    private void RefreshDcp()
    {
        var sameFolder = DcpSameFolder.IsChecked == true;

        DcpDisc.Text = _discDir.Length > 0 ? _discDir : "...";
        DcpFile.Text = _dcpPath.Length > 0 ? _dcpPath : "...";
        DcpOutput.Text = _dcpOutput.Length > 0 ? _dcpOutput : "...";

        DcpOutputPanel.Visibility = sameFolder ? Visibility.Collapsed : Visibility.Visible;
        DcpSameFolderHint.Text = DefaultDcpOutput.Length > 0 ? "→ " + DefaultDcpOutput : string.Empty;
        DcpSameFolderHint.Visibility = sameFolder && DefaultDcpOutput.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Apply needs a patch, a disc folder, and either same-folder mode or an explicit output
        // folder.
        DcpApply.IsEnabled = _dcpPath.Length > 0 && _discDir.Length > 0 && (sameFolder || _dcpOutput.Length > 0);
    }

    private void OnDcpPickDisc(object sender, RoutedEventArgs e)
    {
        var folder = Pick.Folder();
        // A cancelled dialog returns null and keeps the previous choice.
        if (folder != null) _discDir = folder;
        RefreshDcp();
    }

    private void OnDcpPickFile(object sender, RoutedEventArgs e)
    {
        var file = Pick.File("dcp");
        if (file != null) _dcpPath = file;
        RefreshDcp();
    }

    private void OnDcpPickOutput(object sender, RoutedEventArgs e)
    {
        var folder = Pick.Folder();
        if (folder != null) _dcpOutput = folder;
        RefreshDcp();
    }

    private void OnDcpSameFolderClick(object sender, RoutedEventArgs e) => RefreshDcp();

    private void OnDcpDrop(object sender, DragEventArgs e)
    {
        // Folders become the disc and ".dcp" files the patch; other paths are ignored, and a later
        // path of the same kind replaces an earlier one.
        foreach (var path in Pick.Dropped(e))
        {
            if (Directory.Exists(path)) _discDir = path;
            else if (HasExtension(path, ".dcp")) _dcpPath = path;
        }
        RefreshDcp();
    }

    private async void OnDcpApply(object sender, RoutedEventArgs e)
    {
        // Values are captured on the UI thread because the worker thread below must not touch
        // controls.
        var output = DcpSameFolder.IsChecked == true ? DefaultDcpOutput : _dcpOutput;
        var dcp = _dcpPath;
        var disc = _discDir;
        var ignoreChecksum = DcpIgnoreChecksum.IsChecked == true;
        // Blocks repeat clicks while patching; the RefreshDcp call at the end enables Apply again.
        DcpApply.IsEnabled = false;
        DcpResult.Visibility = Visibility.Collapsed;
        DcpProgress.Value = 0;
        DcpProgress.Visibility = Visibility.Visible;
        try
        {
            // Progress is reported from the worker thread, so each update is posted to the
            // dispatcher.
            var patcher = new DcpPatcher(onProgress: pct => Dispatcher.BeginInvoke(() => DcpProgress.Value = pct));
            // After the await, execution is back on the UI thread, so the controls below can be
            // set directly.
            var result = await Task.Run(() => patcher.Apply(dcp, disc, output, ignoreChecksum));
            if (result.Success)
            {
                DcpResultText.Text = $"Files patched: {result.FilesPatched}  |  IP.BIN replaced: {(result.IpBinReplaced ? "Yes" : "No")}";
                DcpResult.Visibility = Visibility.Visible;
                MainWindow.ShowSnackbar(Loc.Instance["dreamcastApplySuccess"] + "  →  " + output);
            }
            else
            {
                // A reported failure and a thrown exception lead to the same error dialog.
                Dialogs.AppDialog.ShowError(Models.OpenRomError.ConversionFailed, result.Error);
            }
        }
        catch (Exception ex)
        {
            Dialogs.AppDialog.ShowError(Models.OpenRomError.ConversionFailed, ex.Message);
        }
        // Runs after success and after both failure paths, since exceptions are caught above.
        DcpProgress.Visibility = Visibility.Collapsed;
        RefreshDcp();
    }

    // ------------------------------------------------------- IP.BIN Editor

    private bool IpFromGdi => HasExtension(_ipPath, ".gdi");

    /// <summary>
    /// Clears _ip so Save does nothing until the new file has been loaded.
    /// </summary>
    private void SelectIp(string path)
    {
        _ipPath = path;
        _ip = null;
        IpPath.Text = path;
        IpLoad.IsEnabled = true;
        IpEditor.Visibility = Visibility.Collapsed;
    }

    private void OnIpPick(object sender, RoutedEventArgs e)
    {
        var file = Pick.File("bin", "gdi");
        if (file != null) SelectIp(file);
    }

    private void OnIpDrop(object sender, DragEventArgs e)
    {
        var file = Pick.Dropped(e).FirstOrDefault(p => HasExtension(p, ".bin", ".gdi"));
        if (file != null) SelectIp(file);
    }

    /// <summary>
    /// Parses the trimmed "peripherals" text as hex; text that does not parse counts as 0, so "
    /// 00000010" gives 16.
    /// </summary>
    private static int PeripheralFlags(IpBinData? ip)
        => int.TryParse(ip!["peripherals"].Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var flags)
            ? flags
            : 0;

    /// <summary>
    /// Null until a load succeeds; Save returns immediately while it is null.
    /// </summary>
    private IpBinData? _ip;

    private void OnIpLoad(object sender, RoutedEventArgs e)
    {
        if (_ipPath.Length == 0) return;
        try
        {
            // For a .gdi, the IP.BIN bytes are extracted from the disc image and then parsed;
            // otherwise the file itself is read.
            var ip = IpFromGdi ? IpBinEditor.Parse(GdiReader.ExtractIpBinFromGdi(_ipPath), _ipPath) : IpBinEditor.Read(_ipPath);
            IpTitle.Text = (ip["product_name"] + " " + ip["product_name_2"]).Trim();
            IpProductNumber.Text = ip["product_number"];
            IpVersion.Text = ip["product_version"];
            IpDate.Text = ip["release_date"];
            IpJapan.IsChecked = ip.Regions?.Contains("Japan") == true;
            IpUsa.IsChecked = ip.Regions?.Contains("USA") == true;
            IpEurope.IsChecked = ip.Regions?.Contains("Europe") == true;
            IpVga.IsChecked = (PeripheralFlags(ip) & VgaFlag) != 0;
            // Assigned only after every control is filled, so a failed parse does not replace it.
            _ip = ip;
            IpGdiHint.Visibility = IpFromGdi ? Visibility.Visible : Visibility.Collapsed;
            IpEditor.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            Dialogs.AppDialog.ShowError(Models.OpenRomError.ConversionFailed, ex.Message);
        }
    }

    /// <summary>
    /// Region-free means checking all three regions.
    /// </summary>
    private void OnIpRegionFree(object sender, RoutedEventArgs e) => IpJapan.IsChecked = IpUsa.IsChecked = IpEurope.IsChecked = true;

    private void OnIpSave(object sender, RoutedEventArgs e)
    {
        if (_ip == null) return;
        // An opened .gdi is read-only — the editor writes to a chosen .bin.
        var output = _ipPath;
        // For a .gdi source, the user picks a .bin to write; cancelling aborts the save.
        if (IpFromGdi)
        {
            var chosen = Pick.Save("IP.BIN", "bin");
            if (chosen == null) return;
            output = chosen;
        }
        try
        {
            // Title spans product_name (16) + product_name_2 (up to 16).
            var title = IpTitle.Text;
            // An empty title leaves both name fields unchanged.
            if (title.Length > 0)
            {
                _ip["product_name"] = title.Length > 16 ? title[..16] : title;
                // A 40-character title stores characters 0–15 and 16–31, and drops the rest; a
                // 20-character title puts characters 16–19 in product_name_2.
                _ip["product_name_2"] = title.Length > 16 ? title.Substring(16, Math.Min(title.Length, 32) - 16) : string.Empty;
            }
            _ip["product_number"] = IpProductNumber.Text;
            _ip["product_version"] = IpVersion.Text;
            _ip["release_date"] = IpDate.Text;

            var regions = new List<string>();
            if (IpJapan.IsChecked == true) regions.Add("Japan");
            if (IpUsa.IsChecked == true) regions.Add("USA");
            if (IpEurope.IsChecked == true) regions.Add("Europe");
            // With no region checked, Regions is set to null rather than to an empty list.
            _ip.Regions = regions.Count > 0 ? regions : null;

            var flags = PeripheralFlags(_ip);
            // Only the VGA bit changes: flags 0x00000F00 with VGA checked are written as
            // "00000F10".
            flags = IpVga.IsChecked == true ? flags | VgaFlag : flags & ~VgaFlag;
            _ip["peripherals"] = flags.ToString("X8", CultureInfo.InvariantCulture);

            IpBinEditor.Write(_ip, output);
            MainWindow.ShowSnackbar(Loc.Instance["dreamcastIpbinSaveSuccess"]);
        }
        catch (Exception ex)
        {
            Dialogs.AppDialog.ShowError(Models.OpenRomError.ConversionFailed, ex.Message);
        }
    }

    // ------------------------------------------------------------------ GDI

    private void SelectGdi(string path)
    {
        // Like SelectIp, choosing a file hides the old table until Load is pressed.
        _gdiPath = path;
        GdiPath.Text = path;
        GdiLoad.IsEnabled = true;
        GdiTable.Visibility = Visibility.Collapsed;
    }

    private void OnGdiPick(object sender, RoutedEventArgs e)
    {
        var file = Pick.File("gdi");
        if (file != null) SelectGdi(file);
    }

    private void OnGdiDrop(object sender, DragEventArgs e)
    {
        var file = Pick.Dropped(e).FirstOrDefault(p => HasExtension(p, ".gdi"));
        if (file != null) SelectGdi(file);
    }

    private void OnGdiLoad(object sender, RoutedEventArgs e)
    {
        if (_gdiPath.Length == 0) return;
        try
        {
            var tracks = GdiReader.ParseGdi(_gdiPath);
            // Each parsed track becomes a display row: data tracks use the Accent brush and audio
            // tracks indigo, and size is bytes divided by 1048576 to one decimal, so 1,258,291
            // bytes shows "1.2 MB" and zero shows a dash.
            GdiTracks.ItemsSource = tracks.Select(t => new TrackRow(
                t.Number,
                t.Lba,
                Loc.Instance[t.IsData ? "dreamcastGdiData" : "dreamcastGdiAudio"],
                t.IsData ? Ui.Brush("Accent") : new SolidColorBrush(Color.FromRgb(63, 81, 181)), // Indigo 500
                t.SectorSize,
                Path.GetFileName(t.FileName),
                t.FileSize > 0 ? (t.FileSize / 1048576d).ToString("F1") + " MB" : "—")).ToList();
            // An empty track list hides the table and shows a notice instead.
            GdiTable.Visibility = tracks.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            if (tracks.Count == 0)
                MainWindow.ShowSnackbar("No tracks found in this GDI.");
        }
        catch (Exception ex)
        {
            Dialogs.AppDialog.ShowError(Models.OpenRomError.ConversionFailed, ex.Message);
        }
    }

    /// <summary>
    /// Display-only row for the track table, built fresh on each load.
    /// </summary>
    private sealed record TrackRow(
        int Number, int Lba, string Type, Brush TypeBrush, int SectorSize, string File, string Size);
}
