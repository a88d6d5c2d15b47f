/*
 * Sets the PosViewModel's Compact flag on each resize, true when narrower than 1160 units.
 */
using Avalonia.Controls;
using Lorbenia.Desktop.ViewModels;

namespace Lorbenia.Desktop.Views.Pos;

public partial class MarketLayout : UserControl
{
    public MarketLayout()
    {
        InitializeComponent();
        SizeChanged += (_, e) =>
        {
            // Resizes are ignored until a PosViewModel is the DataContext.
            if (DataContext is PosViewModel vm)
                vm.Compact = e.NewSize.Width < 1160;
        };
    }
}
