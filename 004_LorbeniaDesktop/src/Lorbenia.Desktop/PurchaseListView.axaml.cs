/*
 * Builds the rows of a purchase list in code rather than markup. PurchaseRowTemplate calls
 * BuildPurchaseRow for each item, producing a full-width button whose text, tag chip and amounts
 * are all bound to the item's properties. Clicking the button runs OpenCommand from the data
 * context of the nearest enclosing UserControl. The two detail templates hand their work to
 * DetailTemplates.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Lorbenia.Desktop.Views;

public partial class PurchaseListView : UserControl
{
    /// <summary>
    /// The templates are static fields, so every instance of the view shares them. Each template's
    /// lambda still builds new controls for every item.
    /// </summary>
    public PurchaseListView() => InitializeComponent();

    /// <summary>A purchased line of the detail.</summary>
    public static readonly FuncDataTemplate<object> ItemTemplate = new((_, _) => (Control)DetailTemplates.PurchasedLine(null!));

    /// <summary>A payment or return line of the detail.</summary>
    public static readonly FuncDataTemplate<object> LineTemplate = new((_, _) => (Control)DetailTemplates.PaymentLine(null!));

    /// <summary>Purchase row: the whole row is a ghost button that runs the
    /// list's open command with the row itself as the parameter.</summary>
    public static readonly FuncDataTemplate<object> PurchaseRowTemplate =
        new((_, _) => BuildPurchaseRow());

    /// <summary>
    /// The data item is never passed in. Every value reaches the row through bindings on the item's
    /// data context: NoRef, Supplier, Meta, Tag, Total, Owed and HasOwed.
    /// </summary>
    private static Control BuildPurchaseRow()
    {
        // The command binding walks up to the nearest UserControl ancestor and reads OpenCommand
        // from its DataContext. If another UserControl wraps the row closer in than the list does,
        // the command is looked up there instead. The empty Binding() passes the whole row item as
        // the command parameter.
        return new Button
        {
            Classes = { "ghost", "block" },
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Avalonia.Thickness(12, 10),
            [!Button.CommandProperty] = new Binding("DataContext.OpenCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl),
                },
            },
            [!Button.CommandParameterProperty] = new Binding(),
            Content = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                [!AutomationProperties.NameProperty] = new Binding("NoRef"),
                Children =
                {
                    new StackPanel
                    {
                        // This stack sits in the star column of the "*,Auto,Auto" grid. It gets
                        // only the width left over after the tag chip and the amounts, so its text
                        // is what trims first. The grid's automation name is bound to NoRef, so
                        // assistive tools announce the reference.
                        Spacing = 2,
                        VerticalAlignment = VerticalAlignment.Center,
                        Children =
                        {
                            new TextBlock
                            {
                                // Reference, supplier and meta text are each cut at a character
                                // with an ellipsis rather than wrapping, which keeps every row at
                                // a steady height.
                                Classes = { "strong", "trim" },
                                [!TextBlock.TextProperty] = new Binding("NoRef"),
                                TextTrimming = TextTrimming.CharacterEllipsis,
                            },
                            new TextBlock
                            {
                                Classes = { "caption", "trim" },
                                [!TextBlock.TextProperty] = new Binding("Supplier"),
                                TextTrimming = TextTrimming.CharacterEllipsis,
                            },
                            new TextBlock
                            {
                                Classes = { "caption", "trim" },
                                [!TextBlock.TextProperty] = new Binding("Meta"),
                                TextTrimming = TextTrimming.CharacterEllipsis,
                            },
                        },
                    },
                    new TagChip
                    {
                        [Grid.ColumnProperty] = 1,
                        [!StyledElement.DataContextProperty] = new Binding("Tag"),
                        Margin = new Avalonia.Thickness(12, 0),
                    },
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 2,
                        Spacing = 2,
                        VerticalAlignment = VerticalAlignment.Center,
                        MinWidth = 130,
                        Children =
                        {
                            new TextBlock
                            {
                                // The amounts column is at least 130 wide and right-aligned, so
                                // short totals still line up on the right. The owed line shows
                                // only while HasOwed is true.
                                Classes = { "strong", "num" },
                                [!TextBlock.TextProperty] = new Binding("Total"),
                                HorizontalAlignment = HorizontalAlignment.Right,
                            },
                            new TextBlock
                            {
                                Classes = { "caption", "num", "bad" },
                                [!TextBlock.TextProperty] = new Binding("Owed"),
                                [!Visual.IsVisibleProperty] = new Binding("HasOwed"),
                                HorizontalAlignment = HorizontalAlignment.Right,
                            },
                        },
                    },
                },
            },
        };
    }
}
