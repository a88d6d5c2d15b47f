/*
 * Avalonia user control whose constructor loads its layout from paired XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Lorbenia.Desktop.Views;

public partial class ProductPickerView : UserControl
{
    public ProductPickerView()
    {
        InitializeComponent();
    }
}
