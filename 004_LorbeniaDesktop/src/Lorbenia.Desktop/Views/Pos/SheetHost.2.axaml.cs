/*
 * Builds parts of the point-of-sale sheet in code instead of markup: a bordered label-and-amount
 * summary row, and a variant picker made of a title, a localized hint and a scrollable list of
 * choice buttons. Each part binds by path to whatever DataContext it receives, so the caller's
 * model must expose Label and Amount, or Title, Choices and PickCommand. In the picker, each row
 * takes one VariantChoice as its own DataContext and reaches back to the sheet's model to run the
 * pick command.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Lorbenia.Desktop.Infrastructure;
using Lorbenia.Desktop.ViewModels;
using System;

namespace Lorbenia.Desktop.Views.Pos;

/// <summary>A quick bounded sheet in the POS pane.</summary>
public partial class SheetHost : UserControl
{
    public SheetHost() => InitializeComponent();

    /// <summary>A bordered row with a label on the left and an amount on the right.</summary>
    internal static Control BuildSummaryRow()
    {
        var border = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(12, 8),
            Margin = new Thickness(0, 0, 0, 6)
        };
        // GetResourceObservable keeps the brush tied to the BkStroke resource lookup, so it
        // updates if that resource changes rather than being read once.
        border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("BkStroke"));

        // The star column takes all leftover width, which pushes the Auto-sized amount column to
        // the right edge.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };

        var label = new TextBlock();
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        grid.Children.Add(label);

        var amount = new TextBlock();
        Grid.SetColumn(amount, 1);
        amount.Classes.Add("strong");
        amount.Classes.Add("num");
        amount.Bind(TextBlock.TextProperty, new Binding("Amount"));
        grid.Children.Add(amount);

        border.Child = grid;
        return border;
    }

    /// <summary>The variant picker: a title, a hint and a scrollable list of choices.</summary>
    internal static Control BuildVariantSheet(IServiceProvider services)
    {
        var panel = new StackPanel { Spacing = 14 };

        var title = new TextBlock
        {
            Margin = new Thickness(0, 0, 40, 0),
            TextWrapping = TextWrapping.Wrap
        };
        title.Classes.Add("h2");
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        panel.Children.Add(title);

        var hint = new TextBlock();
        hint.Classes.Add("muted");
        // The T extension is run by hand with the given services; its result may be a binding or a
        // plain value, and both cases are handled below. A null result leaves the hint text null.
        var pick = new T("pos.variant.pick").ProvideValue(services);
        if (pick is BindingBase pickBinding)
            hint.Bind(TextBlock.TextProperty, pickBinding);
        else
            hint.Text = pick?.ToString();
        panel.Children.Add(hint);

        // Capping the height makes a long list of choices scroll inside the sheet instead of
        // growing it.
        var scroller = new ScrollViewer { MaxHeight = 520 };
        var list = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<VariantChoice>((_, _) => BuildVariantChoiceRow())
        };
        list.Bind(ItemsControl.ItemsSourceProperty, new Binding("Choices"));
        scroller.Content = list;
        panel.Children.Add(scroller);

        return panel;
    }

    /// <summary>One choice in the variant picker; clicking it runs the sheet's pick command.</summary>
    private static Control BuildVariantChoiceRow()
    {
        var button = new Button { Margin = new Thickness(0, 0, 0, 8) };
        button.Classes.Add("rowbtn");
        button.Bind(TemplatedControl.BackgroundProperty, button.GetResourceObservable("BkField"));
        // The row's DataContext is the choice itself, so the command is taken from the nearest
        // ancestor ItemsControl, whose DataContext is the sheet's model.
        button.Bind(Button.CommandProperty, new Binding("DataContext.PickCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
        });
        // A path-less Binding passes the whole VariantChoice as the command parameter.
        button.Bind(Button.CommandParameterProperty, new Binding());

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };

        var texts = new StackPanel();

        var name = new TextBlock { FontWeight = FontWeight.SemiBold };
        name.Bind(TextBlock.TextProperty, new Binding("Variant.Name"));
        texts.Children.Add(name);

        var detail = new TextBlock();
        detail.Classes.Add("caption");
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        texts.Children.Add(detail);

        grid.Children.Add(texts);

        var price = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(price, 1);
        price.Bind(TextBlock.ForegroundProperty, price.GetResourceObservable("BkAccentText"));
        price.Bind(TextBlock.TextProperty, new Binding("PriceText"));
        grid.Children.Add(price);

        button.Content = grid;
        return button;
    }
}
