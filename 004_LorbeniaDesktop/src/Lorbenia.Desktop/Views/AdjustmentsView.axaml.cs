/*
 * Avalonia user control whose layout is defined in its paired XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Lorbenia.Desktop.ViewModels;

namespace Lorbenia.Desktop.Views;

public partial class AdjustmentsView : UserControl
{
    /// <summary>
    /// InitializeComponent builds the control tree from that markup.
    /// </summary>
    public AdjustmentsView() => InitializeComponent();
}
