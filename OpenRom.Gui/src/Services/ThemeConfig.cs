/*
 * Holds one UI theme as an immutable record whose initializers form the default palette, and
 * converts it to and from the snake_case JSON used by theme files. FromJson falls back field by
 * field, so a partial or malformed file still yields a complete theme. ToJson writes the same
 * keys, with colors as lowercase #rrggbb.
 */
using System.Globalization;
using System.Text.Json;
using System.Windows.Media;

namespace OpenRom.Gui.Services;

/// All colors as WPF Color. Defaults are the "Gaming Dashboard" palette.
public sealed record ThemeConfig
{
    public string Name { get; init; } = "Gaming Dashboard";
    public Color Background { get; init; } = Hex("#0d0d0d");
    public Color Surface { get; init; } = Hex("#1a1a1a");
    public Color Accent { get; init; } = Hex("#e94560");
    public Color TextPrimary { get; init; } = Hex("#ffffff");
    public Color TextSecondary { get; init; } = Hex("#a0a0b0");
    public Color SidebarBg { get; init; } = Hex("#111111");
    public Color CardBg { get; init; } = Hex("#1e1e1e");
    public Color TerminalBg { get; init; } = Hex("#0a0a0a");
    public Color TerminalText { get; init; } = Hex("#00e676");
    public string FontFamily { get; init; } = "Inter";
    public double BorderRadius { get; init; } = 12;
    public string Layout { get; init; } = "sidebar_left";

    /// "#RRGGBB" → Color. Invalid input yields the fallback, or magenta when
    /// no fallback is given.
    public static Color Hex(string hex, Color? fallback = null)
    {
        // Exactly six hex digits are required after any leading '#' characters are stripped, so
        // "#fff" or an eight-digit form with alpha falls back. Example: "#e94560" → v = 0xE94560,
        // and the byte casts keep the low eight bits of each shift: R 0xE9, G 0x45, B 0x60.
        var s = hex.TrimStart('#');
        if (s.Length == 6
            && uint.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v))
            return Color.FromRgb((byte)(v >> 16), (byte)(v >> 8), (byte)v);
        return fallback ?? Colors.Magenta;
    }

    public static string ToHex(Color c) => $"#{c.R:x2}{c.G:x2}{c.B:x2}";

    public static ThemeConfig FromJson(JsonElement json)
    {
        // A value of any other JSON kind is treated like a missing key.
        string Str(string key, string fallback)
            => json.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString()!
                : fallback;

        // The fallback is passed both as the default string and as Hex's fallback, so a missing
        // key and an invalid string both yield the default color, never magenta.
        Color Col(string key, Color fallback) => Hex(Str(key, ToHex(fallback)), fallback);

        // Colors default to the record's palette, but name and font default to "Custom Theme" and
        // "Sans-Serif", not the record's own values. A json value that is not an object makes
        // TryGetProperty throw.
        var d = new ThemeConfig();
        return new ThemeConfig
        {
            Name = Str("name", "Custom Theme"),
            Background = Col("background", d.Background),
            Surface = Col("surface", d.Surface),
            Accent = Col("accent", d.Accent),
            TextPrimary = Col("text_primary", d.TextPrimary),
            TextSecondary = Col("text_secondary", d.TextSecondary),
            SidebarBg = Col("sidebar_bg", d.SidebarBg),
            CardBg = Col("card_bg", d.CardBg),
            TerminalBg = Col("terminal_bg", d.TerminalBg),
            TerminalText = Col("terminal_text", d.TerminalText),
            FontFamily = Str("font_family", "Sans-Serif"),
            BorderRadius = json.TryGetProperty("border_radius", out var br) && br.TryGetDouble(out var b) ? b : 12,
            Layout = Str("layout", "sidebar_left"),
        };
    }

    public Dictionary<string, object> ToJson() => new()
    {
        ["name"] = Name,
        ["background"] = ToHex(Background),
        ["surface"] = ToHex(Surface),
        ["accent"] = ToHex(Accent),
        ["text_primary"] = ToHex(TextPrimary),
        ["text_secondary"] = ToHex(TextSecondary),
        ["sidebar_bg"] = ToHex(SidebarBg),
        ["card_bg"] = ToHex(CardBg),
        ["terminal_bg"] = ToHex(TerminalBg),
        ["terminal_text"] = ToHex(TerminalText),
        ["font_family"] = FontFamily,
        ["border_radius"] = BorderRadius,
        ["layout"] = Layout,
    };
}
