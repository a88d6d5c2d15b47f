/*
 * Builds the home screen's tile layout in code rather than markup. TilesPanelTemplate lays items
 * out in a three-column UniformGrid. TileTemplate turns each item into a clickable Button whose
 * parts bind to the item's Label, Key, Fill, Icon, HasBadge, Badge, Soon and Hint properties.
 * Clicking a tile runs GoCommand from the enclosing ItemsControl's DataContext, passing the item's
 * Key. Both templates are static, so every tile comes from the same factory.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Lorbenia.Desktop.Infrastructure;

namespace Lorbenia.Desktop.Views;

public partial class HomeView : UserControl
{
    internal static readonly ITemplate<Panel?> TilesPanelTemplate = new FuncTemplate<Panel?>(BuildTilesPanel);

    /// <summary>
    /// The factory ignores the data item; each tile gets its values through bindings against its
    /// own DataContext.
    /// </summary>
    internal static readonly IDataTemplate TileTemplate = new FuncDataTemplate<object>((_, _) => BuildTile());

    public HomeView()
    {
        XamlCreate(null!, this);
    }

    private static Panel BuildTilesPanel()
    {
        return new UniformGrid
        {
            Columns = 3,
            ColumnSpacing = 14,
            RowSpacing = 14
        };
    }

    private static Control BuildTile()
    {
        var tile = new Button();
        tile.Classes.Add("apptile");
        tile.Bind(AutomationProperties.NameProperty, new Binding("Label"));
        // The tile's DataContext is the item, so the command is looked up on the nearest
        // ItemsControl ancestor's DataContext instead; the item supplies only the Key parameter.
        tile.Bind(Button.CommandProperty, new Binding("DataContext.GoCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        });
        tile.Bind(Button.CommandParameterProperty, new Binding("Key"));

        var layout = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*,Auto,Auto")
        };
        tile.Content = layout;

        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
        };
        layout.Children.Add(header);

        var iconBorder = new Border();
        iconBorder.Classes.Add("appicon");
        iconBorder.Bind(Border.BackgroundProperty, new Binding("Fill"));
        var icon = new PathIcon();
        icon.Bind(PathIcon.DataProperty, new Binding("Icon"));
        iconBorder.Child = icon;
        header.Children.Add(iconBorder);

        var countBorder = new Border
        {
            VerticalAlignment = VerticalAlignment.Top
        };
        // The count and the chip share column 2, so they overlap; which one appears depends on
        // HasBadge and Soon.
        Grid.SetColumn(countBorder, 2);
        countBorder.Classes.Add("count");
        countBorder.Bind(Visual.IsVisibleProperty, new Binding("HasBadge"));
        var countText = new TextBlock();
        countText.Bind(TextBlock.TextProperty, new Binding("Badge"));
        countBorder.Child = countText;
        header.Children.Add(countBorder);

        var chipBorder = new Border
        {
            VerticalAlignment = VerticalAlignment.Top
        };
        Grid.SetColumn(chipBorder, 2);
        chipBorder.Classes.Add("chip");
        chipBorder.Bind(Visual.IsVisibleProperty, new Binding("Soon"));
        var chipText = new TextBlock();
        // The value may come back as a binding or as plain text, and each case is applied
        // differently below.
        var pending = new T("pending.soon").ProvideValue(null!);
        if (pending is BindingBase pendingBinding)
            chipText.Bind(TextBlock.TextProperty, pendingBinding);
        else
            chipText.Text = pending as string;
        // A dynamic resource keeps the colour in step if the BkMuted resource changes at run time.
        chipText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("BkMuted"));
        chipBorder.Child = chipText;
        header.Children.Add(chipBorder);

        var title = new TextBlock();
        Grid.SetRow(title, 2);
        title.Classes.Add("h3");
        title.Bind(TextBlock.TextProperty, new Binding("Label"));
        layout.Children.Add(title);

        var caption = new TextBlock
        {
            Margin = new Thickness(0, 2, 0, 0)
        };
        Grid.SetRow(caption, 3);
        caption.Classes.Add("caption");
        caption.Bind(TextBlock.TextProperty, new Binding("Hint"));
        layout.Children.Add(caption);

        return tile;
    }
}
