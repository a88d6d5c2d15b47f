using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Lorbenia.Desktop.Views;

// Labels: an editable table of items with copy steppers, and a side column
// with a live preview of the labels as they print, content switches, the
// printer and the print/clear actions.
public partial class LabelsView : UserControl
{
    /// <summary>
    /// Loads the controls declared in the paired XAML; without it, the view stays empty.
    /// </summary>
    public LabelsView() => InitializeComponent();
}
