/*
 * Draws a rounded track filled from left to right with coloured segments, one per entry of
 * Fractions in palette order, each as wide as its fraction of the total width.
 */
using System;
using Avalonia;
using Avalonia.Media;

namespace Lorbenia.Desktop.Controls;

/// One rounded rail split into proportional segments — the value-mix strip and the kind-share strip.
public sealed class MixBar : ChartBase
{
    public static readonly StyledProperty<double[]?> FractionsProperty =
        AvaloniaProperty.Register<MixBar, double[]?>(nameof(Fractions));
    public double[]? Fractions { get => GetValue(FractionsProperty); set => SetValue(FractionsProperty, value); }
    static MixBar() => AffectsRender<MixBar>(FractionsProperty);

    public override void Render(DrawingContext context)
    {
        var bounds = new Rect(Bounds.Size);
        // Clipping to the rounded shape rounds the outer ends of the first and last segments.
        using var _ = context.PushClip(new RoundedRect(bounds, bounds.Height / 2));
        context.DrawRectangle(Res("BkInset"), null, bounds);
        double x = 0;
        var fractions = Fractions ?? [];
        for (int i = 0; i < fractions.Length; i++)
        {
            // Negative fractions count as zero, and if the fractions add up to less than 1 the
            // track shows through at the right.
            double width = bounds.Width * Math.Max(fractions[i], 0);
            // Every segment except the last is drawn 3 pixels narrower to leave a gap, while x
            // still moves on by the full width.
            context.DrawRectangle(Palette(i), null, new Rect(x, 0, Math.Max(0, width - (i < fractions.Length - 1 ? 3 : 0)), bounds.Height));
            x += width;
        }
    }
}
