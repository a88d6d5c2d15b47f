using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Lorbenia.Desktop.ViewModels;

namespace Lorbenia.Desktop.Views;

public partial class NotificationsView : UserControl
{
    // Wire infinite-scroll: when the user is within 80px of the bottom,
    // call More() to increase the visible slice.
    public NotificationsView()
    {
        InitializeComponent();
        PrefList.ItemTemplate = new FuncDataTemplate<PrefGroup>((_, _) => BuildPrefGroup());
        Scroller.ScrollChanged += (_, _) =>
        {
            // Scrolling does nothing until a NotificationsViewModel is the DataContext.
            if (DataContext is not NotificationsViewModel vm) return;
            // Example: offset 900 plus viewport 500 reaches 1480 minus 80, so More() runs again on
            // every scroll event inside that band.
            if (Scroller.Offset.Y + Scroller.Viewport.Height >= Scroller.Extent.Height - 80)
                vm.More();
        };
    }
}
