/*
 * Avalonia user control whose constructor just loads its XAML-defined layout.
 */
using Avalonia.Controls;

namespace Lorbenia.Driver.Views;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// Without InitializeComponent, the control would render empty.
    /// </summary>
    public SettingsView() => InitializeComponent();
}
