/*
 * Edits the current theme without changing it in place. Each color row shows a swatch and its hex
 * value, and clicking a swatch opens a color picker. The picked color replaces that one field in
 * _edited through a with-expression, after which Rebuild redraws every row and the live preview.
 * Save applies the name box, stores the result as a custom theme and makes it current.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using OpenRom.Gui.Dialogs;
using OpenRom.Gui.Services;

namespace OpenRom.Gui.Views;

public partial class ThemeEditorView : UserControl
{
    /// <summary>
    /// Starts from the theme active when the view is created. The name box is filled from it once,
    /// not on each rebuild.
    /// </summary>
    private ThemeConfig _edited = ThemeService.Instance.Current;

    public ThemeEditorView()
    {
        InitializeComponent();
        NameBox.Text = _edited.Name;
        Rebuild();
    }

    private static System.Windows.Media.SolidColorBrush SolidBrush(System.Windows.Media.Color color) => new(color);

    private void Rebuild()
    {
        // Rows are recreated on every rebuild so each swatch handler captures the color now in
        // effect.
        ColorRows.Children.Clear();
        // Each lambda reads _edited when it runs, so a new color is applied on top of all earlier
        // edits to other fields.
        AddRow("Background", _edited.Background, c => _edited with { Background = c });
        AddRow("Surface", _edited.Surface, c => _edited with { Surface = c });
        AddRow("Accent", _edited.Accent, c => _edited with { Accent = c });
        AddRow("Text Primary", _edited.TextPrimary, c => _edited with { TextPrimary = c });
        AddRow("Text Secondary", _edited.TextSecondary, c => _edited with { TextSecondary = c });
        AddRow("Sidebar Background", _edited.SidebarBg, c => _edited with { SidebarBg = c });
        AddRow("Card Background", _edited.CardBg, c => _edited with { CardBg = c });
        AddRow("Terminal Background", _edited.TerminalBg, c => _edited with { TerminalBg = c });
        AddRow("Terminal Text", _edited.TerminalText, c => _edited with { TerminalText = c });

        var theme = _edited;
        PreviewFrame.Background = SolidBrush(theme.Background);
        PreviewFrame.CornerRadius = new CornerRadius(theme.BorderRadius);
        // The frame border is the accent color at alpha 102, about 40% opacity.
        PreviewFrame.BorderBrush = SolidBrush(System.Windows.Media.Color.FromArgb(102, theme.Accent.R, theme.Accent.G, theme.Accent.B));
        PreviewSidebar.Background = SolidBrush(theme.SidebarBg);
        // Only the left corners are rounded, so the sidebar fits the frame's rounded left edge.
        PreviewSidebar.CornerRadius = new CornerRadius(theme.BorderRadius, 0, 0, theme.BorderRadius);
        PreviewLogo.Fill = PreviewNav1.Foreground = SolidBrush(theme.Accent);
        PreviewNav2.Foreground = PreviewNav3.Foreground = SolidBrush(theme.TextSecondary);
        PreviewCard.Background = SolidBrush(theme.CardBg);
        PreviewTitle.Foreground = SolidBrush(theme.TextPrimary);
        PreviewSub.Foreground = SolidBrush(theme.TextSecondary);
        PreviewTerminal.Background = SolidBrush(theme.TerminalBg);
        PreviewLog.Foreground = SolidBrush(theme.TerminalText);
        PreviewButton.Background = SolidBrush(theme.Accent);
        // The button uses half the theme radius, for example 12 gives 6.
        PreviewButton.CornerRadius = new CornerRadius(theme.BorderRadius / 2);
    }

    private void AddRow(string label, System.Windows.Media.Color current, Func<System.Windows.Media.Color, ThemeConfig> apply)
    {
        var swatch = new Border
        {
            Width = 36,
            Height = 36,
            CornerRadius = new CornerRadius(8),
            Background = SolidBrush(current),
            BorderBrush = SolidBrush(System.Windows.Media.Color.FromArgb(61, 255, 255, 255)),
            BorderThickness = new Thickness(1),
            Cursor = Cursors.Hand
        };
        swatch.MouseLeftButtonUp += (_, _) =>
        {
            // A null result leaves the theme and the rows untouched.
            var picked = ColorPickerDialog.Pick(current);
            if (picked is not null)
            {
                _edited = apply(picked.Value);
                Rebuild();
            }
        };

        var line = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 6) };
        // The fixed 160 width lines up the swatches of all rows.
        line.Children.Add(new TextBlock { Text = label, Width = 160, FontSize = 14, VerticalAlignment = VerticalAlignment.Center });
        line.Children.Add(swatch);
        line.Children.Add(new TextBlock
        {
            Text = ThemeConfig.ToHex(current).ToUpperInvariant(),
            Margin = new Thickness(12, 0, 0, 0),
            FontFamily = (System.Windows.Media.FontFamily)FindResource("MonoFont"),
            FontSize = 12,
            Foreground = Ui.Brush("Text2"),
            VerticalAlignment = VerticalAlignment.Center
        });
        ColorRows.Children.Add(line);
    }

    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        var name = NameBox.Text.Trim();
        // An empty or all-space name falls back to "Custom Theme".
        var theme = _edited with { Name = name.Length == 0 ? "Custom Theme" : name };
        try
        {
            // Saving comes before SetTheme. If it throws, the theme is neither applied nor renamed
            // in _edited, and only the error message is shown.
            ThemeService.Instance.SaveCustomTheme(theme);
            ThemeService.Instance.SetTheme(theme);
            // _edited keeps the saved name, so later edits and saves start from it.
            _edited = theme;
            MainWindow.ShowSnackbar("Theme \"" + theme.Name + "\" saved!");
        }
        catch (Exception ex)
        {
            MainWindow.ShowSnackbar("Failed to save custom theme: " + ex.Message);
        }
    }
}
