/*
 * Two progress shapes that each paint a fraction between 0 and 1: Meter as a pill-shaped bar and
 * Ring as an arc around a circle. Each clamps Fraction into that range and draws its track in the
 * inset brush first. The indicator goes over the track in the accent brush, or in the danger brush
 * when Negative is set.
 */
using System;
using Avalonia;
using Avalonia.Media;

namespace Lorbenia.Desktop.Controls;

/// A horizontal rail: a rounded-cap track and an indicator that grows from the leading edge,
/// its length carrying the meaning.
public sealed class Meter : ChartBase
{
    public static readonly StyledProperty<double> FractionProperty =
        AvaloniaProperty.Register<Meter, double>(nameof(Fraction));
    public static readonly StyledProperty<bool> NegativeProperty =
        AvaloniaProperty.Register<Meter, bool>(nameof(Negative));
    public double Fraction { get => GetValue(FractionProperty); set => SetValue(FractionProperty, value); }
    public bool Negative { get => GetValue(NegativeProperty); set => SetValue(NegativeProperty, value); }
    static Meter() => AffectsRender<Meter>(FractionProperty, NegativeProperty);

    public override void Render(DrawingContext context)
    {
        var rail = new Rect(Bounds.Size);
        context.DrawRectangle(Res("BkInset"), null, rail, rail.Height / 2, rail.Height / 2);
        // Because Fraction is clamped, values outside 0..1 draw an empty or a full rail.
        double width = Math.Clamp(Fraction, 0, 1) * rail.Width;
        // The indicator is at least as wide as the rail is tall, so its rounded ends still form a
        // circle: on a 200 by 8 rail, fraction 0.01 gives width 2 but draws 8.
        if (width > 0)
            context.DrawRectangle(Res(Negative ? "BkDanger" : "BkAccent"), null,
                new Rect(0, 0, Math.Max(width, rail.Height), rail.Height), rail.Height / 2, rail.Height / 2);
    }
}

/// A full circle track and an indicator swept clockwise from twelve o'clock; a negative value
/// is drawn in the danger colour.
public sealed class Ring : ChartBase
{
    public static readonly StyledProperty<double> FractionProperty =
        AvaloniaProperty.Register<Ring, double>(nameof(Fraction));
    public static readonly StyledProperty<bool> NegativeProperty =
        AvaloniaProperty.Register<Ring, bool>(nameof(Negative));
    public double Fraction { get => GetValue(FractionProperty); set => SetValue(FractionProperty, value); }
    public bool Negative { get => GetValue(NegativeProperty); set => SetValue(NegativeProperty, value); }
    static Ring() => AffectsRender<Ring>(FractionProperty, NegativeProperty);

    public override void Render(DrawingContext context)
    {
        double diameter = Math.Min(Bounds.Width, Bounds.Height);
        var centre = new Point(Bounds.Width / 2, Bounds.Height / 2);
        // The 12 pixel stroke is centred on its path, so the radius shrinks by half the stroke to
        // stay inside the bounds: 100 across gives radius 44.
        double radius = (diameter - 12) / 2;
        context.DrawEllipse(null, new Pen(Res("BkInset"), 12), centre, radius, radius);
        double fraction = Math.Clamp(Fraction, 0, 1);
        if (fraction <= 0) return;
        var indicator = new Pen(Res(Negative ? "BkDanger" : "BkAccent"), 12, null, PenLineCap.Round);
        // Near full, the arc's end would meet its start, so a complete ellipse is drawn instead.
        if (fraction >= 0.999) { context.DrawEllipse(null, indicator, centre, radius, radius); return; }
        double sweep = fraction * Math.PI * 2;
        var arc = new StreamGeometry();
        using (var g = arc.Open())
        {
            g.BeginFigure(new Point(centre.X, centre.Y - radius), false);
            // The end point is measured clockwise from twelve o'clock, so fraction 0.25 gives a
            // sweep of π/2 and ends at three o'clock. Past one half the large-arc flag is set, so
            // the arc goes the long way round.
            g.ArcTo(new Point(centre.X + radius * Math.Sin(sweep), centre.Y - radius * Math.Cos(sweep)),
                new Size(radius, radius), 0, fraction > 0.5, SweepDirection.Clockwise);
            g.EndFigure(false);
        }
        context.DrawGeometry(null, indicator, arc);
    }
}
