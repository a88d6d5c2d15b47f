/*
 * Makes a uniform grid pick its own column count from the width it is given, so that each column
 * is at least ItemWidth wide and the top alignment keeps rows packed upward.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;

namespace Lorbenia.Desktop.Controls;

/// <summary>
/// تخطيط شبكة تحدّد عدد الأعمدة تلقائيًّا من العرض المتاح وعرض العنصر الأدنى.
/// </summary>
public sealed class AutoGrid : UniformGrid
{
    public static readonly StyledProperty<double> ItemWidthProperty =
        AvaloniaProperty.Register<AutoGrid, double>(nameof(ItemWidth), 180);

    public AutoGrid()
    {
        VerticalAlignment = VerticalAlignment.Top;
    }

    public double ItemWidth
    {
        get => GetValue(ItemWidthProperty);
        set => SetValue(ItemWidthProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // Columns are recomputed only when the width is finite, for example 560 wide with spacing
        // 10 and ItemWidth 180 gives (570)/(190)=3. Otherwise the previous count is kept, and the
        // count never drops below 1.
        if (!double.IsInfinity(availableSize.Width))
            Columns = Math.Max(1, (int)((availableSize.Width + ColumnSpacing) / (ItemWidth + ColumnSpacing)));

        return base.MeasureOverride(availableSize);
    }
}
