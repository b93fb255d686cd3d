using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace OpenRom.Gui.Services;

/// <summary>
/// Window chrome theming (title bar tinted to the active palette) and small UI helpers.
/// </summary>
public static class Ui
{
    /// <summary>
    /// PreserveSig makes DWM failures come back as an HRESULT, which every call below ignores. The
    /// catch there only sees load or binding failures of the import.
    /// </summary>
    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    /// <summary>
    /// Attached property that clips an element's rendering to a rounded rectangle sized to the
    /// theme's corner radius. Unlike <c>Border.CornerRadius + ClipToBounds</c>, this reliably
    /// produces rounded corners even when the element also carries background bitmap effects
    /// (which would make the renderer fall back to a plain rectangular clip).
    /// </summary>
    public static readonly DependencyProperty RoundClipProperty =
        DependencyProperty.RegisterAttached("RoundClip", typeof(bool), typeof(Ui),
            new PropertyMetadata(false, OnRoundClipChanged));

    public static void SetRoundClip(DependencyObject element, bool value) => element.SetValue(RoundClipProperty, value);

    public static bool GetRoundClip(DependencyObject element) => (bool)element.GetValue(RoundClipProperty);

    private static void OnRoundClipChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only a change to true attaches handlers, and each such change adds another pair.
        // Clearing the property later leaves the clip and handlers in place.
        if (d is not FrameworkElement element || e.NewValue is not true)
            return;

        void UpdateClip()
        {
            // 1.5px smaller than the theme's border radius so the clip edge never slices off the element's own border stroke.
            double radius = Math.Max(0, ThemeService.Instance.Current.BorderRadius - 1.5);
            // ActualWidth and ActualHeight are 0 before the first layout, so the clip is rebuilt
            // on Loaded and on every SizeChanged. Radius example: BorderRadius 8 gives 6.5, and
            // anything under 1.5 clamps to 0.
            element.Clip = new RectangleGeometry(new Rect(0, 0, element.ActualWidth, element.ActualHeight), radius, radius);
        }

        element.SizeChanged += (_, _) => UpdateClip();
        // The theme radius is read when the clip is rebuilt, so a theme change only shows after
        // the next resize or load.
        element.Loaded += (_, _) => UpdateClip();
    }

    /// <summary>
    /// A missing key gives null. A resource that is not a Brush throws InvalidCastException.
    /// </summary>
    public static Brush Brush(string key) => (Brush)Application.Current.Resources[key];

    /// <summary>Makes the Windows title bar follow the active theme (dark maps to immersive dark mode).</summary>
    public static void ApplyTitleBarTheme(Window window)
    {
        // COLORREF byte order is 0x00BBGGRR with red in the low byte, and alpha is dropped.
        // Example: R=0x10, G=0x20, B=0x30 gives 0x302010.
        static int ColorRef(System.Windows.Media.Color c) => c.R | (c.G << 8) | (c.B << 16);

        var hwnd = new WindowInteropHelper(window).Handle;
        // The handle is zero until the window's native source exists, so calling this earlier is a
        // no-op.
        if (hwnd == nint.Zero)
            return;

        ThemeConfig theme = ThemeService.Instance.Current;
        try
        {
            int dark = 1;              // DWMWA_USE_IMMERSIVE_DARK_MODE
            DwmSetWindowAttribute(hwnd, 20, ref dark, sizeof(int));

            int captionColor = ColorRef(theme.SidebarBg);   // same color as the in-page sidebar
            DwmSetWindowAttribute(hwnd, 35, ref captionColor, sizeof(int));

            int textColor = ColorRef(theme.TextPrimary);
            DwmSetWindowAttribute(hwnd, 36, ref textColor, sizeof(int));
        }
        catch
        {
            // Non-essential eye candy - silently ignore.
        }
    }

    /// <summary>Opens a http(s) URL in the default browser. Ignores anything that is not an http(s) URI (defense in depth).</summary>
    public static void OpenUrl(string url)
    {
        // The URL passed through UseShellExecute = true goes to the Windows shell (ShellExecute), which also launches
        // non-http schemes (file://, search-ms://, ms-settings:, mailto:, disk paths...) without an "are you sure" warning.
        // Only absolute http(s) URLs are therefore passed on.
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? parsed)
            || parsed.Scheme != Uri.UriSchemeHttps && parsed.Scheme != Uri.UriSchemeHttp)
            return;
        try
        {
            // AbsoluteUri is the parsed, normalized form, so the shell never receives the raw
            // input string.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(parsed.AbsoluteUri) { UseShellExecute = true });
        }
        catch
        {
            // No default browser or protocol blocked by the OS - nothing we can do.
        }
    }
}
