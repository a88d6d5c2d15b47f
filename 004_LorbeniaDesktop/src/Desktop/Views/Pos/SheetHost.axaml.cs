/*
 * Builds the controls of a point-of-sale sheet in code: a wrapping panel, toggle-style chip
 * buttons, and a customer sheet with a search box, a walk-in button and a scrollable customer
 * list. Every control gets its data from bindings to property names on its data context, so the
 * view model in use must expose those names. Localized text goes through SetTranslated.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Lorbenia.Core.Pos;
using Lorbenia.Desktop.Infrastructure;
using Lorbenia.Desktop.ViewModels;

namespace Lorbenia.Desktop.Views.Pos;

public partial class SheetHost : UserControl
{
    private static Panel BuildChipPanel()
    {
        var panel = new WrapPanel();
        // Template priority leaves room for a local value set later to override this spacing.
        panel.SetValue(WrapPanel.ItemSpacingProperty, 8.0, BindingPriority.Template);
        panel.SetValue(WrapPanel.LineSpacingProperty, 8.0, BindingPriority.Template);
        return panel;
    }

    private static Control BuildChipButton()
    {
        var button = new Button();
        button.Classes.Add("chipbtn");
        // The chip carries the "on" style class only while its item's IsSelected is true.
        button.BindClass("on", new Binding("IsSelected"), null);
        button.Bind(ContentControl.ContentProperty, new Binding("Label"));
        // The button's data context is the chip item, so the command is looked up on the nearest
        // ItemsControl ancestor's data context instead.
        button.Bind(Button.CommandProperty, new Binding($"DataContext.{nameof(LineSheet.ToggleOptionCommand)}")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        });
        // The item's Id goes to the toggle command as its parameter.
        button.Bind(Button.CommandParameterProperty, new Binding("Id"));
        return button;
    }

    private static Control BuildCustomerSheet(IServiceProvider services)
    {
        var panel = new StackPanel { Spacing = 14.0 };

        var title = new TextBlock();
        title.Classes.Add("h2");
        SetTranslated(title, TextBlock.TextProperty, "pos.customer", services);
        panel.Children.Add(title);

        var search = new TextBox();
        search.Bind(TextBox.TextProperty, new Binding("CustomerSearch"));
        SetTranslated(search, TextBox.PlaceholderTextProperty, "pos.customer.search", services);
        panel.Children.Add(search);

        var walkIn = new Button();
        walkIn.Classes.Add("secondary");
        walkIn.Classes.Add("block");
        walkIn.Bind(Button.CommandProperty, new Binding("WalkInCommand"));
        SetTranslated(walkIn, ContentControl.ContentProperty, "pos.walkin", services);
        panel.Children.Add(walkIn);

        // The list grows up to 440 units tall and scrolls past that.
        var scroller = new ScrollViewer { MaxHeight = 440.0 };
        var list = new ItemsControl();
        list.Bind(ItemsControl.ItemsSourceProperty, new Binding("Customers"));
        // The row argument is never handed to BuildCustomerRow.
        list.ItemTemplate = new FuncDataTemplate<CustomerRow>((row, scope) => (Control)BuildCustomerRow(services));
        scroller.Content = list;
        panel.Children.Add(scroller);

        return panel;
    }

    private static void SetTranslated(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider services)
    {
        object value = new T(key).ProvideValue(services);
        // Whatever the key yields is bound if it is a binding and assigned directly otherwise.
        if (value is BindingBase binding)
        {
            target.Bind(property, binding);
        }
        else
        {
            target.SetValue(property, value);
        }
    }
}
