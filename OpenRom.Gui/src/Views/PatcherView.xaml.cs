/*
 * Drives a two-panel patching screen: the apply panel patches a ROM with a chosen patch file, and
 * the build panel diffs an original and a modified input into a new patch in the selected format.
 * Each panel keeps its chosen paths in fields, and every handler that changes them ends by calling
 * RefreshApply or RefreshBuild, which derive default output paths, labels and button state from
 * those fields. Apply and build work runs on a background task while a busy flag keeps the button
 * disabled; results or errors are shown once the task completes.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using OpenRom.Core.Patching;
using OpenRom.Gui.Dialogs;
using OpenRom.Gui.Models;
using OpenRom.Gui.Services;

namespace OpenRom.Gui.Views;

/// <summary>
/// Patcher tab. Apply: ROM + patch + optional output, plus drag and drop.
/// Build: original + modified ROM (or two extracted disc folders for DCP),
/// then pick the format.
/// </summary>
public partial class PatcherView : UserControl
{
    /// <summary>
    /// Empty string means "not chosen yet" throughout, and Shown displays it as an ellipsis.
    /// </summary>
    private string _romPath = string.Empty;
    private string _patchPath = string.Empty;
    private string _outputPath = string.Empty;
    /// <summary>
    /// True while an apply task runs, and RefreshApply disables the apply button then.
    /// </summary>
    private bool _patching;

    public PatcherView()
    {
        InitializeComponent();
        // Formats are listed in PatchBuilder order, and index 0 is selected so SelectedFormat has
        // a value from the start.
        BuildFormat.ItemsSource = PatchBuilder.Formats;
        BuildFormat.SelectedIndex = 0;
        RefreshApply();
        RefreshBuild();
    }

    private void OnTabChecked(object sender, RoutedEventArgs e)
    {
        // Checked events can fire during InitializeComponent before Panels exists, so the handler
        // returns early then.
        if (Panels == null) return;
        // Each tab radio button's Tag holds the index of the panel child it shows, and every other
        // child is collapsed.
        var index = int.Parse((string)((RadioButton)sender).Tag);
        for (var i = 0; i < Panels.Children.Count; i++) Panels.Children[i].Visibility = i == index ? Visibility.Visible : Visibility.Collapsed;
    }

    private static string Shown(string path) => path.Length == 0 ? "..." : path;

    /// <summary>
    /// The non-empty check stops RomPatcher from being asked about an empty path.
    /// </summary>
    private bool IsSsp => _patchPath.Length > 0 && RomPatcher.IsSspPatch(_patchPath);

    /// <summary>
    /// DCP is recognised from the extension alone, so the file's contents are never read here.
    /// </summary>
    private bool IsDcp => _patchPath.EndsWith(".dcp", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// For example, "D:\roms\game.sfc" becomes "D:\roms\game_patched.sfc" beside the source ROM.
    /// </summary>
    private string DefaultOutput =>
        Path.Combine(Path.GetDirectoryName(_romPath) ?? string.Empty, Path.GetFileNameWithoutExtension(_romPath) + "_patched" + Path.GetExtension(_romPath));

    private void RefreshApply()
    {
        // SSP patches write into the ROM itself, so no output path is derived for them. Otherwise,
        // "same folder" overwrites any output path with the default each time this runs.
        if (!IsSsp && ApplySameFolder.IsChecked == true && _romPath.Length > 0) _outputPath = DefaultOutput;

        ApplyRom.Text = Shown(_romPath);
        ApplyPatch.Text = Shown(_patchPath);
        ApplyOutput.Text = Shown(_outputPath);

        // FormatName may return null, in which case the format row is hidden.
        var format = _patchPath.Length > 0 ? RomPatcher.FormatName(_patchPath) : null;
        ApplyFormat.Text = format ?? string.Empty;
        ApplyFormatRow.Visibility = format != null ? Visibility.Visible : Visibility.Collapsed;
        ApplyOutputPanel.Visibility = IsSsp ? Visibility.Collapsed : Visibility.Visible;
        // The DCP text is only seen when IsDcp is true, because the warning is hidden for all
        // other non-SSP patches.
        ApplyWarningText.Text = IsSsp ? "SSP patches modify the BIN file directly. Make a backup copy before patching!" : "DCP patches work on an extracted disc folder: apply them from the Dreamcast screen.";
        ApplyWarning.Visibility = IsSsp || IsDcp ? Visibility.Visible : Visibility.Collapsed;
        // DCP patches cannot be applied here, and SSP needs no output path, so only non-SSP
        // patches require one.
        ApplyButton.IsEnabled = !_patching && !IsDcp && _romPath.Length > 0 && _patchPath.Length > 0 && (IsSsp || _outputPath.Length > 0);
    }

    private void SetApplyInputs(string? rom = null, string? patch = null)
    {
        // A null argument keeps the current value, so a caller can update only the ROM or only the
        // patch.
        _romPath = rom ?? _romPath;
        _patchPath = patch ?? _patchPath;
        ApplyResult.Visibility = Visibility.Collapsed;
        RefreshApply();
    }

    private void OnApplyPickRom(object sender, RoutedEventArgs e) =>
        SetApplyInputs(IsSsp ? Pick.File("bin") : Pick.File());

    private void OnApplyPickPatch(object sender, RoutedEventArgs e) =>
        SetApplyInputs(patch: Pick.File(RomPatcher.SupportedExtensions.Order().ToArray()));

    private void OnApplyPickOutput(object sender, RoutedEventArgs e)
    {
        // Suggests the default "_patched" file name when a ROM is known, otherwise a generic name.
        var chosen = Pick.Save(_romPath.Length > 0 ? Path.GetFileName(DefaultOutput) : "patched_game");
        if (chosen == null) return;
        _outputPath = chosen;
        // Unchecking "same folder" stops RefreshApply from replacing the path the user just chose.
        ApplySameFolder.IsChecked = false;
        ApplyResult.Visibility = Visibility.Collapsed;
        RefreshApply();
    }

    private void OnApplySameFolderClick(object sender, RoutedEventArgs e) => RefreshApply();

    private void OnApplyDragEnter(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(DataFormats.FileDrop)) ApplyDropOverlay.Visibility = Visibility.Visible;
    }

    private void OnApplyDragLeave(object sender, DragEventArgs e) => ApplyDropOverlay.Visibility = Visibility.Collapsed;

    private void OnApplyDrop(object sender, DragEventArgs e)
    {
        ApplyDropOverlay.Visibility = Visibility.Collapsed;
        var files = Pick.Dropped(e).Where(File.Exists).ToList();
        if (files.Count == 0) return;
        // The first dropped file that is not a recognised patch becomes the ROM and the first
        // recognised one becomes the patch. A role with no match stays null and keeps its previous
        // value.
        SetApplyInputs(rom: files.FirstOrDefault(p => !RomPatcher.IsSupportedPatch(p)),
                       patch: files.FirstOrDefault(RomPatcher.IsSupportedPatch));
    }

    private async void OnApplyClick(object sender, RoutedEventArgs e)
    {
        // Inputs are copied on the UI thread before the background task starts, since WPF controls
        // cannot be read from the worker thread and later edits must not change the running job.
        var output = _outputPath;
        var patch = _patchPath;
        var rom = _romPath;
        var ssp = IsSsp;
        var ignoreChecksum = ApplyIgnoreChecksum.IsChecked == true;

        // Setting the flag before RefreshApply disables the button so a second click cannot start
        // another run.
        _patching = true;
        ApplyResult.Visibility = Visibility.Collapsed;
        RefreshApply();
        try
        {
            PatchReport report;
            if (ssp)
            {
                // SSP patches the ROM file in place and returns no report, so a report naming only
                // the format is built here.
                await Task.Run(() => RomPatcher.ApplySsp(patch, rom));
                report = new PatchReport("SSP");
            }
            else
            {
                report = await Task.Run(() => RomPatcher.Apply(patch, rom, output, ignoreChecksum));
            }

            ApplyResultFormat.Text = Loc.Instance["patcherFormat"] + ": " + report.Format.ToUpperInvariant();
            // SSP results live in the ROM itself, so its path is shown instead of an output path.
            ApplyResultPath.Text = ssp ? rom : output;
            ApplyChecks.ItemsSource = report.Checks.Select(c =>
            {
                var ok = c.Outcome == CheckOutcome.Passed;
                // Only a Passed outcome gets the success glyph, the Ok brush and the "passed"
                // text. Every other outcome is shown as skipped.
                return new CheckRow(ok ? "\uE73E" : "\uE738", ok ? Ui.Brush("Ok") : Ui.Brush("Text2"), c.Label + " " + Loc.Instance[ok ? "patcherChecksumPassed" : "patcherChecksumSkipped"]);
            }).ToList();
            ApplyResult.Visibility = Visibility.Visible;
        }
        catch (PatchException ex)
        {
            // PatchException messages are shown as they are, while other exceptions show their
            // full ToString text.
            AppDialog.ShowError(OpenRomError.ConversionFailed, ex.Message);
        }
        catch (System.Exception ex)
        {
            AppDialog.ShowError(OpenRomError.ConversionFailed, ex.ToString());
        }
        // Both catch blocks handle every exception, so this reset always runs and the button is
        // re-enabled.
        _patching = false;
        RefreshApply();
    }

    /// <summary>
    /// Falls back to "xdelta" when the combo box has no selected string.
    /// </summary>
    private string SelectedFormat => BuildFormat.SelectedItem as string ?? "xdelta";

    /// <summary>True for the Dreamcast DCP builder, which diffs two disc folders
    /// rather than two ROM files. Mirrors PatchBuilder.ComparesFolders.</summary>
    private bool BuildsFromFolders => PatchBuilder.ComparesFolders(SelectedFormat);

    private string _buildOutput = string.Empty;
    private string _originalPath = string.Empty;
    private string _modifiedPath = string.Empty;
    /// <summary>
    /// Once the user picks an output file, RefreshBuild stops regenerating the default path.
    /// </summary>
    private bool _buildOutputChosen;
    private bool _building;

    private void RefreshBuild()
    {
        // the output extension follows the chosen format until the user picks one.
        if (!_buildOutputChosen && _originalPath.Length > 0)
        {
            // Trailing separators are trimmed so a folder input names the patch after the folder.
            // For example, "C:\disc\" gives base "disc" in "C:\", producing "C:\disc_patch" plus
            // the format's extension.
            var baseName = Path.GetFileNameWithoutExtension(_originalPath.TrimEnd('\\', '/'));
            _buildOutput = Path.Combine(Path.GetDirectoryName(_originalPath.TrimEnd('\\', '/')) ?? string.Empty,
                                        baseName + "_patch" + PatchBuilder.ExtensionFor(SelectedFormat));
        }

        BuildOriginalLabel.Text = BuildsFromFolders ? "Original Disc Folder (Source)" : "Original ROM (Source)";
        BuildModifiedLabel.Text = BuildsFromFolders ? "Modified Disc Folder (Target)" : "Modified ROM (Target)";
        BuildFormatHint.Text = SelectedFormat switch
        {
            "xdelta" => "Any size, smallest patches. Needs the xdelta3 tool.",
            "IPS" or "EBP" => "Classic format, files up to 16 MB, no checksum.",
            "IPS32" => "IPS with 32-bit offsets, files up to 4 GB, no checksum.",
            "BPS" or "UPS" => "Checksummed: refuses to patch the wrong ROM.",
            "PPF3" => "PlayStation disc images.",
            "APS (GBA)" => "Game Boy Advance, reversible.",
            "APS (N64)" => "Nintendo 64, checks the cartridge header.",
            "DCP" => "Dreamcast: compares two extracted disc folders.",
            _ => string.Empty,
        };
        BuildOriginal.Text = Shown(_originalPath);
        BuildModified.Text = Shown(_modifiedPath);
        BuildOutput.Text = Shown(_buildOutput);
        BuildButtonText.Text = _building ? "Creating..." : "Create Patch";
        // All three paths must be set and no build may be running.
        BuildButton.IsEnabled = !_building && _originalPath.Length > 0 && _modifiedPath.Length > 0 && _buildOutput.Length > 0;
    }

    /// <summary>One disc image for file-diff formats, one disc folder for DCP.</summary>
    private string? PickBuildInput() => BuildsFromFolders ? Pick.Folder() : Pick.File();

    private void OnBuildPickOriginal(object sender, RoutedEventArgs e)
    {
        var picked = PickBuildInput();
        // Cancelling the picker keeps the previous selection.
        if (picked != null) _originalPath = picked;
        BuildResult.Visibility = Visibility.Collapsed;
        RefreshBuild();
    }

    private void OnBuildPickModified(object sender, RoutedEventArgs e)
    {
        var picked = PickBuildInput();
        if (picked != null) _modifiedPath = picked;
        BuildResult.Visibility = Visibility.Collapsed;
        RefreshBuild();
    }

    private void OnBuildFormatChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged fires while the XAML is loading, before the named controls are
        // assigned.
        if (BuildButton == null) return; // XAML still initialising
        BuildResult.Visibility = Visibility.Collapsed;
        RefreshBuild();
    }

    private void OnBuildPickOutput(object sender, RoutedEventArgs e)
    {
        var ext = PatchBuilder.ExtensionFor(SelectedFormat);
        // The save dialog filter uses the format's extension without its leading dot.
        var chosen = Pick.Save(_buildOutput.Length > 0 ? Path.GetFileName(_buildOutput) : "patch" + ext, new[] { ext.TrimStart('.') });
        if (chosen == null) return;
        _buildOutput = chosen;
        _buildOutputChosen = true;
        BuildResult.Visibility = Visibility.Collapsed;
        RefreshBuild();
    }

    private async void OnBuildClick(object sender, RoutedEventArgs e)
    {
        // Values are captured before the task for the same reasons as in OnApplyClick.
        var format = SelectedFormat;
        var output = _buildOutput;
        var modified = _modifiedPath;
        var original = _originalPath;

        _building = true;
        BuildResult.Visibility = Visibility.Collapsed;
        RefreshBuild();
        try
        {
            var report = await Task.Run(() => PatchBuilder.Build(original, modified, output, format));
            // The manifest line is added only when the builder reports a manifest path.
            BuildResultText.Text = "Format: " + report.Format + "\n" +
            "Output Path: " + report.OutputPath + "\n" +
            "Size: " + report.OutputSizeBytes + " bytes" +
            (report.ManifestPath != null ? "\nBase ROM manifest: " + report.ManifestPath : string.Empty);
            BuildResult.Visibility = Visibility.Visible;
        }
        catch (PatchException ex)
        {
            AppDialog.ShowError(OpenRomError.ConversionFailed, ex.Message);
        }
        catch (System.Exception ex)
        {
            AppDialog.ShowError(OpenRomError.ConversionFailed, ex.ToString());
        }
        _building = false;
        RefreshBuild();
    }

    /// <summary>
    /// Row model for the ApplyChecks list: an icon glyph, its colour brush, and the check label
    /// with its localised outcome.
    /// </summary>
    private sealed record CheckRow(string Glyph, Brush Brush, string Text);
}
