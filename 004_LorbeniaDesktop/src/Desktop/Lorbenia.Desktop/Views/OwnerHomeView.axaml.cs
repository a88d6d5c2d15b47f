/*
 * Code-behind whose only work is its constructor loading the view's Avalonia markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Lorbenia.Desktop.Views;

public partial class OwnerHomeView : UserControl
{
    public OwnerHomeView() => InitializeComponent();
}
