/*
 * Avalonia user control whose only logic is loading its markup layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Lorbenia.Desktop.Views;

public partial class HomeView : UserControl
{
    /// <summary>
    /// Controls named in the markup exist only after this call.
    /// </summary>
    public HomeView() => InitializeComponent();
}
