using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Lorbenia.Desktop.Views;

public partial class PurchaseListView : UserControl
{
    /// <summary>Purchase row: the whole row is a ghost button that runs the
    /// list's open command with the row itself as the parameter.</summary>
    internal static readonly FuncDataTemplate<object> PurchaseRowTemplate =
        new((_, _) => BuildPurchaseRow());

    private static Control BuildPurchaseRow()
    {
        return new Button
        {
            Classes = { "ghost", "block" },
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Avalonia.Thickness(12, 10),
            [!Button.CommandProperty] = new Binding("DataContext.OpenPurchaseCommand")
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
                [!AutomationProperties.NameProperty] = new Binding("Title"),
                Children =
                {
                    new StackPanel
                    {
                        Spacing = 2,
                        VerticalAlignment = VerticalAlignment.Center,
                        Children =
                        {
                            new TextBlock
                            {
                                Classes = { "strong", "trim" },
                                [!TextBlock.TextProperty] = new Binding("Title"),
                                TextTrimming = TextTrimming.CharacterEllipsis,
                            },
                            new TextBlock
                            {
                                Classes = { "caption", "trim" },
                                [!TextBlock.TextProperty] = new Binding("Subtitle"),
                                TextTrimming = TextTrimming.CharacterEllipsis,
                            },
                            new TextBlock
                            {
                                Classes = { "caption", "trim" },
                                [!TextBlock.TextProperty] = new Binding("Detail"),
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
                                Classes = { "strong", "num" },
                                [!TextBlock.TextProperty] = new Binding("TotalText"),
                                HorizontalAlignment = HorizontalAlignment.Right,
                            },
                            new TextBlock
                            {
                                Classes = { "caption", "num", "bad" },
                                [!TextBlock.TextProperty] = new Binding("AdjustmentText"),
                                [!Visual.IsVisibleProperty] = new Binding("HasAdjustment"),
                                HorizontalAlignment = HorizontalAlignment.Right,
                            },
                        },
                    },
                },
            },
        };
    }
}
