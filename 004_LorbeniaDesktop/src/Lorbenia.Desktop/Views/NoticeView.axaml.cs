/*
 * Code-behind for an Avalonia user control; its constructor only loads the markup-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Lorbenia.Desktop.ViewModels;

namespace Lorbenia.Desktop.Views;

public partial class NoticeView : UserControl
{
    public NoticeView()
    {
        // Builds the child controls from the paired AXAML markup.
        InitializeComponent();
    }
}
