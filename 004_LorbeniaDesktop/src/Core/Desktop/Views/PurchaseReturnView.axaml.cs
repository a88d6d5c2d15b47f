/*
 * Avalonia user control whose layout is loaded from its paired markup file.
 */
using Avalonia.Controls;

namespace Lorbenia.Desktop.Views;

public partial class PurchaseReturnView : UserControl
{
    public PurchaseReturnView()
    {
        InitializeComponent();
    }
}
