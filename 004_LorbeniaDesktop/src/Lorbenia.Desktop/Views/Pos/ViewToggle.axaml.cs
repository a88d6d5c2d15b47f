/*
 * Code-behind that loads the toggle's XAML layout when it is constructed.
 */
using Avalonia.Controls;
using Lorbenia.Desktop.ViewModels;

namespace Lorbenia.Desktop.Views.Pos;

public partial class ViewToggle : UserControl
{
    public ViewToggle() => InitializeComponent();
}
