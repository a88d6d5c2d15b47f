/*
 * Catalog management control that builds its layout, then passes itself to
 * ProductFormView.KeepChoices once loaded.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;

namespace Lorbenia.Desktop.Views;

public partial class CatalogManageView : UserControl
{
    public CatalogManageView()
    {
        InitializeComponent();
        // Deferred to Loaded rather than run in the constructor, so the control is in the visual
        // tree before KeepChoices receives it.
        Loaded += (_, _) => ProductFormView.KeepChoices(this);
    }
}
