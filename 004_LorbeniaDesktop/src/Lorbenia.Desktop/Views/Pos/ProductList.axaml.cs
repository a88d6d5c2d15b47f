/*
 * Builds the control's layout, then hands its Scroller to GeneralLayout.LoadMoreOnScroll.
 */
using Avalonia.Controls;

namespace Lorbenia.Desktop.Views.Pos;

public partial class ProductList : UserControl
{
    public ProductList()
    {
        InitializeComponent();
        // Must follow InitializeComponent, which assigns the named Scroller field.
        GeneralLayout.LoadMoreOnScroll(Scroller);
    }
}
