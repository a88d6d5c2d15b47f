using Avalonia.Controls;

namespace Lorbenia.Desktop.Views;

/// <summary>The in-app markdown reader. Back returns to the source view;
/// retry refetches. The one custom visual is the .readerbg canvas.</summary>
public partial class ReaderView : UserControl
{
    /// <summary>
    /// Loads the paired .axaml markup; without it the view renders empty.
    /// </summary>
    public ReaderView() => InitializeComponent();
}
