/*
 * Shows the application's version text once the view's XAML is loaded.
 */
using System.Windows.Controls;
using OpenRom.Core;

namespace OpenRom.Gui.Views;

public partial class AboutView : UserControl
{
    public AboutView() { InitializeComponent(); VersionText.Text = VersionReader.ReadAppVersion(); }
}
