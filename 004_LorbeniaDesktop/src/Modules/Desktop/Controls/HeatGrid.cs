/*
 * Draws a matrix of values as rounded squares, with a label at the start of each row and selected
 * column labels underneath. Each square is shaded by its value relative to the largest value.
 * Measure and Render both get the square size from Cell, so the height reported matches what is
 * drawn. Pointer movement maps a position to a row and column kept in hover, which Render outlines
 * and uses to choose the tip passed to Bubble.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;

namespace Lorbenia.Desktop.Controls;

/// The weekday-by-hour report: one square per cell, accent deepening with share. Empty states are
/// drawn as surfaces, never collapsed. Squares size themselves to the width given, up to 30 pixels.
public sealed class HeatGrid : ChartBase
{
    public static readonly StyledProperty<HeatData?> DataProperty =
        AvaloniaProperty.Register<HeatGrid, HeatData?>(nameof(Data));
    public HeatData? Data { get => GetValue(DataProperty); set => SetValue(DataProperty, value); }

    /// <summary>
    /// Gap separates squares, Label reserves room for the row labels on the left, and Foot holds
    /// the column label row under the grid.
    /// </summary>
    const double Gap = 3, Label = 38, Foot = 18;
    static HeatGrid()
    {
        AffectsRender<HeatGrid>(DataProperty);
        // The measured height depends on the row count and the square size, so new data must
        // trigger a fresh measure as well as a repaint.
        AffectsMeasure<HeatGrid>(DataProperty);
    }

    /// <summary>
    /// The width left after the label column and the gaps is split across the columns and capped at
    /// 30: width 600 with 24 columns gives (600 - 38 - 69) / 24 ≈ 20.5.
    /// </summary>
    double Cell(double width) => Data is not { } d ? 0 : Math.Min(30, (width - Label - Gap * (d.Cols.Length - 1)) / d.Cols.Length);

    protected override Size MeasureOverride(Size available)
    {
        // An unconstrained width falls back to 600. The height is the rows of squares plus their
        // gaps, minus the trailing gap, plus the foot: 7 rows at 20.5 give about 179.5.
        double width = double.IsInfinity(available.Width) ? 600 : available.Width;
        return Data is not { } d ? new Size(width, 0) : new Size(width, d.Rows.Length * (Cell(width) + Gap) - Gap + Foot);
    }

    (int Row, int Col)? hover;
    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (Data is not { } d) return;
        double cell = Cell(Bounds.Width);
        // Dividing by cell + Gap means a point inside a gap counts as the square to its left or
        // above. Left of the label offset, or past the last row or column, nothing is hovered.
        var at = e.GetPosition(this);
        (int Row, int Col)? to = at.X >= Label && (int)((at.X - Label) / (cell + Gap)) is var c && c < d.Cols.Length
            && (int)(at.Y / (cell + Gap)) is var r && r >= 0 && r < d.Rows.Length ? (r, c) : null;
        if (to == hover) return;
        hover = to;
        InvalidateVisual();
    }
    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        hover = null;
        InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        context.DrawRectangle(Brushes.Transparent, null, new Rect(Bounds.Size));
        if (Data is not { } d) return;
        double cell = Cell(Bounds.Width);
        // The peak is at least 1, so empty or all-zero data never divides by zero, and values
        // below 1 are not stretched to full strength.
        double peak = Math.Max(d.Values.SelectMany(r => r).DefaultIfEmpty(0).Max(), 1);
        IBrush accent = Res("BkAccent"), empty = Res("BkInset"), muted = Res("BkMuted");

        for (int row = 0; row < d.Rows.Length; row++)
        {
            var f = Text(d.Rows[row], 11, muted);
            context.DrawText(f, new Point(0, row * (cell + Gap) + (cell - f.Height) / 2));
            for (int col = 0; col < d.Cols.Length; col++)
            {
                double share = d.Values[row][col] / peak;
                var square = new Rect(Label + col * (cell + Gap), row * (cell + Gap), cell, cell);
                // Non-zero squares tint from 18% to 100% of the accent, so share 0.5 gives 0.59.
                // Zero or negative shares use the empty brush, and the hovered square gets an
                // outline.
                context.DrawRectangle(share > 0 ? new SolidColorBrush(Tint(accent, 0.18 + 0.82 * share), 1) : empty,
                    hover == (row, col) ? new Pen(Res("BkForeground"), 1.5) : null, square, 4, 4);
            }
        }

        // Hour labels along the foot: every sixth, plus 23.
        double foot = d.Rows.Length * (cell + Gap) - Gap;
        // Only indices that exist are labelled, so a grid with fewer columns drops the later
        // labels.
        foreach (int col in new[] { 0, 6, 12, 18, 23 }.Where(k => k < d.Cols.Length))
        {
            var f = Text(d.Cols[col], 11, muted);
            context.DrawText(f, new Point(Label + col * (cell + Gap) + (cell - f.Width) / 2, foot + 4));
        }

        if (hover is { } h) Bubble(context, d.Tips[h.Row][h.Col], Label + h.Col * (cell + Gap) + cell / 2, Bounds.Width, Bounds.Height);
    }
}
