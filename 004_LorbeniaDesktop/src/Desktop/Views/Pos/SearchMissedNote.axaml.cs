/*
 * Avalonia user control whose layout comes entirely from its paired XAML markup.
 */
using Avalonia.Controls;

namespace Lorbenia.Desktop.Views.Pos;

public partial class SearchMissedNote : UserControl
{
    public SearchMissedNote()
    {
        // Without this call, none of the XAML-defined content is built.
        InitializeComponent();
    }
}
