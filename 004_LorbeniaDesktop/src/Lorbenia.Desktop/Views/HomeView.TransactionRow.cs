/*
 * Builds one transaction list row in code as a three-column grid: a receipt icon tile, a stack
 * with reference and time, and a right-aligned stack with total and item count. Every text comes
 * from bindings to Ref, Time, Total, Items and Void on the DataContext the row inherits, so it
 * shows data only once that context is set.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace Lorbenia.Desktop.Views;

public partial class HomeView : UserControl
{
    private Control BuildTransactionRow()
    {
        // The star middle column takes the leftover width, so a long reference is trimmed instead
        // of pushing the amounts out.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(0, 6, 0, 6)
        };

        var tile = new Border();
        tile.Classes.Add("minitile");
        // If the resource is missing or not a Geometry, the as cast gives null and the icon stays
        // empty.
        var icon = new PathIcon
        {
            Data = this.FindResource("Icon.Receipt") as Geometry,
            Width = 15,
            Height = 15
        };
        tile.Child = icon;
        row.Children.Add(tile);

        var info = new StackPanel
        {
            Margin = new Thickness(12, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(info, 1);

        // Prefix trimming drops leading characters, keeping the end of the reference visible.
        var reference = new TextBlock
        {
            TextTrimming = TextTrimming.PrefixCharacterEllipsis,
            FontSize = 13
        };
        reference.Classes.Add("strong");
        reference.Classes.Add("trim");
        reference.Bind(TextBlock.TextProperty, new Binding("Ref"));
        info.Children.Add(reference);

        var time = new TextBlock();
        time.Classes.Add("caption");
        time.Bind(TextBlock.TextProperty, new Binding("Time"));
        info.Children.Add(time);
        row.Children.Add(info);

        var amounts = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(amounts, 2);

        var total = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Right
        };
        total.Bind(TextBlock.TextProperty, new Binding("Total"));
        total.Classes.Add("strong");
        total.Classes.Add("num");
        // Adds the strike class while Void is true and removes it otherwise.
        total.BindClass("strike", new Binding("Void"), null);
        amounts.Children.Add(total);

        var payment = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Right
        };
        payment.Classes.Add("caption");
        payment.Bind(TextBlock.TextProperty, new Binding("Items"));
        amounts.Children.Add(payment);
        row.Children.Add(amounts);

        return row;
    }
}
