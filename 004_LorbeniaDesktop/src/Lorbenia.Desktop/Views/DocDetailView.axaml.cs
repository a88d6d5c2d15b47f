/*
 * Avalonia user control whose visual layout is defined in XAML.
 */
using Avalonia.Controls;

namespace Lorbenia.Desktop.Views;

public partial class DocDetailView : UserControl
{
    public DocDetailView()
    {
        // Loads the XAML layout; named elements exist afterwards.
        InitializeComponent();
    }
}
