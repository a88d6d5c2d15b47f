/*
 * Builds the cart entries for a sales screen in code rather than markup. Each entry becomes a
 * bordered two-column row showing a name, quantity times unit price, an optional list of
 * modifiers, an optional note in the success color and a total on the right. The templates are
 * static fields, so every SalesView instance shares them.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Media;

namespace Lorbenia.Desktop.Views;

public partial class SalesView : UserControl
{
    /// <summary>
    /// Both template arguments are ignored, and each realized item gets a fresh control tree from
    /// BuildCartLine.
    /// </summary>
    private static readonly FuncDataTemplate<object> CartLineTemplate =
        new((_, _) => BuildCartLine());

    private static readonly FuncDataTemplate<string> OptionItemTemplate =
        new((_, _) =>
        {
            var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
            text.Classes.Add("caption");
            // A Binding with no path binds to the data context itself, which here is the string
            // item.
            text.Bind(TextBlock.TextProperty, new Binding());
            return text;
        });

    /// <summary>
    /// Same as the option template, but without wrapping and with a 2-pixel margin above and below.
    /// </summary>
    private static readonly FuncDataTemplate<string> SpacedCaptionTemplate =
        new((_, _) =>
        {
            var text = new TextBlock();
            text.Classes.Add("caption");
            text.Bind(TextBlock.TextProperty, new Binding());
            text.Margin = new Thickness(0, 2, 0, 2);
            return text;
        });

    private static Control BuildCartLine()
    {
        var name = new TextBlock { TextWrapping = TextWrapping.Wrap };
        name.Classes.Add("strong");
        name.Bind(TextBlock.TextProperty, new Binding("Name"));

        var quantityRun = new Run();
        quantityRun.Bind(Run.TextProperty, new Binding("Qty"));
        var priceRun = new Run();
        priceRun.Bind(Run.TextProperty, new Binding("Unit"));

        var amount = new TextBlock();
        amount.Classes.Add("caption");
        amount.Classes.Add("num");
        // Quantity and price are bound Runs inside one text block, so Qty 2 and Unit 3.50 render
        // as "2  ×  3.50".
        amount.Inlines!.Add(quantityRun);
        amount.Inlines.Add(" ");
        amount.Inlines.Add(new Run { Text = " × " });
        amount.Inlines.Add(" ");
        amount.Inlines.Add(priceRun);

        var options = new ItemsControl { ItemTemplate = OptionItemTemplate };
        options.Bind(ItemsControl.ItemsSourceProperty, new Binding("Mods"));
        options.Bind(Visual.IsVisibleProperty, new Binding("HasMods"));

        var promo = new TextBlock();
        promo.Classes.Add("caption");
        promo.Bind(TextBlock.TextProperty, new Binding("Note"));
        promo.Bind(Visual.IsVisibleProperty, new Binding("HasNote"));
        // The foreground follows the BkSuccess resource through an observable, so it updates when
        // that resource changes.
        promo.Bind(TextBlock.ForegroundProperty, promo.GetResourceObservable("BkSuccess"));

        var details = new StackPanel { Spacing = 2 };
        details.Children.Add(name);
        details.Children.Add(amount);
        details.Children.Add(options);
        details.Children.Add(promo);

        var total = new TextBlock();
        // Column 1 is the Auto column, so the total takes only its own width and the details fill
        // the star column.
        Grid.SetColumn(total, 1);
        total.Classes.Add("strong");
        total.Classes.Add("num");
        total.Bind(TextBlock.TextProperty, new Binding("Total"));

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        grid.Children.Add(details);
        grid.Children.Add(total);

        var line = new Border { Child = grid };
        line.Classes.Add("line");
        return line;
    }
}
