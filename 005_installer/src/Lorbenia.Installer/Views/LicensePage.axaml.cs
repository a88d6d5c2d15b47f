/*
 * Avalonia user control showing the license page's AXAML-defined content.
 */
using Avalonia.Controls;

namespace Lorbenia.Installer.Views;

public partial class LicensePage : UserControl
{
    /// <summary>
    /// Loads the paired AXAML markup when constructed.
    /// </summary>
    public LicensePage() => InitializeComponent();
}
