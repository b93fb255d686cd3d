/*
 * Holds the observable state of one queued ROM conversion for data binding. Each settable property
 * goes through Set, which stores the value and raises PropertyChanged only on a real change. The
 * setters then raise the computed properties that read them, such as the status, estimate and
 * RetroAchievements texts and brushes. Those texts and brushes are rebuilt on every read from the
 * wrapped DetectionResult, the current theme and localized strings, so RefreshAppearance only has
 * to re-raise them for bindings to pick up a new look. EstimateSize is a static helper that turns
 * a byte count and a target format into the short string stored in EstimatedOutputSize.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using OpenRom.Core;
using OpenRom.Gui.Services;

namespace OpenRom.Gui.Models;

/// <summary>Base class for observable models.</summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills name with the calling member, so a setter can call Raise() bare;
    /// dependent properties are raised by passing nameof explicitly.
    /// </summary>
    protected void Raise([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// Returns true only when the value changed, so setters raise their dependent properties once
    /// per real change; an equal value is neither stored nor raised.
    /// </summary>
    protected bool Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;

        field = value;
        Raise(name);
        return true;
    }
}

/// <summary>
/// Queued is the first member and therefore the default value, so a new JobItem starts Queued
/// without any assignment in the constructor.
/// </summary>
public enum JobStatus
{
    Queued,
    Converting,
    Done,
    Failed,
}

/// <summary>One entry in the queue of files to convert.</summary>
public sealed class JobItem : ObservableObject
{
    private string _targetFormat;
    private JobStatus _status;
    private double _progress;
    private string _estimatedOutputSize;

    public JobItem(DetectionResult rom)
    {
        Rom = rom;
        // Defaults to the first valid target of the detected ROM, or "CHD" when detection offered
        // none.
        _targetFormat = rom.ValidTargets.Count > 0 ? rom.ValidTargets[0] : "CHD";
    }

    public DetectionResult Rom { get; }

    public string FileName => Rom.FileName ?? string.Empty;

    public string Platform => Rom.Platform;

    /// <summary>The user picked the platform from the dropdown instead of trusting auto-detection.</summary>
    public void SetPlatform(string platform)
    {
        // Writes through to the wrapped DetectionResult, then raises CardBrush as well because its
        // gradient is chosen from Platform.
        Rom.Platform = platform;
        Raise(nameof(Platform));
        Raise(nameof(CardBrush));
    }

    public string SizeStr => Rom.SizeStr;

    public string TargetFormat
    {
        get => _targetFormat;
        set
        {
            // BadgeText embeds the target format, so it is re-raised only when the value actually
            // changed.
            if (Set(ref _targetFormat, value))
                Raise(nameof(BadgeText));
        }
    }

    public string Compression { get; set; } = "Normal";

    public string AudioCodec { get; set; } = "flac";

    public List<string> Logs { get; } = new();

    public bool Verify { get; set; }

    public string? Media { get; set; }

    /// <summary>Optional user-facing detail carried by the most recent conversion error.</summary>
    public string? ErrorMessage { get; set; }

    /// <summary>Typed classification of the last failure for this item, when known.</summary>
    public OpenRomError? Error { get; set; }

    public JobStatus Status
    {
        get => _status;
        set
        {
            // Each of the five properties raised below is computed from Status, so an unchanged
            // value skips them all.
            if (!Set(ref _status, value))
                return;

            Raise(nameof(StatusText));
            Raise(nameof(StatusBrush));
            Raise(nameof(IsConverting));
            Raise(nameof(IsFailed));
            Raise(nameof(EstimateVisibility));
        }
    }

    public double Progress
    {
        get => _progress;
        set
        {
            // StatusText shows the percentage while Converting, so every progress change re-raises
            // it.
            if (Set(ref _progress, value))
                Raise(nameof(StatusText));
        }
    }

    /// <summary>Estimated output file size, filled in when the item is added.</summary>
    public string EstimatedOutputSize
    {
        get => _estimatedOutputSize;
        set
        {
            // Both the text and its visibility depend on this value; a null or empty estimate
            // hides the line.
            if (Set(ref _estimatedOutputSize, value))
            {
                Raise(nameof(EstimateText));
                Raise(nameof(EstimateVisibility));
            }
        }
    }

    private string _raText = string.Empty;
    private Brush _raBrush = System.Windows.Media.Brushes.Transparent;

    /// <summary>Result of the optional RetroAchievements hash lookup (status line over the progress area).</summary>
    public string RaText
    {
        get => _raText;
        private set
        {
            // RaVisibility is Visible only for non-empty text, so setting RaText to empty hides
            // the status line.
            if (Set(ref _raText, value))
                Raise(nameof(RaVisibility));
        }
    }

    /// <summary>Foreground for <see cref="RaText"/>: accent green when found, muted otherwise.</summary>
    public Brush RaBrush
    {
        get => _raBrush;
        private set => Set(ref _raBrush, value);
    }

    public bool IsConverting => Status == JobStatus.Converting;

    public bool IsFailed => Status == JobStatus.Failed;

    /// <summary>E.g. "PS1 → CHD".</summary>
    public string BadgeText => $"{Rom.Format} → {TargetFormat}";

    public Brush BadgeBrush => Frozen(ThemeConfig.Hex(Rom.BadgeColor, ThemeService.Instance.Current.Accent));
    public string EstimateText => $"Est. output: {EstimatedOutputSize}";
    public Visibility RaVisibility => RaText.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Visible only while Queued and with a non-empty estimate; once the status moves on, the line
    /// collapses.
    /// </summary>
    public Visibility EstimateVisibility => string.IsNullOrEmpty(EstimatedOutputSize) || Status != JobStatus.Queued ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Created and frozen once, then shared by every item.
    /// </summary>
    private static readonly Brush DoneBrush = Frozen(Color.FromRgb(0x69, 0xF0, 0xAE));
    private static readonly Brush FailedBrush = Frozen(Color.FromRgb(0xFF, 0x52, 0x52));
    private static readonly Brush WarnBrush = Frozen(Color.FromRgb(0xFF, 0xD7, 0x40));

    /// <summary>
    /// The default arm covers Failed and any value outside the enum. Progress is formatted with
    /// invariant culture to one decimal, so 12.34 shows as "12.3%" after the localized prefix.
    /// </summary>
    public string StatusText => Status switch
    {
        JobStatus.Queued => Loc.Instance["statusWaiting"],
        JobStatus.Converting => $"{Loc.Instance["statusConverting"]} {Progress.ToString("F1", System.Globalization.CultureInfo.InvariantCulture)}%",
        JobStatus.Done => $"✅ {Loc.Instance["statusDone"]}",
        _ => $"❌ {Loc.Instance["statusFailed"]}",
    };

    /// <summary>Text brush for the status label.</summary>
    public Brush StatusBrush => Status switch
    {
        JobStatus.Done => DoneBrush,
        JobStatus.Failed => FailedBrush,
        _ => (Brush)Application.Current.Resources["Text2"],
    };

    /// <summary>
    /// Card background: a platform-specific gradient (PS1, PS2, GameCube, Xbox, PSP, Dreamcast),
    /// otherwise a gradient from the theme's card to surface color.
    /// </summary>
    public Brush CardBrush
    {
        get
        {
            // Matching is by substring on the upper-cased name, and the first branch that matches
            // wins, so the order of the checks decides the gradient for a name containing several
            // keys.
            string platform = Platform.ToUpperInvariant();

            // Read on every get, so the fallback gradient follows whichever theme is current at
            // that moment.
            ThemeConfig theme = ThemeService.Instance.Current;
            Color start;
            Color end;
            if (platform.Contains("PS1"))
            {
                start = ThemeConfig.Hex("#2d3748");
                end = ThemeConfig.Hex("#1a202c");
            }
            else if (platform.Contains("PS2"))
            {
                start = ThemeConfig.Hex("#1e3a8a");
                end = ThemeConfig.Hex("#3b0764");
            }
            else if (platform.Contains("GAMECUBE") || platform.Contains("GC"))
            {
                start = ThemeConfig.Hex("#4c1d95");
                end = ThemeConfig.Hex("#1e1b4b");
            }
            else if (platform.Contains("XBOX"))
            {
                start = ThemeConfig.Hex("#14532d");
                end = ThemeConfig.Hex("#052e16");
            }
            else if (platform.Contains("PSP"))
            {
                start = ThemeConfig.Hex("#0891b2");
                end = ThemeConfig.Hex("#164e63");
            }
            else if (platform.Contains("DREAMCAST"))
            {
                start = ThemeConfig.Hex("#c2410c");
                end = ThemeConfig.Hex("#431407");
            }
            else
            {
                start = theme.CardBg;
                end = theme.Surface;
            }

            // Horizontal gradient from the left edge to the right edge at mid-height; a fresh
            // brush is built and frozen on each read.
            var brush = new LinearGradientBrush(start, end, new System.Windows.Point(0, 0.5), new System.Windows.Point(1, 0.5));
            brush.Freeze();
            return brush;
        }
    }

    /// <summary>Re-raise the derived theme-dependent brushes (gradient / status / badge colors).</summary>
    public void RefreshAppearance()
    {
        // None of these are stored; raising them makes bindings call the getters again, which
        // re-read the theme, resources and localized strings. StatusText is included for its
        // localized wording.
        Raise(nameof(CardBrush));
        Raise(nameof(BadgeBrush));
        Raise(nameof(StatusBrush));
        Raise(nameof(StatusText));
    }

    /// <summary>
    /// Optional RetroAchievements lookup for the original file. Title + count of a match show
    /// as a status line over the progress bar. Best effort: silent on network/auth failure, and
    /// skipped entirely unless the provider is enabled with credentials.
    /// </summary>
    public async System.Threading.Tasks.Task CheckRetroAchievementsAsync()
    {
        // Returns before touching RaText when the feature is off, a credential is empty or the ROM
        // has no path, so the status line stays hidden.
        if (!Prefs.GetBool("online_ra_enabled", false))
            return;
        string username = Prefs.GetString("online_ra_username") ?? string.Empty;
        string apiKey = Prefs.GetString("online_ra_api_key") ?? string.Empty;
        if (username.Length == 0 || apiKey.Length == 0 || Rom.FilePath == null)
            return;

        // Shows a checking message in the muted resource brush before the await; the line becomes
        // visible as soon as RaText is non-empty.
        RaBrush = (Brush)Application.Current.Resources["Text2"];
        RaText = Loc.Instance["raHashChecking"];
        RaHashResult hash = await OnlineServices.LookupRetroAchievementsAsync(Rom.FilePath, username, apiKey);
        // Three outcomes: a match, a clean lookup with no match (empty Error), or a failed lookup.
        if (hash.Found)
        {
            RaBrush = DoneBrush;
            // Falls back to the file name when no title came back and to 0 when no count did.
            RaText = Loc.Instance.Format("raHashFound", ("title", hash.GameTitle ?? FileName), ("count", hash.AchievementCount ?? 0));
        }
        else if (hash.Error.Length == 0)
        {
            RaBrush = WarnBrush;
            RaText = Loc.Instance["raHashNotFound"];
        }
        else
        {
            RaText = string.Empty; // Network/auth failure: stay out of the converter's way.
        }
    }

    /// <summary>
    /// Formats are matched upper-cased, but compression names are compared exactly; any compression
    /// other than "Max" or "Fast", such as the default "Normal", takes the remaining ratio.
    /// Example: a 734,003,200-byte file to CHD gives 440,401,920 bytes, under 1 GiB, so "~420.0
    /// MB".
    /// </summary>
    public static string EstimateSize(long fileSizeBytes, string targetFormat, string compression)
    {
        double ratio = targetFormat.ToUpperInvariant() switch
        {
            "CHD" => 0.6,
            "CSO" => compression == "Max" ? 0.6 : compression == "Fast" ? 0.8 : 0.7,
            "RVZ" => compression == "Max" ? 0.5 : 0.55,
            "ECM" => 0.95,
            "ZIP" => compression == "Max" ? 0.65 : 0.75,
            "7Z" => compression == "Max" ? 0.55 : 0.65,
            _ => 0,
        };

        // An unknown format yields an empty string, which EstimateVisibility treats as no
        // estimate.
        if (ratio == 0)
            return string.Empty;

        double bytes = Math.Round(fileSizeBytes * ratio);
        var culture = System.Globalization.CultureInfo.InvariantCulture;

        // Thresholds are 1024-based and each unit has its own precision: 750 bytes is 0.73 KB,
        // shown as "~1 KB".
        if (bytes < 1024.0 * 1024)
            return $"~{(bytes / 1024.0).ToString("F0", culture)} KB";

        if (bytes < 1024.0 * 1024 * 1024)
            return $"~{(bytes / (1024.0 * 1024)).ToString("F1", culture)} MB";

        return $"~{(bytes / (1024.0 * 1024 * 1024)).ToString("F2", culture)} GB";
    }

    /// <summary>
    /// Freezing makes the brush immutable, which is what lets the static instances be shared.
    /// </summary>
    private static SolidColorBrush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}
