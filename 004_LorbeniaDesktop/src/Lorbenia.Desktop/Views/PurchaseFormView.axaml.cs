/*
 * Loads the purchase form's markup, and once loaded, hooks each combo box in the logical tree so
 * that every change to its item list queues a callback that clears and then rebinds its selected
 * value.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Threading;
using Lorbenia.Core.Stock;
using Lorbenia.Desktop.ViewModels;
namespace Lorbenia.Desktop.Views;
public partial class PurchaseFormView : UserControl
{
    public PurchaseFormView()
    {
        InitializeComponent(true);
        // The supplier and store lists arrive after their values: each picker takes its value again once its list changes.
        Loaded += (_, _) =>
        {
            foreach (var box in this.GetLogicalDescendants().OfType<ComboBox>())
                box.Items.CollectionChanged += (_, _) => Dispatcher.UIThread.Post(() =>
                {
                    // Boxes without a SelectedValue binding are left untouched.
                    if (BindingOperations.GetBindingExpressionBase(box, SelectingItemsControl.SelectedValueProperty) is not { } binding) return;
                    // Clearing first means the following UpdateTarget writes the bound value
                    // afresh.
                    box.SetCurrentValue(SelectingItemsControl.SelectedValueProperty, null);
                    binding.UpdateTarget();
                });
        };
    }
}
