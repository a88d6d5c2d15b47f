using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Lorbenia.Desktop.ViewModels;

namespace Lorbenia.Desktop.Views.Pos;

public partial class GeneralLayout : UserControl
{
    // Within this distance of the bottom edge the next page is requested.
    private const double LoadMoreMargin = 240;

    /// <summary>Keyboard focus target for the product search.</summary>
    public TextBox Search => SearchField;

    public GeneralLayout()
    {
        InitializeComponent();
        // GridScroller only exists after InitializeComponent, so this must follow it.
        LoadMoreOnScroll(GridScroller);
    }

    /// <summary>Fetches the next page as the grid approaches the scroller's bottom edge.</summary>
    public static void LoadMoreOnScroll(ScrollViewer scroller) =>
        scroller.ScrollChanged += (_, _) =>
        {
            // An empty extent means nothing is laid out yet. Otherwise it loads once the viewport
            // bottom is within 240: extent 2000, viewport 600 triggers at offset 1160.
            if (scroller.Extent.Height <= 0 ||
                scroller.Offset.Y + scroller.Viewport.Height < scroller.Extent.Height - LoadMoreMargin)
                return;
            (scroller.DataContext as PosViewModel)?.LoadMore();
        };
}
