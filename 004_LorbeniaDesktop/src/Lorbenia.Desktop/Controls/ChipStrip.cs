/*
 * Drives a templated horizontal ScrollViewer named "Scroller" with two template buttons named
 * "Previous" and "Next". Every offset change goes through Scroll, which clamps it to 0..Max. Each
 * ScrollChanged then runs Sync, which shows or hides the buttons and rebuilds the edge mask. Mouse
 * dragging uses three fields, origin, startOffset and dragging: a press records where it started,
 * movement past the threshold captures the pointer, and either release or loss of capture clears
 * the state.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace Lorbenia.Desktop.Controls;

/// <summary>
/// Wraps a horizontal scroller: a mask fades whichever edge overflows and an arrow button shows there,
/// paging the strip along. A drag scrolls it only past a small threshold, so taps on the chips still
/// click; the wheel scrolls it too.
/// </summary>
public sealed class ChipStrip : ContentControl
{
	private const double DragStart = 6;
	private const double WheelStep = 72;
	private const double FadeWidth = 36;

	private ScrollViewer? scroller;
	private Button? previous;
	private Button? next;
	private Point? origin;
	private double startOffset;
	private bool dragging;

	public ChipStrip()
	{
		// The handlers are attached for the tunnel phase, so the strip sees pointer events before
		// the chips inside it can handle them.
		AddHandler(PointerPressedEvent, OnPressed, RoutingStrategies.Tunnel);
		AddHandler(PointerMovedEvent, OnMoved, RoutingStrategies.Tunnel);
		AddHandler(PointerReleasedEvent, OnReleased, RoutingStrategies.Tunnel);
		AddHandler(PointerWheelChangedEvent, OnWheel, RoutingStrategies.Tunnel);
		PointerCaptureLost += OnCaptureLost;
	}

	/// <summary>
	/// This is the furthest usable offset. It is zero when the content fits or when the template
	/// has no scroller.
	/// </summary>
	private double Max => scroller is null
		? 0
		: Math.Max(0, scroller.Extent.Width - scroller.Viewport.Width);

	protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
	{
		base.OnApplyTemplate(e);
		// Handlers are detached from the previous template parts, so a reapplied template leaves
		// no stale part wired to this control.
		if (scroller is not null) scroller.ScrollChanged -= OnScroll;
		if (previous is not null) previous.Click -= OnPrevious;
		if (next is not null) next.Click -= OnNext;

		scroller = e.NameScope.Find<ScrollViewer>("Scroller");
		previous = e.NameScope.Find<Button>("Previous");
		next = e.NameScope.Find<Button>("Next");
		if (scroller is not null) scroller.ScrollChanged += OnScroll;
		if (previous is not null) previous.Click += OnPrevious;
		if (next is not null) next.Click += OnNext;
	}

	private void OnScroll(object? sender, Avalonia.Controls.ScrollChangedEventArgs e) => Sync();
	private void OnPrevious(object? sender, RoutedEventArgs e) => Nudge(-1);
	private void OnNext(object? sender, RoutedEventArgs e) => Nudge(1);

	private void Nudge(int direction)
	{
		if (scroller is not null)
			Scroll(scroller.Offset.X + direction * Math.Max(120, scroller.Viewport.Width * 0.7));
	}

	private void Scroll(double x)
	{
		if (scroller is not null)
			scroller.Offset = new Vector(Math.Clamp(x, 0, Max), 0);
	}

	private void Sync()
	{
		if (scroller is null) return;
		// A 1 px tolerance at each end lets fractional offsets still count as being at the edge.
		var atStart = scroller.Offset.X <= 1;
		var atEnd = scroller.Offset.X >= Max - 1;
		if (previous is not null) previous.IsVisible = !atStart;
		if (next is not null) next.IsVisible = !atEnd;
		// When both ends are reached at once the content fits, so no fade is applied.
		scroller.OpacityMask = atStart && atEnd ? null : Mask(atStart, atEnd, scroller.Bounds.Width);
	}

	private static LinearGradientBrush Mask(bool atStart, bool atEnd, double width)
	{
		// The fade is 36 px expressed as a fraction of the width, capped at 0.4; a width of 300
		// gives 0.12, and a width of 60 would give 0.6, so it is capped to 0.4.
		var fade = width > 0 ? Math.Min(0.4, FadeWidth / width) : 0;
		return new LinearGradientBrush
		{
			StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
			EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
			GradientStops =
			{
				new GradientStop(atStart ? Colors.Black : Colors.Transparent, 0),
				new GradientStop(Colors.Black, fade),
				new GradientStop(Colors.Black, 1 - fade),
				new GradientStop(atEnd ? Colors.Black : Colors.Transparent, 1),
			},
		};
	}

	private void OnPressed(object? sender, PointerPressedEventArgs e)
	{
		// Touch presses, presses outside the scroller, non-left buttons and strips with nothing to
		// scroll are left to normal handling.
		if (scroller is null || e.Pointer.Type == PointerType.Touch ||
			e.Source is not Avalonia.Visual source || !scroller.IsVisualAncestorOf(source)) return;
		if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed || Max <= 0) return;
		origin = e.GetPosition(this);
		startOffset = scroller.Offset.X;
	}

	private void OnMoved(object? sender, PointerEventArgs e)
	{
		if (origin is not { } start) return;
		var delta = e.GetPosition(this).X - start.X;
		if (!dragging)
		{
			// Below the threshold the event stays unhandled, so a small wobble during a tap still
			// clicks the chip.
			if (Math.Abs(delta) < DragStart) return;
			dragging = true;
			e.Pointer.Capture(this);
			Cursor = new Cursor(StandardCursorType.SizeWestEast);
		}
		// The offset moves opposite to the pointer; dragging right by 50 px from a start offset of
		// 200 gives 150.
		Scroll(startOffset - delta);
		e.Handled = true;
	}

	private void OnReleased(object? sender, PointerReleasedEventArgs e)
	{
		if (dragging)
		{
			// Marking the release as handled keeps the end of a drag from clicking the chip under
			// the pointer.
			e.Pointer.Capture(null);
			e.Handled = true;
		}
		EndDrag();
	}

	private void EndDrag()
	{
		origin = null;
		if (!dragging) return;
		dragging = false;
		Cursor = null;
	}

	private void OnWheel(object? sender, PointerWheelEventArgs e)
	{
		if (scroller is null || Max <= 0) return;
		// The larger axis wins, so both a vertical wheel and a horizontal trackpad scroll the
		// strip; a positive delta of 1 moves 72 px toward the start.
		var x = Math.Abs(e.Delta.X) > Math.Abs(e.Delta.Y) ? e.Delta.X : e.Delta.Y;
		Scroll(scroller.Offset.X - x * WheelStep);
		e.Handled = true;
	}

	/// <summary>
	/// If capture is taken away mid-drag, no release arrives, so the drag state is cleared here
	/// instead.
	/// </summary>
	private void OnCaptureLost(object? sender, PointerCaptureLostEventArgs e) => EndDrag();
}
