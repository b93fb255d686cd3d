/*
 * Wraps the WPF open, folder and save dialogs so callers pass bare extensions and get back a path,
 * or null when cancelled, with each dialog owned by the application's main window. Multi-select
 * and drops return an empty array instead of null.
 */
using System.IO;
using System.Windows;
using Microsoft.Win32;

namespace OpenRom.Gui.Services;

/// One filter string per dialog keeps "Files of type" and the extension list
/// in a single source.
public static class Pick
{
    private static Window? Owner => Application.Current.MainWindow;

    /// <summary>
    /// Extensions come without dots: ("gb", "gbc") gives "*.gb, *.gbc|*.gb;*.gbc|All files|*.*",
    /// with the comma list shown as the label and the semicolon list used as the pattern.
    /// </summary>
    private static string Filter(string[] extensions)
    {
        if (extensions.Length == 0) return "All files|*.*";
        var globs = string.Join(", ", extensions.Select(e => $"*.{e}"));
        var exts  = string.Join(";", extensions.Select(e => $"*.{e}"));
        return $"{globs}|{exts}|All files|*.*";
    }

    public static string? File(params string[] extensions)
    {
        var dlg = new OpenFileDialog { Filter = Filter(extensions), CheckFileExists = true };
        return dlg.ShowDialog(Owner) == true ? dlg.FileName : null;
    }

    public static string[] Files(params string[] extensions)
    {
        var dlg = new OpenFileDialog { Filter = Filter(extensions), CheckFileExists = true, Multiselect = true };
        return dlg.ShowDialog(Owner) == true ? dlg.FileNames : [];
    }

    public static string? Folder()
    {
        var dlg = new OpenFolderDialog();
        return dlg.ShowDialog(Owner) == true ? dlg.FolderName : null;
    }

    public static string? Save(string suggestedName, params string[] extensions)
    {
        var dlg = new SaveFileDialog { Filter = Filter(extensions), FileName = suggestedName, OverwritePrompt = true };
        return dlg.ShowDialog(Owner) == true ? dlg.FileName : null;
    }

    /// <summary>
    /// Returns an empty array when the drop holds no file list, such as dragged text.
    /// </summary>
    public static string[] Dropped(DragEventArgs e)
        => e.Data.GetData(DataFormats.FileDrop) as string[] ?? [];
}
