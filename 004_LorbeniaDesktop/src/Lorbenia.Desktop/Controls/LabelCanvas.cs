/*
 * Renders a LabelLayout's text blocks and barcode modules, scaled from plan units to the control's
 * width, and sizes the control to keep the plan's aspect ratio. If the plan has any warnings, the
 * border turns crimson. If one of those warnings starts with "barcode", a dashed outline also
 * marks the bar area together with its reserve.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Lorbenia.Hardware;

namespace Lorbenia.Desktop.Controls;

/// <summary>
/// Draws the label in millimetre coordinates with the same geometry the printer uses,
/// so a layout problem is visible before printing.
/// </summary>
public sealed partial class LabelCanvas : Control
{
	public static readonly StyledProperty<LabelLayout?> PlanProperty =
		AvaloniaProperty.Register<LabelCanvas, LabelLayout?>(nameof(Plan));

	private static readonly Typeface Sans = new("Segoe UI, Arial, sans-serif");
	private static readonly Typeface Mono = new("Cascadia Mono, Consolas, monospace");

	static LabelCanvas()
	{
		AffectsRender<LabelCanvas>(PlanProperty);
		AffectsMeasure<LabelCanvas>(PlanProperty);
	}

	public LabelLayout? Plan
	{
		get => GetValue(PlanProperty);
		set => SetValue(PlanProperty, value);
	}

	protected override Size MeasureOverride(Size available)
	{
		var plan = Plan;
		if (plan is null) return new Size();
		// Fill what the width allows instead of a fixed millimetre-derived size, so the card can grow or shrink on window resize.
		var width = double.IsInfinity(available.Width) ? plan.Width : available.Width;
		return new Size(width, width * plan.Height / plan.Width);
	}

	public override void Render(DrawingContext context)
	{
		var plan = Plan;
		// Below 4 px wide there is no room to draw anything useful, and the border rectangle would
		// go negative.
		if (plan is null || Bounds.Width < 4) return;
		// Pixels per plan unit; every coordinate and size below is multiplied by it.
		var scale = Bounds.Width / plan.Width;

		context.DrawRectangle(
			Brushes.White,
			new Pen(plan.Warnings.Count > 0 ? Brushes.Crimson : new SolidColorBrush(Color.Parse("#99808088")),
				plan.Warnings.Count > 0 ? 2 : 1),
			new Rect(0.5, 0.5, Bounds.Width - 1, Bounds.Height - 1),
			3, 3);

		foreach (var text in plan.Texts) Draw(context, text, scale);
		if (plan.Bars is { } bars) Draw(context, bars, scale);

		if (plan.Warnings.Count > 0 && plan.Bars is { } placed &&
			plan.Warnings.Any(w => w.StartsWith("barcode", StringComparison.Ordinal)))
		{
			context.DrawRectangle(null,
				new Pen(Brushes.Crimson, 1.5, DashStyle.Dash),
				new Rect(placed.X * scale, placed.Y * scale,
					placed.Width * scale, (placed.Height + placed.Reserve) * scale));
		}
	}

	private static void Draw(DrawingContext context, LabelText t, double s)
	{
		// The font size is scaled but never smaller than 6. Text is limited to its scaled width
		// and its line count (at least one), and overflow is cut with an ellipsis.
		var formatted = new FormattedText(
			t.Text, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
			Sans, Math.Max(6, t.Size * s), Brushes.Black)
		{
			MaxTextWidth = Math.Max(1, t.Width * s),
			MaxLineCount = Math.Max(1, t.Lines),
			Trimming = TextTrimming.CharacterEllipsis,
		};
		context.DrawText(formatted, new Point(t.X * s, t.Y * s));
	}

	private static void Draw(DrawingContext context, LabelBars b, double s)
	{
		var module = b.Module * s;
		var x = 0;
		// This is a run-length pass: each run of consecutive true modules becomes one rectangle;
		// for example, modules 0110 at a 2 px module fill x = 2 to 6.
		while (x < b.Modules.Length)
		{
			if (!b.Modules[x]) { x++; continue; }
			var end = x;
			while (end < b.Modules.Length && b.Modules[end]) end++;
			context.FillRectangle(Brushes.Black,
				new Rect(b.X * s + x * module, b.Y * s, (end - x) * module, b.Height * s));
			x = end;
		}
		// The value text is sized to half the reserve and set 2 units below the bars. It is
		// centred under the bars, or aligned to their left edge when it is wider than they are.
		var formatted = new FormattedText(
			b.Value, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
			Mono, Math.Max(6, b.Reserve * s * 0.5), Brushes.Black);
		context.DrawText(formatted, new Point(
			b.X * s + Math.Max(0, (b.Width * s - formatted.Width) / 2),
			(b.Y + b.Height + 2) * s));
	}
}
