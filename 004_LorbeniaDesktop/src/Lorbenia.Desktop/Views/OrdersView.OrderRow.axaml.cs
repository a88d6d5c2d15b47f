/*
 * Builds the visual row for one order in code, tying each piece to the row's data context through
 * bindings by property name instead of fixed values. BuildOrderRow lays out a three-column grid:
 * an icon tile, a stretching text column and a right-aligned total column. No value is read at
 * build time, so the row shows whatever item becomes its data context. ApplyTranslated supplies
 * the single localized label.
 */
using System.Timers;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Lorbenia.Core.Entities;
using Lorbenia.Core.Helpers;
using Lorbenia.Desktop.Infrastructure;
using Lorbenia.Desktop.Infrastructure.Printing;
using Lorbenia.Desktop.ViewModels;

namespace Lorbenia.Desktop.Views;

public partial class OrdersView : UserControl
{
    // One order row: icon tile, title with caption, and the total with a "paid" chip.
    internal Control BuildOrderRow()
    {
        // The outer columns size to their content and the middle one takes the remaining width,
        // which lets a long customer name trim with an ellipsis instead of pushing the total
        // aside.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        // Assistive tools read the order number as the row's name.
        row.Bind(AutomationProperties.NameProperty, new Binding("OrderNumber"));

        var iconTile = new Border();
        iconTile.Classes.Add("minitile");
        iconTile.Child = new PathIcon
        {
            Data = this.FindResource("Icon.ShoppingBasket") as Geometry,
            Width = 15,
            Height = 15
        };
        row.Children.Add(iconTile);

        var info = new StackPanel
        {
            Margin = new Thickness(12, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 1
        };
        Grid.SetColumn(info, 1);

        var title = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        title.Classes.Add("strong");
        title.Classes.Add("trim");
        title.Bind(TextBlock.TextProperty, new Binding("CustomerName"));
        info.Children.Add(title);

        var caption = new TextBlock();
        caption.Classes.Add("caption");
        var numberRun = new Run();
        numberRun.Bind(Run.TextProperty, new Binding("OrderNumber"));
        // The caption reads as the order number, a dot separator, then the created-at text, with
        // each run bound separately.
        caption.Inlines!.Add(numberRun);
        caption.Inlines.Add(" ");
        caption.Inlines.Add(new Run(" · "));
        caption.Inlines.Add(" ");
        var dateRun = new Run();
        dateRun.Bind(Run.TextProperty, new Binding("CreatedAtText"));
        caption.Inlines.Add(dateRun);
        info.Children.Add(caption);
        row.Children.Add(info);

        var summary = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 3
        };
        Grid.SetColumn(summary, 2);

        var total = new TextBlock { HorizontalAlignment = HorizontalAlignment.Right };
        total.Classes.Add("strong");
        total.Classes.Add("num");
        total.Bind(TextBlock.TextProperty, new Binding("TotalText"));
        summary.Children.Add(total);

        var paidChip = new Border
        {
            Padding = new Thickness(8, 1, 8, 1),
            HorizontalAlignment = HorizontalAlignment.Right
        };
        paidChip.Classes.Add("chip");
        paidChip.Classes.Add("success");
        // The chip shows only while IsPaid is true; the total above stays visible either way.
        paidChip.Bind(Visual.IsVisibleProperty, new Binding("IsPaid"));

        var paidText = new TextBlock { FontSize = 11 };
        ApplyTranslated(paidText, "orders.payment.paid");
        paidChip.Child = paidText;
        summary.Children.Add(paidChip);
        row.Children.Add(summary);

        return row;
    }

    private static void ApplyTranslated(TextBlock target, string key)
    {
        // ProvideValue receives null in place of a service provider. A binding result is bound to
        // the text; anything else is set once as its string form, and a null result leaves the
        // text null.
        var value = new T(key).ProvideValue(null!);
        if (value is IBinding binding)
            target.Bind(TextBlock.TextProperty, binding);
        else
            target.Text = value?.ToString();
    }
}
