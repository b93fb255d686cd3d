/*
 * Serves localized UI strings from per-language JSON tables compiled into the assembly as embedded
 * resources. The single Loc instance loads English once as a permanent fallback, swaps a current
 * table when Language changes, saves the choice and raises change events so bound text refreshes.
 * Lookups try the current table, then English, then return the key itself. TExtension turns a key
 * in XAML into a one-way binding on Loc's indexer, optionally upper-cased.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Windows.Data;
using System.Windows.Markup;

namespace OpenRom.Gui.Services;

/// <summary>
/// Flat JSON string tables compiled in (Assets/l10n/) as embedded resources rather than runtime files.
/// </summary>
public sealed class Loc : INotifyPropertyChanged
{
    /// <summary>
    /// Shared instance that every TExtension binding uses as its source.
    /// </summary>
    public static Loc Instance { get; } = new();
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Keys are the two-letter codes accepted by the Language setter and Init; values are each
    /// language's own name for itself.
    /// </summary>
    public static readonly IReadOnlyList<KeyValuePair<string, string>> SupportedLanguages =
    [
        new KeyValuePair<string, string>("en", "English"),
        new KeyValuePair<string, string>("ar", "العربية"),
        new KeyValuePair<string, string>("es", "Español"),
        new KeyValuePair<string, string>("fr", "Français"),
        new KeyValuePair<string, string>("ja", "日本語"),
        new KeyValuePair<string, string>("pt", "Português"),
    ];

    /// <summary>
    /// Field initializers run before the constructor body, so the English table exists when the
    /// constructor assigns it as the current table.
    /// </summary>
    private readonly Dictionary<string, string> _fallback = Load("en");
    private Dictionary<string, string> _current;
    private string _language = "en";

    private Loc() => _current = _fallback;

    public string Language
    {
        get => _language;
        set
        {
            // An unsupported code is ignored silently rather than throwing, and setting the same
            // code twice does nothing.
            if (value == _language || SupportedLanguages.All(l => l.Key != value)) return;
            _language = value;
            _current = value == "en" ? _fallback : Load(value); // English is the fallback table
            Prefs.Set("locale", value);
            // "Item[]" is the property name WPF uses for indexer changes, so every [key] binding
            // re-reads its text.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Language)));
        }
    }

    public bool IsRightToLeft => _language == "ar";

    /// <summary>Indexer form (XAML {Binding Source={x:Static this}, Path=[key]}) raises Item[] on language switch.</summary>
    public string this[string key] => _current.TryGetValue(key, out var v) ? v : _fallback.GetValueOrDefault(key, key);

    /// <summary>
    /// Replaces each {Name} placeholder in turn using invariant formatting, e.g. "Convert {count}"
    /// with ("count", 3) becomes "Convert 3"; placeholders with no matching argument stay in the
    /// text.
    /// </summary>
    public string Format(string key, params (string Name, object Value)[] args)
    {
        var text = this[key];
        foreach (var (name, value) in args)
            text = text.Replace("{" + name + "}", Convert.ToString(value, CultureInfo.InvariantCulture));
        return text;
    }

    public void Init()
    {
        // A saved preference wins over the OS language; a UI culture of fr-CA yields "fr".
        var code = Prefs.GetString("locale") ?? CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        // Unlike the setter, this neither saves the preference nor raises PropertyChanged.
        if (SupportedLanguages.Any(l => l.Key == code) && code != _language)
        {
            _language = code;
            _current = Load(code);
        }
    }

    private static Dictionary<string, string> Load(string code)
    {
        var dict = new Dictionary<string, string>();
        try
        {
            using var stream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream($"OpenRom.Gui.Assets.l10n.{code}.json")!;
            using var doc = JsonDocument.Parse(stream);
            foreach (var element in doc.RootElement.EnumerateObject())
            {
                // Names starting with '@' are skipped, and entries whose value is not a JSON
                // string are dropped.
                if (element.Name.StartsWith('@')) continue;
                if (element.Value.ValueKind == JsonValueKind.String) dict[element.Name] = element.Value.GetString()!;
            }
        }
        catch { /* missing or malformed table: lookups fall back to English, then to the bare key */ }
        // On failure the dictionary comes back empty, so every lookup falls through to English.
        return dict;
    }
}

/// <summary>
/// Drop-in for WPF's {x:Static} binding path: {local:T Key} tracks Loc, so static XAML
/// re-renders on language switch. Upper upper-cases the text.
/// </summary>
[MarkupExtensionReturnType(typeof(object))]
public sealed class TExtension : MarkupExtension
{
    public TExtension(string key) => Key = key;
    public string Key { get; }
    public bool Upper { get; set; }

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        // The path "[key]" targets Loc's indexer, so the text follows the Item[] notification on
        // language switch.
        var binding = new Binding($"[{Key}]") { Source = Loc.Instance, Mode = BindingMode.OneWay };
        if (Upper) binding.Converter = UpperConverter.Instance;
        // Returns the binding's own result, giving the target property a live binding rather than
        // a fixed string.
        return binding.ProvideValue(serviceProvider);
    }

    private sealed class UpperConverter : System.Windows.Data.IValueConverter
    {
        public static readonly UpperConverter Instance = new();
        // Upper-cases with the UI culture's casing rules.
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is string s ? s.ToUpper(CultureInfo.CurrentUICulture) : string.Empty;
        /// <summary>
        /// Only reached by two-way bindings; the binding built above is one-way.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}
