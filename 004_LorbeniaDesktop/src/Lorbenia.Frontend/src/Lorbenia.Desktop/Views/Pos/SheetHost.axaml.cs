/*
 * Avalonia user control whose constructor only loads its XAML markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Lorbenia.Desktop.Views.Pos;

public partial class SheetHost : UserControl
{
    public SheetHost()
    {
        InitializeComponent();
    }
}
