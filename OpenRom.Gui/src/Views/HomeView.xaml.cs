/*
 * Code-behind for a WPF view that streams the view model's log lines into a text box, imports
 * dropped files and handles actions on job cards. The view model is taken from DataContext. Its
 * LogAdded event is moved to each new DataContext, and a null line means the box should be
 * cleared. File drags are copies passed to the view model. Card drags carry the job under a custom
 * format and are moves that reorder the cards.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using OpenRom.Gui.Services;
using OpenRom.Gui.Dialogs;
using OpenRom.Gui.Models;
using OpenRom.Gui.ViewModels;

namespace OpenRom.Gui.Views;

public partial class HomeView : UserControl
{
    public HomeView()
    {
        InitializeComponent();
        UpdateEmptyHint();
        // Rebuilds the hint whenever Loc.Instance raises PropertyChanged, so the text follows
        // changes to its values.
        Loc.Instance.PropertyChanged += (_, _) => UpdateEmptyHint();
        DataContextChanged += (_, e) =>
        {
            // Unsubscribing the old view model keeps a replaced one from writing into this box.
            if (e.OldValue is HomeViewModel old) old.LogAdded -= OnLogAdded;
            if (e.NewValue is HomeViewModel vm) vm.LogAdded += OnLogAdded;
        };
    }

    private HomeViewModel? ViewModel => DataContext as HomeViewModel;

    private void UpdateEmptyHint()
    {
        EmptyHint.Text = Loc.Instance["dropZoneHint"] + ", " + Loc.Instance["dropZoneSubHint"].ToLower();
    }

    private void OnLogAdded(string line)
    {
        // A null line is the signal to empty the box rather than a line to append.
        if (line == null)
        {
            LogBox.Clear();
        }
        else
        {
            AppendLog(line);
        }
    }

    private const int MaxLogChars = 400_000;
    public void AppendLog(string line)
    {
        // Trims from the front so the newest output is kept: 400,001 characters become 300,001
        // before the new line is appended.
        if (LogBox.Text.Length > MaxLogChars)
            LogBox.Text = LogBox.Text[100_000..];
        LogBox.AppendText(line + Environment.NewLine);
        LogBox.ScrollToEnd();
    }

    #region Drag & drop (import de ficheros)

    private const string JobDragFormat = "OpenRom.JobItem";

    private static bool HasFiles(DragEventArgs e) =>
        e.Data.GetDataPresent(DataFormats.FileDrop);

    private void OnDragEnter(object sender, DragEventArgs e)
    {
        if (HasFiles(e)) DropOverlay.Visibility = Visibility.Visible;
    }

    private void OnDragOver(object sender, DragEventArgs e)
    {
        // File drops show Copy, card drags show Move, and anything else is refused with None.
        e.Effects = HasFiles(e)
            ? DragDropEffects.Copy
            : e.Data.GetDataPresent(JobDragFormat) ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnDragLeave(object sender, DragEventArgs e)
    {
        DropOverlay.Visibility = Visibility.Collapsed;
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        DropOverlay.Visibility = Visibility.Collapsed;
        // Drops without a non-empty path array, such as a card dropped outside a card, do nothing
        // here.
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length == 0) return;
        ViewModel?.AddFilesFromPaths(paths);
    }
    #endregion

    #region Acciones de tarea

    /// <summary>
    /// Cards and their buttons share the job as DataContext, so any element inside a card resolves
    /// to its job.
    /// </summary>
    private static JobItem? JobOf(object? sender) =>
        (sender as FrameworkElement)?.DataContext as JobItem;

    private void OnDeleteClick(object sender, RoutedEventArgs e)
    {
        var job = JobOf(sender);
        if (job != null) ViewModel?.RemoveJob(job);
    }

    private void OnCardClick(object sender, MouseButtonEventArgs e)
    {
        var job = JobOf(sender);
        // Only failed jobs respond to a card click.
        if (job == null || !job.IsFailed) return;

        // Solo abre el diálogo de error; no se borra del historial.
        string detail = !string.IsNullOrEmpty(job.ErrorMessage)
            ? job.ErrorMessage
            : string.Join('\n', job.Logs);
        // Falls back to the joined job logs when there is no message, and to ConversionFailed when
        // no error code is set.
        AppDialog.ShowError(job.Error ?? OpenRomError.ConversionFailed, detail);
    }

    #endregion

    // Arrastra la tarjeta entera (excepto sobre los botones) para reordenar.
    private Point _dragStart;

    private void OnCardMouseMove(object sender, MouseEventArgs e)
    {
        // While the button is up, the last position is recorded, so the press point becomes the
        // reference for measuring drag distance.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            _dragStart = e.GetPosition(this);
            return;
        }

        var job = JobOf(sender);
        if (job == null) return;
        if (e.OriginalSource is Button) return; // los botones van por su clic

        var pos = e.GetPosition(this);
        // Only vertical travel counts, against twice the system minimum: with a 4-pixel minimum,
        // the drag starts past 8 pixels.
        if (Math.Abs(pos.Y - _dragStart.Y) > SystemParameters.MinimumVerticalDragDistance * 2)
        {
            var data = new DataObject(JobDragFormat, job);
            DragDrop.DoDragDrop((DependencyObject)sender, data, DragDropEffects.Move);
        }
    }

    private void OnCardDrop(object sender, DragEventArgs e)
    {
        // Only drags carrying a job are handled; file drops fall through to OnDrop.
        if (e.Data.GetData(JobDragFormat) is not JobItem dragged) return;
        var target = JobOf(sender);
        if (target == null) return;
        ViewModel?.MoveJob(dragged, target);
        e.Handled = true;
    }

    private void OnClearCompletedClick(object sender, RoutedEventArgs e) =>
        ViewModel?.ClearCompleted();

    private void OnClearLogsClick(object sender, RoutedEventArgs e) => ViewModel?.ClearLogs();

    private void OnCloseTerminalClick(object sender, RoutedEventArgs e)
    {
        // Hides the terminal only through the view model's flag.
        if (ViewModel != null) ViewModel.ShowTerminal = false;
    }
}
