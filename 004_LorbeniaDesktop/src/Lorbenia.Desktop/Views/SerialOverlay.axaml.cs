/*
 * Code-behind for an overlay control that only loads its markup.
 */
using Avalonia.Controls;

namespace Lorbenia.Desktop.Views;

public partial class SerialOverlay : UserControl
{
    public SerialOverlay() { InitializeComponent(); }
}
