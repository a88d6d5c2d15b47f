/*
 * Avalonia user control code-behind whose constructor just loads its XAML-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Lorbenia.Desktop.Infrastructure;

namespace Lorbenia.Desktop.Views;

public partial class TakeCountView : UserControl
{
    public TakeCountView() => InitializeComponent();
}
