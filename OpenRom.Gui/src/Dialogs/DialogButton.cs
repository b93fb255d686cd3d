using System.Windows.Media;

namespace OpenRom.Gui.Dialogs;

/// <summary>
/// A button on a dialog. <paramref name="Id"/> is what is returned when the button is clicked.
/// <paramref name="Primary"/> marks the default button; <paramref name="Color"/> optionally tints it.
/// </summary>
public sealed record DialogButton(string Id, string Label, bool Primary = false, Color? Color = null);
