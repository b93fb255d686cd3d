/*
 * Binds the settings page controls to stored preferences. The constructor copies each stored key
 * into its chip group, switch or text box while the loading flag is set. It then clears the flag
 * so that later click and change handlers write every control back through Save, which also
 * refreshes which rows are shown. A grid of theme cards is built from the theme service and
 * rebuilt whenever that service raises Changed, and clicking a card selects that theme. An update
 * check runs on demand, or silently once the view loads if auto-update was stored as on.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using OpenRom.Core;
using OpenRom.Gui.Services;

namespace OpenRom.Gui.Views;

public partial class SettingsView : UserControl
{
    private readonly string _currentVersion = VersionReader.ReadAppVersion();
    private string _releaseUrl = string.Empty;
    /// <summary>
    /// Stays true while the constructor fills controls, so change events raised by that setup reach
    /// neither Save nor the language setter and cannot overwrite preferences with half-loaded
    /// values.
    /// </summary>
    private bool _loading = true;

    public SettingsView()
    {
        InitializeComponent();

        LanguageBox.ItemsSource = Loc.SupportedLanguages;
        LanguageBox.SelectedValue = Loc.Instance.Language;

        SelectChip(FormatChips, Prefs.GetString("default_format") ?? "CHD");
        SelectChip(CompressionChips, Prefs.GetString("default_compression") ?? "Normal");
        // Stored "compat" and "vorbis" both select the "compat" chip and "lossy" stays "lossy".
        // Any other value, including a missing key, selects "flac".
        SelectChip(
            CodecChips,
            Prefs.GetString("cd_audio_codec") switch
            {
                "compat" or "vorbis" => "compat",
                "lossy" => "lossy",
                _ => "flac"
            });
        VerifySwitch.IsChecked = Prefs.GetBool("verify_conversion", false);
        SameFolderCheck.IsChecked = Prefs.GetBool("same_folder", true);
        OutputBox.Text = Prefs.GetString("output_dir") ?? string.Empty;
        AutoUpdateSwitch.IsChecked = Prefs.GetBool("online_auto_update_enabled", false);
        RaSwitch.IsChecked = Prefs.GetBool("online_ra_enabled", false);
        RaUsernameBox.Text = Prefs.GetString("online_ra_username") ?? string.Empty;
        RaApiKeyBox.Password = Prefs.GetString("online_ra_api_key") ?? string.Empty;

        // The flag is cleared only after every control holds its stored value, so the first Save
        // can only come from a user action.
        _loading = false;
        UpdateVisibility();
        BuildThemeGrid();
        // Rebuilding on Changed keeps the active-card highlight right when a theme is picked here
        // or anywhere else.
        ThemeService.Instance.Changed += BuildThemeGrid;

        if (AutoUpdateSwitch.IsChecked == true)
        {
            // The silent check waits for Loaded so it runs once the view is shown. An error or an
            // up-to-date result leaves the status text empty.
            Loaded += async (_, _) => await CheckForUpdateAsync(silent: true);
        }
    }

    /// <summary>
    /// Checks the radio whose Tag equals value and unchecks the rest. If no Tag matches, all end
    /// unchecked and SelectedChip later returns its fallback.
    /// </summary>
    private static void SelectChip(Panel chips, string value)
    {
        foreach (var radio in chips.Children.OfType<RadioButton>())
        {
            radio.IsChecked = (string?)radio.Tag == value;
        }
    }

    /// <summary>
    /// Returns the Tag of the first checked radio, or fallback when none is checked or its Tag is
    /// not a string.
    /// </summary>
    private static string SelectedChip(Panel chips, string fallback)
    {
        var selected = chips.Children.OfType<RadioButton>().FirstOrDefault(c => c.IsChecked == true);
        return selected?.Tag as string ?? fallback;
    }

    private void UpdateVisibility()
    {
        OutputRow.Visibility = SameFolderCheck.IsChecked == true ? Visibility.Collapsed : Visibility.Visible;
        RaPanel.Visibility = RaSwitch.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        // The placeholder is never persisted, because output_dir is written only by the folder
        // picker and Save does not read OutputBox.
        if (OutputBox.Text.Length == 0)
        {
            OutputBox.Text = "Select directory...";
        }
    }

    private void Save()
    {
        if (_loading)
        {
            return;
        }
        // The fallbacks match the constructor defaults, so saving with no chip checked stores the
        // same values a fresh install would show.
        Prefs.Set("default_format", SelectedChip(FormatChips, "CHD"));
        Prefs.Set("default_compression", SelectedChip(CompressionChips, "Normal"));
        Prefs.Set("cd_audio_codec", SelectedChip(CodecChips, "flac"));
        Prefs.Set("verify_conversion", VerifySwitch.IsChecked == true);
        Prefs.Set("same_folder", SameFolderCheck.IsChecked == true);
        Prefs.Set("online_auto_update_enabled", AutoUpdateSwitch.IsChecked == true);
        Prefs.Set("online_ra_enabled", RaSwitch.IsChecked == true);
        // Username and key are trimmed, so stray spaces from pasting are not stored.
        Prefs.Set("online_ra_username", RaUsernameBox.Text.Trim());
        Prefs.Set("online_ra_api_key", RaApiKeyBox.Password.Trim());
        // Refreshed after every save so that toggling same-folder or the RetroAchievements switch
        // shows or hides its row at once.
        UpdateVisibility();
    }

    private void OnChipClick(object sender, RoutedEventArgs e) => Save();
    private void OnSettingChanged(object sender, RoutedEventArgs e) => Save();

    private void OnLanguageChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading)
        {
            return;
        }
        // A selection without a string value, such as a cleared box, leaves the language
        // unchanged.
        if (LanguageBox.SelectedValue is string code)
        {
            Loc.Instance.Language = code;
        }
    }

    private void OnPickOutputClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog();
        if (dialog.ShowDialog(Window.GetWindow(this)) != true)
        {
            return;
        }
        OutputBox.Text = dialog.FolderName;
        // Picking a folder means a custom output location, so same-folder is unchecked before Save
        // stores it and the output row becomes visible.
        SameFolderCheck.IsChecked = false;
        Prefs.Set("output_dir", dialog.FolderName);
        Save();
    }

    private void OnSaveRaClick(object sender, RoutedEventArgs e)
    {
        Save();
        MainWindow.ShowSnackbar("RetroAchievements credentials saved");
    }

    private void BuildThemeGrid()
    {
        // Clearing first keeps repeated Changed events from stacking duplicate cards.
        ThemeGrid.Children.Clear();
        var active = ThemeService.Instance.Current;

        foreach (var theme in ThemeService.Instance.Available)
        {
            // The active theme is matched by Name, so two themes with the same name would both be
            // highlighted.
            var isActive = theme.Name == active.Name;

            var swatches = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            foreach (var color in new[] { theme.Accent, theme.Surface, theme.TerminalText })
            {
                swatches.Children.Add(new System.Windows.Shapes.Ellipse
                {
                    Width = 16,
                    Height = 16,
                    Fill = new System.Windows.Media.SolidColorBrush(color),
                    Margin = new Thickness(0, 0, 6, 0)
                });
            }

            // The active card gets a 2-pixel border in the active accent color. Others get a
            // 1-pixel white border at alpha 31, about 12% opacity.
            var card = new Border
            {
                Margin = new Thickness(8),
                Padding = new Thickness(14, 16, 14, 16),
                Background = new System.Windows.Media.SolidColorBrush(theme.Background),
                BorderBrush = isActive
                    ? new System.Windows.Media.SolidColorBrush(active.Accent)
                    : new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromArgb(31, 255, 255, 255)),
                BorderThickness = new Thickness(isActive ? 2 : 1),
                CornerRadius = new System.Windows.CornerRadius(theme.BorderRadius),
                Cursor = System.Windows.Input.Cursors.Hand,
                Child = new StackPanel()
                {
                    Children =
                    {
                        new TextBlock
                        {
                            Text = theme.Name,
                            Foreground = new System.Windows.Media.SolidColorBrush(theme.TextPrimary),
                            FontWeight = FontWeights.Bold,
                            FontSize = 14
                        },
                        swatches
                    }
                }
            };
            // Each handler captures its own loop theme, because a foreach variable is fresh per
            // iteration.
            card.MouseLeftButtonUp += (_, _) => ThemeService.Instance.SetTheme(theme);
            ThemeGrid.Children.Add(card);
        }
    }

    private async void OnCheckUpdateClick(object sender, RoutedEventArgs e)
    {
        await CheckForUpdateAsync(silent: false);
    }

    /// <summary>
    /// Hides the download button and resets the status before the request, so an earlier result
    /// does not linger. In silent mode only a found update is ever shown.
    /// </summary>
    private async Task CheckForUpdateAsync(bool silent)
    {
        DownloadButton.Visibility = Visibility.Collapsed;
        UpdateStatus.Foreground = Ui.Brush("Text2");
        UpdateStatus.Text = silent ? string.Empty : "…";

        var result = await OnlineServices.CheckForUpdateAsync(_currentVersion);
        // A non-empty Error marks a failed check. It ends here without touching _releaseUrl.
        if (result.Error.Length > 0)
        {
            if (!silent)
            {
                UpdateStatus.Foreground = Ui.Brush("Danger");
                UpdateStatus.Text = "Error checking for updates";
            }
            return;
        }

        if (result.HasUpdate)
        {
            _releaseUrl = result.ReleaseUrl ?? string.Empty;
            UpdateStatus.Foreground = Ui.Brush("Accent");
            UpdateStatus.Text = Loc.Instance.Format("autoUpdateAvailable", ("version", result.LatestVersion ?? string.Empty));
            // The button appears only with a non-empty release URL, so OnDownloadClick always has
            // the URL from the last found update.
            DownloadButton.Visibility = _releaseUrl.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        else if (!silent)
        {
            UpdateStatus.Foreground = Ui.Brush("Ok");
            UpdateStatus.Text = Loc.Instance.Format("autoUpdateUpToDate", ("version", _currentVersion));
        }
    }

    private void OnDownloadClick(object sender, RoutedEventArgs e)
    {
        Ui.OpenUrl(_releaseUrl);
    }
}
