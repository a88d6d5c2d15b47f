/*
 * Avalonia user control whose constructor builds its layout by calling InitializeComponent.
 */
using Avalonia.Controls;

namespace Lorbenia.Desktop.Views;

public partial class AdjustmentFormView : UserControl
{
    public AdjustmentFormView()
    {
        InitializeComponent();
    }
}
