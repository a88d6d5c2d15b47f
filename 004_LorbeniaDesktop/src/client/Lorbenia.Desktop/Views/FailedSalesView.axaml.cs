/*
 * Code-behind for an Avalonia user control whose layout comes from its paired markup.
 */
using Avalonia.Controls;

namespace Lorbenia.Desktop.Views;

public partial class FailedSalesView : UserControl
{
    /// <summary>
    /// Builds the control tree declared in the markup.
    /// </summary>
    public FailedSalesView() => InitializeComponent();
}
