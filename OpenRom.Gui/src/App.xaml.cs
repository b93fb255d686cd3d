/*
 * Starts the WPF application. It sets up logging, localization and theming, sends unhandled
 * UI-thread exceptions to an error dialog, and creates the main window. If a "--screenshot <path>"
 * pair is on the command line, it runs a scripted capture instead of the normal start. That
 * capture can pick a page, load demo content, add the files named after "--add" and convert them.
 * It then waits briefly, writes the window to a PNG file and exits.
 */
using System.IO;
using System.Linq;
using System.Windows;
using OpenRom.Core;
using OpenRom.Gui.Dialogs;
using OpenRom.Gui.Services;

namespace OpenRom.Gui;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        Logger.EchoToConsole = false;
        Loc.Instance.Init();
        ThemeService.Instance.Init();

        DispatcherUnhandledException += (_, args) =>
        {
            // Marking the exception handled keeps the application running. The full exception
            // text, including the stack trace, goes into the error dialog.
            args.Handled = true;
            AppDialog.ShowError(Models.OpenRomError.UnknownError, args.Exception.ToString());
        };

        var window = new MainWindow();
        MainWindow = window;

        var shotIndex = Array.IndexOf(e.Args, "--screenshot");
        // The flag needs a following argument. A trailing "--screenshot" with no path falls
        // through to a normal start.
        if (shotIndex >= 0 && shotIndex + 1 < e.Args.Length)
        {
            // The early return skips the normal Show, because RunScreenshotMode shows the window
            // itself after navigation and demo loading.
            RunScreenshotMode(window, e.Args, e.Args[shotIndex + 1]);
            return;
        }

        window.Show();
    }

    private async void RunScreenshotMode(MainWindow window, string[] args, string path)
    {
        var pageIndex = Array.IndexOf(args, "--page");
        // A missing or non-numeric page value is ignored. An out-of-range number is ignored by
        // Navigate.
        if (pageIndex >= 0 && pageIndex + 1 < args.Length && int.TryParse(args[pageIndex + 1], out var page))
        {
            window.Navigate(page);
        }

        if (args.Contains("--demo"))
        {
            window.LoadDemoContent();
        }

        window.Show();

        // Collects every argument that directly follows "--add". For example, "--add a.iso --add
        // b.gdi --convert" yields [a.iso, b.gdi].
        var filesToAdd = args.Where((_, i) => i > 0 && args[i - 1] == "--add").ToList();
        await window.AddAndConvertAsync(filesToAdd, args.Contains("--convert"));

        // The fixed pause gives layout and rendering time to settle before capture.
        await Task.Delay(900);
        SaveScreenshot(window, path);
        Shutdown();
    }

    private static void SaveScreenshot(Window window, string path)
    {
        var content = (FrameworkElement)window.Content;
        var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(content);
        // The bitmap size is the logical size times the DPI scale. For example, 800×600 at 150%
        // gives a 1200×900 PNG.
        var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(
            (int)(content.ActualWidth * dpi.DpiScaleX),
            (int)(content.ActualHeight * dpi.DpiScaleY),
            dpi.PixelsPerInchX, dpi.PixelsPerInchY,
            System.Windows.Media.PixelFormats.Pbgra32);

        // Draw the window background under the visual.
        var visual = new System.Windows.Media.DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.DrawRectangle(window.Background, null, new Rect(0, 0, content.ActualWidth, content.ActualHeight));
            // Painting the content through a VisualBrush into a rectangle at the origin renders it
            // at (0,0) of the bitmap, on top of the background.
            dc.DrawRectangle(new System.Windows.Media.VisualBrush(content), null,
                new Rect(0, 0, content.ActualWidth, content.ActualHeight));
        }
        bmp.Render(visual);

        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
        // File.Create overwrites any existing file at the path.
        using var stream = File.Create(path);
        encoder.Save(stream);
    }
}
