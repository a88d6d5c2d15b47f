using Avalonia.Controls;

namespace Lorbenia.Desktop.Views;

// A row of PIN dots above a three-column numeric keypad. The clear and back
// keys show only an icon, so each carries a tooltip and an accessible name.
public partial class PinPad : UserControl
{
    /// <summary>
    /// Builds the dots and keypad from the axaml; without it the control is empty.
    /// </summary>
    public PinPad() => InitializeComponent();
}
