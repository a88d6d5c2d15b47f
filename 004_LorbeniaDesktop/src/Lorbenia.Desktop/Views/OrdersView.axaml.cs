/*
 * Builds in code the visual for one order line, with product details on the left and the bound
 * Total on the right, every value read through bindings on the row's data context. The
 * serial-number panel appears only when Numbered is true. Its button runs PickSerialsCommand from
 * the data context of the nearest enclosing UserControl and passes the row itself as the
 * parameter. The panel title is localized through the T extension, resolved with the supplied
 * service provider.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Lorbenia.Desktop.Infrastructure;

namespace Lorbenia.Desktop.Views;

/// <summary>
/// Halaman riwayat pesanan. Tiap baris pesanan punya panel nomor seri
/// yang menandai seri yang belum lengkap beserta tombol untuk mengisinya.
/// </summary>
public partial class OrdersView : UserControl
{
    /// <summary>
    /// The services argument is needed to resolve the localized title and is also handed to every
    /// modifier-note template.
    /// </summary>
    private static Control BuildOrderLine(IServiceProvider services)
    {
        var line = new Border();
        line.Classes.Add("line");

        // The star column takes the remaining width so the details can wrap, while the auto column
        // is only as wide as the subtotal.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
            },
        };
        line.Child = grid;

        var details = new StackPanel { Spacing = 2 };
        grid.Children.Add(details);

        var productName = new TextBlock { TextWrapping = TextWrapping.Wrap };
        productName.Classes.Add("strong");
        productName.Bind(TextBlock.TextProperty, new Binding("Name"));
        details.Children.Add(productName);

        var quantityLine = new TextBlock();
        quantityLine.Classes.Add("caption");
        quantityLine.Classes.Add("num");
        var quantityRun = new Run();
        quantityRun.Bind(Run.TextProperty, new Binding("Qty"));
        // Qty and Unit are separate runs so each can be bound on its own, with spaces and " × "
        // placed between them in the same text block.
        quantityLine.Inlines!.Add(quantityRun);
        quantityLine.Inlines.Add(" ");
        quantityLine.Inlines.Add(new Run(" × "));
        quantityLine.Inlines.Add(" ");
        var priceRun = new Run();
        priceRun.Bind(Run.TextProperty, new Binding("Unit"));
        quantityLine.Inlines.Add(priceRun);
        details.Children.Add(quantityLine);

        var notes = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<string>((_, _) => (Control)OrderLineTemplates.ModifierNote(services)),
        };
        notes.Bind(ItemsControl.ItemsSourceProperty, new Binding("Mods"));
        notes.Bind(IsVisibleProperty, new Binding("HasMods"));
        details.Children.Add(notes);

        var serialPanel = new Border
        {
            Padding = new Avalonia.Thickness(12, 10, 12, 10),
            Margin = new Avalonia.Thickness(0, 6, 0, 0),
        };
        serialPanel.Classes.Add("inset");
        serialPanel.Bind(IsVisibleProperty, new Binding("Numbered"));
        details.Children.Add(serialPanel);

        var serialStack = new StackPanel { Spacing = 6 };
        serialPanel.Child = serialStack;

        var serialTitle = new TextBlock { TextWrapping = TextWrapping.Wrap };
        serialTitle.Classes.Add("label");
        // ProvideValue can return either a binding or a plain string, and both cases are handled.
        // Any other result leaves the title null.
        var title = new T("orders.serial.title").ProvideValue(services);
        if (title is BindingBase titleBinding)
            serialTitle.Bind(TextBlock.TextProperty, titleBinding);
        else
            serialTitle.Text = title as string;
        serialStack.Children.Add(serialTitle);

        var serialSummary = new TextBlock { TextWrapping = TextWrapping.Wrap };
        serialSummary.Classes.Add("caption");
        serialSummary.Bind(TextBlock.TextProperty, new Binding("SerialText"));
        serialSummary.Bind(IsVisibleProperty, new Binding("HasSerials"));
        serialStack.Children.Add(serialSummary);

        var serialWarning = new TextBlock { TextWrapping = TextWrapping.Wrap };
        serialWarning.Classes.Add("caption");
        serialWarning.Classes.Add("warn");
        serialWarning.Bind(TextBlock.TextProperty, new Binding("PendingText"));
        // This warning has no visibility binding, so it stays in the layout whenever the panel is
        // shown, even if PendingText is empty.
        serialStack.Children.Add(serialWarning);

        var serialButton = new Button { HorizontalAlignment = HorizontalAlignment.Left };
        serialButton.Classes.Add("secondary");
        serialButton.Bind(IsVisibleProperty, new Binding("HasPending"));
        // The row's own data context is the line item, so the command is looked up on the nearest
        // UserControl ancestor's data context instead.
        serialButton.Bind(Button.CommandProperty, new Binding("DataContext.PickSerialsCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl),
            },
        });
        // A pathless binding passes the whole line item as the command parameter.
        serialButton.Bind(Button.CommandParameterProperty, new Binding());
        serialButton.Bind(ContentControl.ContentProperty, new Binding("PickText"));
        serialStack.Children.Add(serialButton);

        var subtotal = new TextBlock();
        // Column 1 is the auto-sized column, which keeps the subtotal right-aligned beside the
        // details.
        Grid.SetColumn(subtotal, 1);
        subtotal.Classes.Add("strong");
        subtotal.Classes.Add("num");
        subtotal.Bind(TextBlock.TextProperty, new Binding("Total"));
        grid.Children.Add(subtotal);

        return line;
    }
}
