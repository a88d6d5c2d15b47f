using Avalonia.Controls;

namespace Lorbenia.Desktop.Views;

// Static card asking the user to read and accept the user agreement.
public partial class EulaView : UserControl
{
    /// <summary>
    /// Loads the paired XAML markup; without it the card shows nothing.
    /// </summary>
    public EulaView() => InitializeComponent();
}
