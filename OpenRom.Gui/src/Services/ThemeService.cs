/*
 * Keeps the list of available themes and the active one, and writes the active theme into
 * application-wide resources as frozen brushes and values that XAML looks up by key. Init needs a
 * running WPF application: it loads the bundled themes from embedded resources plus custom_*.json
 * files from the config directory, then reapplies the name saved in Prefs. SetTheme applies and
 * saves a choice, SaveCustomTheme writes a file and reloads, and each load or apply raises
 * Changed.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using OpenRom.Core;

namespace OpenRom.Gui.Services;

public sealed partial class ThemeService
{
    /// Every theme bundled as a resource: default, cyberpunk, terminal, minimal.
    private static readonly string[] BundledThemes = ["default", "cyberpunk", "terminal", "minimal"];

    public static ThemeService Instance { get; } = new();

    public ThemeConfig Current { get; private set; } = new();
    public List<ThemeConfig> Available { get; private set; } = [];
    public event Action? Changed;

    /// Load themes and reapply the saved selection (defaults to the first one).
    public void Init()
    {
        LoadThemes();
        var saved = Prefs.GetString("selected_theme");
        // The saved name is matched ignoring case; a missing or unknown name falls back to the
        // first theme, and LoadThemes guarantees that one exists.
        var theme = Available.FirstOrDefault(t =>
                        string.Equals(t.Name, saved, StringComparison.OrdinalIgnoreCase))
                    ?? Available[0];
        Apply(theme);
    }

    public void LoadThemes()
    {
        var themes = new List<ThemeConfig>();
        var assembly = typeof(ThemeService).Assembly;

        foreach (var fileName in BundledThemes)
        {
            try
            {
                // A missing resource gives a null stream, Parse then throws, and that theme is
                // skipped.
                using var stream = assembly.GetManifestResourceStream($"OpenRom.Gui.Assets.themes.{fileName}.json");
                using var doc = JsonDocument.Parse(stream!);
                themes.Add(ThemeConfig.FromJson(doc.RootElement));
            }
            catch
            {
                // skip unreadable themes
            }
        }

        if (themes.Count == 0)
            themes.Add(new ThemeConfig());

        // Custom themes saved in the config directory.
        try
        {
            foreach (var path in Directory.EnumerateFiles(AppConfig.GetConfigDirectory(), "custom_*.json"))
            {
                try
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(path));
                    var custom = ThemeConfig.FromJson(doc.RootElement);
                    // A custom theme whose exact name is already loaded is dropped, so it cannot
                    // replace a bundled theme.
                    if (themes.All(t => t.Name != custom.Name))
                        themes.Add(custom);
                }
                catch
                {
                    // skip unreadable custom themes
                }
            }
        }
        catch
        {
            // missing directory is fine
        }

        // Current is not touched here, so it keeps the last applied record even if that record is
        // no longer listed.
        Available = themes;
        Changed?.Invoke();
    }

    public void SaveCustomTheme(ThemeConfig theme)
    {
        // Example: "Neon Blue!" is lowercased and every character outside a–z, 0–9 and underscore
        // is replaced, giving custom_neon_blue_.json.
        var safeName = UnsafeFileCharsRegex().Replace(theme.Name.ToLowerInvariant(), "_");
        var path = Path.Combine(AppConfig.GetConfigDirectory(), $"custom_{safeName}.json");
        // Write errors are not caught here and reach the caller.
        File.WriteAllText(path, JsonSerializer.Serialize(theme.ToJson()));
        LoadThemes();
    }

    public void SetTheme(ThemeConfig theme)
    {
        Apply(theme);
        Prefs.Set("selected_theme", theme.Name);
    }

    // Accent variants use 0.2/0.3/0.5 alpha; the border line uses
    // text_secondary at 0.2.
    private void Apply(ThemeConfig t)
    {
        Current = t;
        var res = Application.Current.Resources;

        static void Set(ResourceDictionary res, string key, System.Windows.Media.Color color, double alpha = 1)
        {
            // Only R, G and B are kept, and alpha comes from the argument: 0.5 → 127.5 → 128, 0.2
            // → 51.
            var brush = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromArgb(
                    (byte)Math.Round(alpha * 255), color.R, color.G, color.B));
            // Entries are replaced instead of brushes being changed, so XAML sees new values only
            // through DynamicResource references.
            brush.Freeze();
            res[key] = brush;
        }

        Set(res, "Bg", t.Background);
        Set(res, "Surface", t.Surface);
        Set(res, "Accent", t.Accent);
        Set(res, "AccentSoft", t.Accent, 0.2);
        Set(res, "AccentFaint", t.Accent, 0.3);
        Set(res, "AccentLine", t.Accent, 0.5);
        Set(res, "Text", t.TextPrimary);
        Set(res, "Text2", t.TextSecondary);
        Set(res, "Line", t.TextSecondary, 0.2);
        Set(res, "SidebarBg", t.SidebarBg);
        Set(res, "CardBg", t.CardBg);
        Set(res, "TermBg", t.TerminalBg);
        Set(res, "TermText", t.TerminalText);

        // Bindable raw values.
        res["AccentColor"] = t.Accent;
        res["Radius"] = new CornerRadius(t.BorderRadius);
        res["RadiusSmall"] = new CornerRadius(t.BorderRadius / 2);
        res["AppFont"] = new System.Windows.Media.FontFamily(t.FontFamily + ", Segoe UI");

        Changed?.Invoke();
    }

    [GeneratedRegex("[^a-z0-9_]")]
    private static partial Regex UnsafeFileCharsRegex();
}
