/*
 * Avalonia user control whose constructor only loads its paired markup.
 */
using Avalonia.Controls;
namespace Lorbenia.Desktop.Views;
public partial class TransferFormView : UserControl
{
    public TransferFormView()
    {
        // Must run before any named child control is accessed.
        InitializeComponent();
    }
}
