/*
 * Avalonia user control whose constructor loads its paired XAML layout before use.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Lorbenia.Desktop.Views;

public partial class MixCardView : UserControl
{
    public MixCardView()
    {
        InitializeComponent();
    }
}
