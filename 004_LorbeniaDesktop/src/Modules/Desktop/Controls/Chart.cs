/*
 * Draws grouped numeric series as areas, lines or bars over one shared vertical scale that always
 * includes zero, then axis labels and a hover highlight. Render builds the scale from every series
 * value, draws gridlines, hands a value-to-y function to Lines or Bars, and places labels with the
 * same x positions those helpers use. Pointer moves turn an x position into a column index kept in
 * hover, and a repaint is requested only when that index changes. Render reads hover to draw the
 * highlight and pass that column's tip to Bubble.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;

namespace Lorbenia.Desktop.Controls;

/// <summary>How a chart draws its series: a filled area, a plain line, or bars.</summary>
public enum ChartKind { Area, Line, Bars }

/// Grouped money chart. Values may be negative — profit, cost, refund all live here — so the plot
/// keeps one zero line instead of clipping bars at the axis. Bars fade top to bottom;
/// lines are smooth, their area a slightly lighter layer that never fights the line itself.
/// Budget targets are a dashed overlay; the plan above reality. Pointer position picks a column:
/// a ruled line, markers on every data point, a floating card. That is the whole tooltip.
public sealed class Chart : ChartBase
{
    public static readonly StyledProperty<ChartData?> DataProperty =
        AvaloniaProperty.Register<Chart, ChartData?>(nameof(Data));
    public static readonly StyledProperty<ChartKind> KindProperty =
        AvaloniaProperty.Register<Chart, ChartKind>(nameof(Kind), ChartKind.Area);

    public ChartData? Data { get => GetValue(DataProperty); set => SetValue(DataProperty, value); }
    public ChartKind Kind { get => GetValue(KindProperty); set => SetValue(KindProperty, value); }

    /// <summary>
    /// Top and Foot are vertical margins, with Foot holding the label row; Pad insets the first and
    /// last line or area points from the left and right edges.
    /// </summary>
    const double Top = 6, Foot = 24, Pad = 8;
    /// <summary>
    /// Column under the pointer, or null when there is none; set by the pointer handlers and read
    /// by Render.
    /// </summary>
    int? hover;

    static Chart() => AffectsRender<Chart>(DataProperty, KindProperty);

    /// <summary>
    /// Maps a pointer x to a column, clamped to 0..n-1. Bars use equal slots: width 200, n 4 and x
    /// 120 give 120/50 = 2. Lines snap to the nearest point across the padded width: width 200, n 5
    /// and x 100 give round(92/184*4) = 2.
    /// </summary>
    int Index(Point at, int n)
    {
        if (n <= 1) return 0;
        return Kind == ChartKind.Bars
            ? Math.Clamp((int)(at.X / (Bounds.Width / n)), 0, n - 1)
            : Math.Clamp((int)Math.Round((at.X - Pad) / (Bounds.Width - Pad * 2) * (n - 1)), 0, n - 1);
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (Data is not { Labels.Length: > 0 }) return;
        var to = Index(e.GetPosition(this), Data.Labels.Length);
        // Repaints only when the column changes, not on every pixel of movement.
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
        double w = Bounds.Width, h = Bounds.Height;
        // Filling the whole bounds, even transparently, lets pointer input over blank space reach
        // the control.
        context.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, h));
        if (Data is not { Labels.Length: > 0, Series.Length: > 0 }) return;

        double plot = h - Top - Foot;
        double[] values = Data.Series.SelectMany(s => s.Values).ToArray();
        // The bounds are widened to take in zero, so the zero line is always on the plot: values
        // 40 and -10 give hi 40, lo -10, range 50.
        double hi = Math.Max(values.Max(), 0);
        double lo = Math.Min(values.Min(), 0);
        // When every value is zero the range would be 0, so 1 is used to avoid dividing by zero.
        double range = hi - lo > 0 ? hi - lo : 1;
        // Maps a value to a pixel y. With h 130 the plot is 100 tall, and for the range above y(0)
        // = 6 + 100*40/50 = 86.
        double y(double v) => Top + plot * (hi - v) / range;

        // Gridlines, then the zero line heavier when negative values need the space.
        var grid = new Pen(Res("BkStroke"), 1, new DashStyle([3, 4], 0));
        // Four dashed rules: at the top, at each third and at the bottom of the plot.
        for (int i = 0; i <= 3; i++)
            context.DrawLine(grid, new Point(0, Top + plot * i / 3), new Point(w, Top + plot * i / 3));
        if (lo < 0) context.DrawLine(new Pen(Res("BkStrokeStrong"), 1), new Point(0, y(0)), new Point(w, y(0)));

        int n = Data.Labels.Length;
        IBrush muted = Res("BkMuted");

        if (Kind == ChartKind.Bars) Bars(context, Data, w, plot, y);
        else Lines(context, Data, w, y);

        // Labels: every one for short ranges, first/mid/last for long ones.
        if (Kind == ChartKind.Bars && n <= 8)
        {
            double slot = w / n;
            for (int i = 0; i < n; i++)
            {
                var f = Text(Data.Labels[i], 11, muted, width: slot - 6);
                context.DrawText(f, new Point(slot * i + (slot - f.Width) / 2, h - Foot + 7));
            }
        }
        else foreach (int i in new[] { 0, n / 2, n - 1 }.Distinct())
        {
            // Distinct collapses duplicate indices: n 1 gives only 0, n 2 gives 0 and 1, n 20
            // gives 0, 10 and 19. The x formula mirrors the one in Lines and Bars, so labels sit
            // under their points or slot centres.
            double x = Kind == ChartKind.Bars ? w * (i + 0.5) / n : n == 1 ? w / 2 : Pad + (w - Pad * 2) * i / (n - 1);
            var f = Text(Data.Labels[i], 11, muted);
            // Each label is centred on its point but clamped so that it stays inside the control's
            // width.
            context.DrawText(f, new Point(Math.Clamp(x - f.Width / 2, 0, Math.Max(0, w - f.Width)), h - Foot + 7));
        }

        // The index must also exist in Tips, which may be shorter than Labels.
        if (hover is int at && at < Data.Tips.Length)
        {
            double x = Kind == ChartKind.Bars ? w * (at + 0.5) / n : n == 1 ? w / 2 : Pad + (w - Pad * 2) * at / (n - 1);
            if (Kind == ChartKind.Bars)
                context.DrawRectangle(new SolidColorBrush(Tint(Res("BkForeground"), 0.06)), null,
                    new Rect(w / n * at, Top, w / n, plot), 8, 8);
            else
            {
                context.DrawLine(new Pen(Res("BkStrokeStrong"), 1), new Point(x, Top), new Point(x, Top + plot));
                foreach (var s in Data.Series)
                {
                    // A series with fewer values than labels is placed at zero here, the same way
                    // Lines plots it.
                    var p = new Point(x, y(s.Values.ElementAtOrDefault(at)));
                    context.DrawEllipse(Res("BkSurface"), null, p, 6, 6);
                    // The outer ellipse in the surface brush and the smaller one in the series
                    // colour form a ringed marker; dashed series use palette entry 5, matching
                    // their line.
                    context.DrawEllipse(Palette(s.Dashed ? 5 : s.Color), null, p, 4, 4);
                }
            }
            Bubble(context, Data.Tips[at], x, w, h);
        }
    }

    /// <summary>
    /// Draws each series as a curve through evenly spaced points, with a gradient fill under
    /// non-dashed series when Kind is Area. Dashed series are ordered first, so solid ones paint
    /// over them.
    /// </summary>
    void Lines(DrawingContext context, ChartData d, double w, Func<double, double> y)
    {
        int n = d.Labels.Length;
        double x(int i) => n == 1 ? w / 2 : Pad + (w - Pad * 2) * i / (n - 1);
        foreach (var s in d.Series.OrderByDescending(s => s.Dashed))
        {
            var stroke = Palette(s.Dashed ? 5 : s.Color);
            var pts = Enumerable.Range(0, n).Select(i => new Point(x(i), y(s.Values.ElementAtOrDefault(i)))).ToArray();
            // A single label has no segment to draw, so the point becomes a dot at mid-width.
            if (n == 1) { context.DrawEllipse(stroke, null, pts[0], 5, 5); continue; }

            // The fill geometry uses y(0) as its baseline, and its gradient fades to transparent
            // going down.
            if (Kind == ChartKind.Area && !s.Dashed)
                context.DrawGeometry(new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                    EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                    GradientStops = [new GradientStop(Tint(stroke, 0.28), 0), new GradientStop(Tint(stroke, 0), 1)],
                }, null, Curve(pts, y(0)));

            var line = s.Dashed
                ? new Pen(stroke, 1.8, new DashStyle([4, 4], 0), PenLineCap.Round, PenLineJoin.Miter)
                : new Pen(stroke, 2.6, null, PenLineCap.Round, PenLineJoin.Round);
            context.DrawGeometry(null, line, Curve(pts));
        }
    }

    /// <summary>
    /// Lays out one group of side-by-side bars per label, each bar rising or falling from the zero
    /// line.
    /// </summary>
    void Bars(DrawingContext context, ChartData d, double w, double plot, Func<double, double> y)
    {
        int n = d.Labels.Length;
        double slot = w / n;
        int per = d.Series.Length;
        // The group takes 72% of the slot, capped at 56 pixels per series: w 400, n 4 and two
        // series give slot 100, group min(72, 112) = 72 and bar 36.
        double group = Math.Min(slot * 0.72, 56.0 * per);
        double bar = group / per;
        double baseY = y(0);
        for (int i = 0; i < n; i++)
        for (int s = 0; s < per; s++)
        {
            double value = d.Series[s].Values.ElementAtOrDefault(i);
            double top = Math.Min(y(value), baseY);
            double height = Math.Abs(y(value) - baseY);
            // Bars less than one pixel tall are skipped.
            if (height < 1) continue;
            var color = Palette(d.Series[s].Color);
            var depth = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                GradientStops = [new GradientStop(Tint(color, 1), 0), new GradientStop(Tint(color, 0.5), 1)],
            };
            // The corner radius is at most 6 and at most half the smaller of bar-2 and height, so
            // short bars still fit their rounding: bar 36 and height 4 give r 2.
            double r = Math.Min(6, Math.Min(bar - 2, height) / 2);
            // Continuing the example, bar s in column i starts at 100*i + 14 + 36*s and is 33
            // wide, which leaves a 3 pixel gap; no bar is drawn narrower than 2.
            context.DrawRectangle(depth, null,
                new Rect(slot * i + (slot - group) / 2 + bar * s, top, Math.Max(2, bar - 3), height),
                r, r);
        }
    }
}
