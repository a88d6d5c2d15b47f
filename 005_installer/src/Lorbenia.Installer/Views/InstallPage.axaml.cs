/*
 * Avalonia user control code-behind; its layout comes from the paired XAML.
 */
using Avalonia.Controls;

namespace Lorbenia.Installer.Views;

public partial class InstallPage : UserControl
{
    public InstallPage()
    {
        // Loads the XAML content; named controls exist only after this call.
        InitializeComponent();
    }
}
