/*
 * Builds, in code, the content the sheet host shows for a tab: one held-order row, or a
 * FailedSalesView for any other tab. Each row's labels and total bind to Title, Summary and
 * TotalText on the row's data context. Its drop and recall buttons bind to DropCommand and
 * RecallCommand on the data context of the nearest ItemsControl ancestor, so one command object
 * serves every row. Localized text comes back as either a binding or a plain value, and SetOrBind
 * applies whichever it gets.
 */
namespace Lorbenia.Desktop.Views.Pos;

using System;
using Lorbenia.Desktop.Infrastructure;
using Lorbenia.Desktop.ViewModels;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

/// <summary>
/// Sheet host — renders the open tab's CONTENT: held tabs → the held-order list (one row per held
/// order with drop and recall actions); every other tab → the <see cref="FailedSalesView"/>.
/// </summary>
public partial class SheetHost : UserControl
{
    /// <summary>One held-order row: labels, total, then the drop and recall actions.</summary>
    internal static Control BuildHeldOrderRow(IServiceProvider services)
    {
        var row = new Border();
        row.Classes.Add("rule");

        // The star column gives the labels whatever width is left, while the two Auto columns size
        // to the total and the actions; labels sits in column 0 by default.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
        row.Child = grid;

        var labels = new StackPanel();
        grid.Children.Add(labels);

        var title = new TextBlock { FontWeight = FontWeight.SemiBold };
        labels.Children.Add(title);
        title.Bind(TextBlock.TextProperty, new Binding("Title"));

        var caption = new TextBlock();
        labels.Children.Add(caption);
        caption.Classes.Add("caption");
        caption.Bind(TextBlock.TextProperty, new Binding("Summary"));

        var total = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 12, 0),
        };
        grid.Children.Add(total);
        Grid.SetColumn(total, 1);
        total.Bind(TextBlock.TextProperty, new Binding("TotalText"));

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        grid.Children.Add(actions);
        Grid.SetColumn(actions, 2);

        var drop = new Button();
        actions.Children.Add(drop);
        drop.Classes.Add("ghost");
        drop.Classes.Add("icon");
        drop.Bind(Button.CommandProperty, HeldSheetCommand("DropCommand"));
        // An empty Binding passes the row's own data context as the command parameter, so the
        // shared ancestor command knows which held order was clicked.
        drop.Bind(Button.CommandParameterProperty, new Binding());
        // The same key feeds both the tooltip and the automation name, so sighted and
        // screen-reader users get identical wording.
        SetOrBind(drop, ToolTip.TipProperty, Localize("a11y.held.drop", services));
        SetOrBind(drop, AutomationProperties.NameProperty, Localize("a11y.held.drop", services));

        var trash = new PathIcon { Width = 14, Height = 14 };
        object? trashData = null;
        // If there is no current application or the resource is missing, trashData stays null and
        // the icon renders with no geometry.
        Application.Current?.TryFindResource("Icon.TrashBin", out trashData);
        trash.Data = trashData as Geometry;
        drop.Content = trash;

        var recall = new Button();
        actions.Children.Add(recall);
        recall.Classes.Add("primary");
        recall.Bind(Button.CommandProperty, HeldSheetCommand("RecallCommand"));
        recall.Bind(Button.CommandParameterProperty, new Binding());
        SetOrBind(recall, ContentControl.ContentProperty, Localize("pos.recall", services));

        return row;
    }

    /// <summary>Content for every tab that isn't the held list.</summary>
    internal static Control BuildFailedSales(IServiceProvider services) => new FailedSalesView();

    // Command on the HeldSheet that is the DataContext of the enclosing ItemsControl.
    private static Binding HeldSheetCommand(string command) =>
        new Binding("DataContext." + command)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) },
        };

    /// <summary>
    /// The value is returned unchanged for SetOrBind to handle, since it may be a binding or a
    /// plain object.
    /// </summary>
    private static object? Localize(string key, IServiceProvider services) => new T(key).ProvideValue(services);

    private static void SetOrBind(AvaloniaObject target, AvaloniaProperty property, object? value)
    {
        // A BindingBase is attached so the property tracks its source; anything else, including
        // null, is set once as a local value.
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }
}
