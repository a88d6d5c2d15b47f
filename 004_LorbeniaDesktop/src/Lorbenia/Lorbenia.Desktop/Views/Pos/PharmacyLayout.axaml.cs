using Avalonia.Controls;

namespace Lorbenia.Desktop.Views.Pos;

/// <summary>
/// POS layout — Farmasi. Category chips above the list drive a shared scrolling list.
/// </summary>
public partial class PharmacyLayout : UserControl
{
    public PharmacyLayout()
    {
        InitializeComponent();
        SizeChanged += (_, e) =>
        {
            // Checked on each resize, so nothing changes until the DataContext is a PosViewModel.
            if (DataContext is ViewModels.PosViewModel vm)
                vm.Compact = e.NewSize.Width < 1160;
        };
    }
}
