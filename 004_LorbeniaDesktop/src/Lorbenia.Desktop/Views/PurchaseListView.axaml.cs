/*
 * Builds two row layouts in code, one for a purchased item and one for a payment entry, each
 * returned as a fresh root control from a factory that ignores its service provider argument.
 * Every binding has no explicit source, so it reads from the row's DataContext, the item being
 * shown. Style classes set the look, and each layout keeps text in a stretching left column and
 * numbers in a right column sized to its content.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Lorbenia.Desktop.Views;

public partial class PurchaseListView : UserControl
{
    private partial class DetailTemplates
    {
        /// <summary>
        /// Left column stacks the item name, meta line and serials, while the right column shows
        /// the subtotal above a "quantity × cost" caption.
        /// </summary>
        public static object PurchasedLine(IServiceProvider _)
        {
            var border = new Border() { Margin = new Thickness(0, 0, 0, 8) };
            border.Classes.Add("subrow");

            // The "*,Auto" split lets the right column take only what the numbers need, so long
            // names wrap in the remaining width instead of pushing the amounts off the row.
            var grid = new Grid() { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            border.Child = grid;

            var stackPanel = new StackPanel() { Spacing = 2 };
            grid.Children.Add(stackPanel);

            var panel = new TextBlock();
            stackPanel.Children.Add(panel);
            panel.Classes.Add("strong");
            panel.Bind(TextBlock.TextProperty, new Binding("Name"));
            panel.TextWrapping = TextWrapping.Wrap;

            var panel2 = new TextBlock();
            stackPanel.Children.Add(panel2);
            panel2.Classes.Add("caption");
            panel2.Bind(TextBlock.TextProperty, new Binding("Meta"));
            // Meta is shown only while HasMeta is true, and serials follow the same rule through
            // HasSerials.
            panel2.Bind(Visual.IsVisibleProperty, new Binding("HasMeta"));
            panel2.TextWrapping = TextWrapping.Wrap;

            var panel3 = new TextBlock();
            stackPanel.Children.Add(panel3);
            panel3.Classes.Add("caption");
            panel3.Bind(TextBlock.TextProperty, new Binding("Serials"));
            panel3.Bind(Visual.IsVisibleProperty, new Binding("HasSerials"));
            panel3.TextWrapping = TextWrapping.Wrap;

            var p = new StackPanel() { Margin = new Thickness(14, 0, 0, 0), Spacing = 2 };
            Grid.SetColumn(p, 1);
            grid.Children.Add(p);

            var total = new TextBlock();
            p.Children.Add(total);
            total.Classes.Add("strong");
            total.Classes.Add("num");
            total.Bind(TextBlock.TextProperty, new Binding("Subtotal"));
            total.HorizontalAlignment = HorizontalAlignment.Right;

            var detail = new TextBlock();
            p.Children.Add(detail);
            detail.Classes.Add("caption");
            detail.Classes.Add("num");
            detail.HorizontalAlignment = HorizontalAlignment.Right;

            // Three runs form one caption: with Qty 3 and Cost 4.50 it reads "3 × 4.50", and the
            // middle run's text is fixed.
            var quantityRun = new Run();
            quantityRun.Bind(Run.TextProperty, new Binding("Qty"));
            detail.Inlines!.Add(quantityRun);

            detail.Inlines.Add(new Run() { Text = " × " });

            var priceRun = new Run();
            priceRun.Bind(Run.TextProperty, new Binding("Cost"));
            detail.Inlines.Add(priceRun);

            return border;
        }

        /// <summary>
        /// A two-column row with the label wrapping on the left and the value right-aligned by the
        /// Auto column.
        /// </summary>
        public static object PaymentLine(IServiceProvider _)
        {
            var panel = new Grid() { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            panel.Margin = new Thickness(0.0, 3.0, 0.0, 3.0);

            var textBlock = new TextBlock();
            panel.Children.Add(textBlock);
            textBlock.Classes.Add("body");
            textBlock.Bind(TextBlock.TextProperty, new Binding("Label"));
            textBlock.TextWrapping = TextWrapping.Wrap;

            var panel2 = new TextBlock();
            panel.Children.Add(panel2);
            Grid.SetColumn(panel2, 1);
            panel2.Classes.Add("num");
            panel2.Bind(TextBlock.TextProperty, new Binding("Value"));

            return panel;
        }
    }
}
