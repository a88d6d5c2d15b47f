/*
 * Code-behind for the finish page view, whose constructor loads the page's XAML markup.
 */
using Avalonia.Controls;

namespace Lorbenia.Installer.Views;

public partial class FinishPage : UserControl
{
    public FinishPage() => InitializeComponent();
}
