using Avalonia.Controls;

namespace Lorbenia.Desktop.Views;

/// <summary>
/// Kitchen/bar display: live tickets with per-line cook status.
/// </summary>
public partial class KdsView : UserControl
{
    public KdsView()
    {
        // Builds the controls from KdsView.axaml; without it the view stays empty.
        InitializeComponent();
    }
}
