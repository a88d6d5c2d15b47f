/*
 * Avalonia user control whose content is loaded from its XAML.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Lorbenia.Desktop.Views;

public partial class ProductFormView : UserControl
{
    public ProductFormView()
    {
        // Builds the XAML-defined children into this control.
        AvaloniaXamlLoader.Load(this);
    }
}
