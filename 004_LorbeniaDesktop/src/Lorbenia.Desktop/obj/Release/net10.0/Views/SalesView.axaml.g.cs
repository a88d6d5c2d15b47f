using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Lorbenia.Desktop.Views
{
    public partial class SalesView : UserControl
    {
        private Control BuildSaleRow()
        {
            var row = new Border();
            row.Bind(AutomationProperties.NameProperty, new Binding("Ref"));

            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
            row.Child = grid;

            var tile = new Border();
            tile.Classes.Add("minitile");
            tile.Child = new PathIcon
            {
                Data = this.FindResource("Icon.Receipt") as Geometry,
                Width = 15,
                Height = 15
            };
            grid.Children.Add(tile);

            var details = new StackPanel
            {
                Margin = new Thickness(12, 0, 12, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 1
            };
            Grid.SetColumn(details, 1);
            grid.Children.Add(details);

            var title = new TextBlock();
            title.Classes.Add("strong");
            title.Classes.Add("trim");
            title.Bind(TextBlock.TextProperty, new Binding("Ref"));
            title.TextTrimming = TextTrimming.PrefixCharacterEllipsis;
            title.FontSize = 13;
            details.Children.Add(title);

            var caption = new TextBlock();
            caption.Classes.Add("caption");
            var inlines = caption.Inlines;

            var time = new Run();
            time.Bind(Run.TextProperty, new Binding("Time"));
            inlines.Add(time);
            inlines.Add(" ");
            inlines.Add(new Run { Text = " · " });
            inlines.Add(" ");

            var material = new Run();
            material.Bind(Run.TextProperty, new Binding("Items"));
            inlines.Add(material);
            inlines.Add(" ");
            inlines.Add(new Run { Text = " · " });
            inlines.Add(" ");

            var client = new Run();
            client.Bind(Run.TextProperty, new Binding("Method"));
            inlines.Add(client);
            details.Children.Add(caption);

            var amount = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 3
            };
            Grid.SetColumn(amount, 2);
            grid.Children.Add(amount);

            var total = new TextBlock();
            total.Classes.Add("strong");
            total.Classes.Add("num");
            total.BindClass("strike", new Binding("Reversed"), null);
            total.Bind(TextBlock.TextProperty, new Binding("Total"));
            total.HorizontalAlignment = HorizontalAlignment.Right;
            amount.Children.Add(total);

            var chip = new Border();
            chip.Classes.Add("chip");
            chip.Classes.Add("danger");
            chip.Padding = new Thickness(8, 1, 8, 1);
            chip.HorizontalAlignment = HorizontalAlignment.Right;
            chip.Bind(Visual.IsVisibleProperty, new Binding("Reversed"));

            var label = new TextBlock { FontSize = 11 };
            label.Bind(TextBlock.TextProperty, new Binding("StatusLabel"));
            chip.Child = label;
            amount.Children.Add(chip);

            return row;
        }
    }
}
