/*
 * Avalonia user control whose constructor loads its paired markup layout.
 */
using Avalonia.Controls;

namespace Lorbenia.Desktop.Views;

public partial class TakeFormView : UserControl
{
    public TakeFormView()
    {
        InitializeComponent();
    }
}
