/*
 * Builds, in code, the Avalonia controls that item templates use when returning items from a sale:
 * a line row with a quantity stepper, a checkbox per serial number, a pick button, and a plain
 * text label. Each builder is static and only sets bindings by property name, so every control
 * takes its values from whatever data item the template receives. The line row uses the serial
 * builder as the template for its nested serial list. The pick button looks up to the enclosing
 * UserControl for its command and passes its own item as the parameter.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Threading;
using Lorbenia.Desktop.Infrastructure;
using Lorbenia.Desktop.ViewModels;

namespace Lorbenia.Desktop.Views;

public partial class SalesView : UserControl
{
    /// <summary>
    /// Column 0 stretches for name and caption, while column 1 sizes to the stepper. Row 1 holds
    /// the serial list across both columns.
    /// </summary>
    private static Control BuildReturnLineItem()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(GridLength.Auto)
            },
            RowDefinitions = new RowDefinitions
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto)
            },
            Margin = new Thickness(0, 4, 0, 4)
        };

        var info = new StackPanel
        {
            Spacing = 1,
            VerticalAlignment = VerticalAlignment.Center
        };
        grid.Children.Add(info);

        var name = new TextBlock();
        info.Children.Add(name);
        name.Classes.Add("strong");
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        name.TextWrapping = TextWrapping.Wrap;
        name.FontSize = 13;

        var detail = new TextBlock();
        info.Children.Add(detail);
        detail.Classes.Add("caption");
        detail.Bind(TextBlock.TextProperty, new Binding("Caption"));
        detail.TextWrapping = TextWrapping.Wrap;

        // Numbered shows the serial list and Free shows the stepper. They are bound separately, so
        // the data decides whether one, both or neither appears.
        var serials = new ItemsControl();
        grid.Children.Add(serials);
        Grid.SetRow(serials, 1);
        Grid.SetColumnSpan(serials, 2);
        serials.Margin = new Thickness(0, 4, 0, 0);
        serials.Bind(ItemsControl.ItemsSourceProperty, new Binding("Serials"));
        serials.Bind(Visual.IsVisibleProperty, new Binding("Numbered"));
        // Each ReturnSerial in Serials gets a fresh checkbox from BuildReturnSerialItem.
        serials.ItemTemplate = new FuncDataTemplate<ReturnSerial>((_, _) => BuildReturnSerialItem());

        var quantity = new StackPanel();
        grid.Children.Add(quantity);
        Grid.SetColumn(quantity, 1);
        quantity.Orientation = Orientation.Horizontal;
        quantity.Spacing = 6;
        quantity.VerticalAlignment = VerticalAlignment.Center;
        quantity.Bind(Visual.IsVisibleProperty, new Binding("Free"));

        var decrease = new Button();
        quantity.Children.Add(decrease);
        decrease.Classes.Add("pill");
        decrease.Classes.Add("small");
        decrease.Bind(Button.CommandProperty, new Binding("LessCommand"));
        decrease.Content = "−";
        // The button shows only a symbol, so the automation name gives screen readers the same
        // label.
        AutomationProperties.SetName(decrease, "−");

        var amount = new TextBlock();
        quantity.Children.Add(amount);
        amount.Classes.Add("strong");
        amount.Classes.Add("num");
        amount.Bind(TextBlock.TextProperty, new Binding("QtyText"));
        // A minimum width keeps the plus button from shifting as QtyText grows, for example from
        // "9" to "10".
        amount.MinWidth = 34;
        amount.TextAlignment = TextAlignment.Center;
        amount.VerticalAlignment = VerticalAlignment.Center;

        var increase = new Button();
        quantity.Children.Add(increase);
        increase.Classes.Add("pill");
        increase.Classes.Add("small");
        increase.Bind(Button.CommandProperty, new Binding("MoreCommand"));
        increase.Content = "+";
        AutomationProperties.SetName(increase, "+");

        return grid;
    }

    private static Control BuildReturnSerialItem()
    {
        var check = new CheckBox();
        // IsChecked binds two-way by default, so ticking the box writes back to On.
        check.Bind(CheckBox.IsCheckedProperty, new Binding("On"));

        var text = new TextBlock();
        check.Content = text;
        text.Bind(TextBlock.TextProperty, new Binding("Number"));
        text.TextWrapping = TextWrapping.Wrap;

        return check;
    }

    private static Control BuildPickButton()
    {
        var button = new Button();
        button.Classes.Add("secondary");
        button.Classes.Add("block");
        button.Margin = new Thickness(0, 0, 0, 6);
        button.Bind(ContentControl.ContentProperty, new Binding("Label"));
        // The item's DataContext is the option itself, so the command is read from the DataContext
        // of the nearest UserControl ancestor.
        button.Bind(Button.CommandProperty, new Binding("DataContext.PickCashSourceCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl)
            }
        });
        // An empty binding passes the whole item as the parameter, which tells the command which
        // option was picked.
        button.Bind(Button.CommandParameterProperty, new Binding());
        return button;
    }

    /// <summary>
    /// Used where an option needs only its Label and no action.
    /// </summary>
    private static Control BuildTextItem()
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("Label"));
        return text;
    }
}
