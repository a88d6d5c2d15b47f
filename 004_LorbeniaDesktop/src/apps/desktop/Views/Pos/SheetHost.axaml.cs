/*
 * Builds a product sheet's controls in code rather than XAML. Each control binds to a property
 * resolved from the DataContext at runtime: name, modifier groups, note, quantity, error and
 * total. BuildSheet stacks the sections, and BuildStepButton makes the two quantity buttons.
 * Localize and Apply turn markup-extension results into either bindings or fixed values, using the
 * caller's service provider.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Lorbenia.Desktop.Infrastructure;
using Lorbenia.Desktop.ViewModels;

namespace Lorbenia.Desktop.Views.Pos;

public partial class SheetHost : UserControl
{
    /// <summary>
    /// The service provider is passed down to every helper so that markup extensions can look up
    /// resources outside XAML parsing.
    /// </summary>
    private static Control BuildSheet(IServiceProvider services)
    {
        var root = new StackPanel { Spacing = 16 };

        var title = new TextBlock
        {
            Margin = new Thickness(0, 0, 40, 0),
            TextWrapping = TextWrapping.Wrap,
        };
        title.Classes.Add("h2");
        title.Bind(TextBlock.TextProperty, new Binding("Name"));
        root.Children.Add(title);

        // modifier groups
        var groups = new ItemsControl();
        groups.Bind(ItemsControl.ItemsSourceProperty, new Binding("ModGroups"));
        // Each modifier group gets its own freshly built control. The template ignores both of its
        // parameters, so all of the group's layout comes from BuildModGroup and the bindings
        // inside it.
        groups.ItemTemplate = new FuncDataTemplate<ModGroupView>((_, _) => BuildModGroup(services));
        // Capping the scroller at 420 keeps a long list of groups from pushing the note, stepper
        // and add button off screen.
        root.Children.Add(new ScrollViewer
        {
            MaxHeight = 420,
            Content = groups,
        });

        // kitchen note
        var note = new TextBox { MaxLength = 200 };
        note.Bind(TextBox.TextProperty, new Binding("Note"));
        Localize(note, TextBox.PlaceholderTextProperty, "pos.kitchen.note", services);
        root.Children.Add(note);

        // quantity stepper
        var stepper = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto") };

        var qtyLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        qtyLabel.Classes.Add("h3");
        Localize(qtyLabel, TextBlock.TextProperty, "pos.qty", services);
        stepper.Children.Add(qtyLabel);

        // Both step buttons send their step to AdjustQtyCommand as a string, here "-1" for
        // decrease.
        stepper.Children.Add(BuildStepButton(1, "-1", "a11y.decrease", "Icon.Minus", services));

        var quantity = new TextBlock
        {
            MinWidth = 48,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeight.Bold,
            FontSize = 16,
        };
        Grid.SetColumn(quantity, 2);
        quantity.Bind(TextBlock.TextProperty, new Binding("Quantity"));
        stepper.Children.Add(quantity);

        stepper.Children.Add(BuildStepButton(3, "1", "a11y.increase", "Icon.Plus", services));
        root.Children.Add(stepper);

        // inline validation error
        var error = new TextBlock();
        error.Classes.Add("error");
        error.Bind(TextBlock.TextProperty, new Binding("Error"));
        // The error line is hidden unless HasError is true, so an empty error takes up no space.
        error.Bind(Visual.IsVisibleProperty, new Binding("HasError"));
        root.Children.Add(error);

        // add to sheet — the sheet's primary action
        var add = new Button();
        EnterKey.SetDefault(add, true);
        add.Classes.Add("primary");
        add.Classes.Add("lg");
        add.Classes.Add("block");
        add.Bind(Button.CommandProperty, new Binding("AddToSheetCommand"));
        add.Bind(ContentControl.ContentProperty, new Binding("TotalLabel"));
        root.Children.Add(add);

        return root;
    }

    /// <summary>
    /// column places the button in the stepper grid, and labelKey drives both the tooltip and the
    /// automation name.
    /// </summary>
    private static Button BuildStepButton(int column, string parameter, string labelKey, string iconKey, IServiceProvider services)
    {
        var button = new Button
        {
            Width = 40,
            Height = 40,
            CommandParameter = parameter,
        };
        Grid.SetColumn(button, column);
        button.Classes.Add("step");
        button.Bind(Button.CommandProperty, new Binding("AdjustQtyCommand"));
        Localize(button, ToolTip.TipProperty, labelKey, services);
        Localize(button, AutomationProperties.NameProperty, labelKey, services);

        var icon = new PathIcon { Width = 12, Height = 12 };
        Apply(icon, PathIcon.DataProperty, new StaticResourceExtension(iconKey).ProvideValue(services));
        button.Content = icon;
        return button;
    }

    private static void Localize(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider services)
    {
        Apply(target, property, new T(key).ProvideValue(services));
    }

    /// <summary>
    /// A markup extension may return either a binding or a plain value. A binding must go through
    /// Bind to stay live, while anything else, including null, is set once with SetValue.
    /// </summary>
    private static void Apply(AvaloniaObject target, AvaloniaProperty property, object? value)
    {
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }
}
