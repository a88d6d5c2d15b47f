/*
 * Avalonia user control whose constructor only loads its paired XAML layout.
 */
using Avalonia.Controls;

namespace Lorbenia.Desktop.Views;

public partial class SerialPickerView : UserControl
{
    public SerialPickerView() => InitializeComponent();
}
