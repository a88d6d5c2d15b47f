/*
 * Avalonia user control whose constructor loads the layout defined in its markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Lorbenia.Driver.Views;

public partial class HomeView : UserControl
{
    public HomeView()
    {
        InitializeComponent();
    }
}
