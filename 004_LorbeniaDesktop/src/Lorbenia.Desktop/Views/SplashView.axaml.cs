/*
 * Code-behind for an Avalonia user control whose constructor only loads its markup.
 */
using Avalonia.Controls;

namespace Lorbenia.Desktop.Views;

public partial class SplashView : UserControl
{
    public SplashView()
    {
        // Builds the controls declared in the paired XAML; without this call the view shows
        // nothing.
        InitializeComponent();
    }
}
