/*
 * Two chart controls draw straight onto the drawing context: Spark scales a series of values into
 * the control's bounds and strokes it with the Curve helper, and Dot fills a circle sized to the
 * control's shorter side. Both take their colour from Palette(Tone). Both register their
 * properties with AffectsRender, so changing them redraws the control.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.TextFormatting;

namespace Lorbenia.Desktop.Controls;

/// <summary>A small line chart of a series of values.</summary>
public sealed class Spark : ChartBase
{
	public static readonly StyledProperty<double[]?> ValuesProperty =
		AvaloniaProperty.Register<Spark, double[]?>(nameof(Values));
	public static readonly StyledProperty<int> ToneProperty =
		AvaloniaProperty.Register<Spark, int>(nameof(Tone));

	static Spark()
	{
		AffectsRender<Spark>(ValuesProperty, ToneProperty);
	}

	public double[]? Values
	{
		get => GetValue(ValuesProperty);
		set => SetValue(ValuesProperty, value);
	}

	public int Tone
	{
		get => GetValue(ToneProperty);
		set => SetValue(ToneProperty, value);
	}

	public override void Render(DrawingContext context)
	{
		var values = Values;
		// With fewer than two values there is no line, and the x step below would divide by zero
		// through Length - 1.
		if (values is null || values.Length <= 1) return;
		var high = values.Max();
		var low = values.Min();
		// A flat series gets a range of 1 so the division stays finite, and every point then sits
		// on the bottom margin.
		var range = high - low > 0 ? high - low : 1;
		// X spreads the indices evenly across the full width. Y is flipped so the highest value is
		// at the top, with a 2 px margin at each edge; for example, height 24, low 0, high 10 and
		// value 5 give y = 2 + 20 * 0.5 = 12.
		var points = values.Select((value, i) => new Point(
			Bounds.Width * i / (values.Length - 1),
			2 + (Bounds.Height - 4) * (1 - (value - low) / range))).ToArray();
		context.DrawGeometry(null,
			new Pen(Palette(Tone), 2, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round),
			Curve(points)!);
	}
}

/// <summary>A solid filled circle in the palette's tone.</summary>
public sealed class Dot : ChartBase
{
	public static readonly StyledProperty<int> ToneProperty =
		AvaloniaProperty.Register<Dot, int>(nameof(Tone));

	static Dot()
	{
		AffectsRender<Dot>(ToneProperty);
	}

	public int Tone
	{
		get => GetValue(ToneProperty);
		set => SetValue(ToneProperty, value);
	}

	public override void Render(DrawingContext context)
	{
		context.DrawEllipse(Palette(Tone), null,
			new Point(Bounds.Width / 2, Bounds.Height / 2),
			Math.Min(Bounds.Width, Bounds.Height) / 2,
			Math.Min(Bounds.Width, Bounds.Height) / 2);
	}
}
