using System.Linq;
using Avalonia;
using Avalonia.Controls;

namespace Lorbenia.Desktop.Infrastructure;

/// <summary>
/// Collapse a multi-column grid to one column once the window is too narrow
/// to show its columns side by side, so the shell stays usable in a narrow window.
/// Below the threshold every child is restacked into its own row in the
/// original column order.
/// </summary>
public static class Adaptive
{
    public static readonly AttachedProperty<double> StackBelowProperty =
        AvaloniaProperty.RegisterAttached<Grid, double>("StackBelow", typeof(Adaptive), 0);

    private static readonly AttachedProperty<bool> StackedProperty =
        AvaloniaProperty.RegisterAttached<Grid, bool>("Stacked", typeof(Adaptive));

    static Adaptive()
    {
        StackBelowProperty.Changed.AddClassHandler<Grid>((grid, _) =>
        {
            // The column layout is captured when StackBelow is set and restored on widening, so
            // later column changes are not kept.
            var wide = grid.ColumnDefinitions.ToString();
            grid.SizeChanged += (_, e) => Apply(grid, wide, e.NewSize.Width);
        });
    }

    public static double GetStackBelow(Grid grid) => grid.GetValue(StackBelowProperty);
    public static void SetStackBelow(Grid grid, double value) => grid.SetValue(StackBelowProperty, value);

    private static void Apply(Grid grid, string wide, double width)
    {
        var narrow = width < GetStackBelow(grid);
        // Re-layout happens only when the threshold is crossed. The default of 0 never stacks.
        if (narrow == grid.GetValue(StackedProperty))
            return;
        grid.SetValue(StackedProperty, narrow);
        grid.ColumnDefinitions = narrow ? new ColumnDefinitions("*") : new ColumnDefinitions(wide);
        grid.RowDefinitions = narrow ? new RowDefinitions("*,16,*") : new RowDefinitions();
        foreach (var child in grid.Children.OfType<Control>())
        {
            // Stacking turns each column index into a row index, so column 2 lands in row 2.
            // Widening reverses this.
            var place = narrow ? Grid.GetColumn(child) : Grid.GetRow(child);
            Grid.SetRow(child, narrow ? place : 0);
            Grid.SetColumn(child, narrow ? 0 : place);
        }
    }
}
