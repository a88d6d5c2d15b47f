using Avalonia.Controls;
using Lorbenia.Desktop.ViewModels;

namespace Lorbenia.Desktop.Views;

/// Bar filter atas kasir (segmented range + field-field opsi + cari + tanggal).
public partial class FilterBarView : UserControl
{
    public FilterBarView()
    {
        // Builds the controls from the paired AXAML; named fields are null before this.
        InitializeComponent();
    }
}
