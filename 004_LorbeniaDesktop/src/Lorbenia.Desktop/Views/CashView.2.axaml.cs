/*
 * Builds the cash screen and two data templates in code, one for cart lines and one for totals
 * rows. Each template ignores its arguments and builds a new control tree for every item. All
 * shown text binds by property name to that item, so the templates work with any item that exposes
 * those names.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Immutable;

namespace Lorbenia.Desktop.Views;

public partial class CashView : UserControl
{
  public CashView()
  {
    InitializeComponent();
  }

  // Cart line: name and detail caption on the left, line total on the right.
  public static readonly IDataTemplate LineTemplate = new FuncDataTemplate<object>((_, _) =>
  {
    var name = new TextBlock();
    name.Classes.Add("strong");
    name.Bind(TextBlock.TextProperty, new Binding("Name"));

    var caption = new TextBlock();
    caption.Classes.Add("caption");
    caption.Inlines!.Add(BoundRun("QuantityText"));
    // The string inlines add spaces on both sides of each " · " run, which widens the gap between
    // the bound parts.
    caption.Inlines.Add(" ");
    caption.Inlines.Add(new Run { Text = " · " });
    caption.Inlines.Add(" ");
    caption.Inlines.Add(BoundRun("UnitPriceText"));
    caption.Inlines.Add(" ");
    caption.Inlines.Add(new Run { Text = " · " });
    caption.Inlines.Add(" ");
    caption.Inlines.Add(BoundRun("DiscountText"));

    var details = new StackPanel { Spacing = 2 };
    details.Children.Add(name);
    details.Children.Add(caption);

    var total = new TextBlock();
    // Column 1 is Auto, so the total takes only the width it needs and the details in the star
    // column get the rest.
    Grid.SetColumn(total, 1);
    total.Classes.Add("strong");
    total.Classes.Add("num");
    total.Bind(TextBlock.TextProperty, new Binding("LineTotalText"));
    total.VerticalAlignment = VerticalAlignment.Center;

    var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
    grid.Children.Add(details);
    grid.Children.Add(total);

    var border = new Border();
    border.Classes.Add("line");
    border.Child = grid;
    return border;
  });

  // Summary row: optional divider above, label on the left and amount on the right.
  public static readonly IDataTemplate SummaryRowTemplate = new FuncDataTemplate<object>((_, _) =>
  {
    var divider = new Border
    {
      Height = 1,
      Background = new ImmutableSolidColorBrush(0x26000000),
      Margin = new Thickness(0, 8, 0, 8)
    };
    // The divider and the row are hidden separately, so a divider can stay visible above a hidden
    // row.
    divider.Bind(Visual.IsVisibleProperty, new Binding("ShowSeparator"));

    var grid = new Grid
    {
      ColumnDefinitions = new ColumnDefinitions("*,Auto"),
      Margin = new Thickness(0, 3, 0, 3)
    };
    grid.Bind(Visual.IsVisibleProperty, new Binding("IsShown"));

    var label = new TextBlock();
    label.Bind(TextBlock.TextProperty, new Binding("Label"));
    // Adds or removes the "strong" class as IsEmphasis changes, and the value does the same, so
    // both sides of the row keep the same weight.
    label.BindClass("strong", new Binding("IsEmphasis"), null);
    label.Foreground = new ImmutableSolidColorBrush(0xFF111111);
    label.FontSize = 13;
    grid.Children.Add(label);

    var value = new TextBlock();
    Grid.SetColumn(value, 1);
    value.Bind(TextBlock.TextProperty, new Binding("Value"));
    value.Classes.Add("num");
    value.BindClass("strong", new Binding("IsEmphasis"), null);
    value.Foreground = new ImmutableSolidColorBrush(0xFF111111);
    value.FontSize = 13;
    grid.Children.Add(value);

    var panel = new StackPanel();
    panel.Children.Add(divider);
    panel.Children.Add(grid);
    return panel;
  });

  /// <summary>
  /// Returns a Run whose text follows the given property of the item, so the caption's three parts
  /// update one by one.
  /// </summary>
  private static Run BoundRun(string path)
  {
    var run = new Run();
    run.Bind(Run.TextProperty, new Binding(path));
    return run;
  }
}
