using Avalonia.Controls;

namespace Lorbenia.Desktop.Views;

/// <summary>
/// A compact card listing ranked rows, each with a meter, or a message when there are none.
/// </summary>
public partial class BarListCardView : UserControl
{
    public BarListCardView()
    {
        // Loads the XAML layout; named controls are unset until this runs.
        InitializeComponent();
    }
}
