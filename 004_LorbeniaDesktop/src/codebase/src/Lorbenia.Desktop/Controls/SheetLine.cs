using System;
using System.Linq;
using Avalonia;
using Avalonia.Media;

namespace Lorbenia.Desktop.Controls;

/// <summary>One cell of a sheet row: its text, whether it is right-aligned, and an optional tone that draws it as a badge.</summary>
public sealed record SheetCell(string Text, bool Right = false, string Tone = "");

/// <summary>A whole row. `Widths` has one entry per cell; <see cref="SheetRow.Render"/> scales them to the row's width.</summary>
public sealed record SheetLine(SheetCell[] Cells, double[] Widths);

public enum RowMode { Body, Header, Total }

/// <summary>A sheet row painted in Render. Header and total rows sit on an inset surface; body rows get a bottom rule.</summary>
public sealed class SheetRow : ChartBase {
    public static readonly StyledProperty<SheetLine?> LineProperty =
        AvaloniaProperty.Register<SheetRow, SheetLine?>(nameof(Line));

    public static readonly StyledProperty<RowMode> ModeProperty =
        AvaloniaProperty.Register<SheetRow, RowMode>(nameof(Mode), RowMode.Body);

    static SheetRow() {
        AffectsRender<SheetRow>(LineProperty, ModeProperty);
        // Mode sets the height and Line sets the unbounded width, so both force a new measure.
        AffectsMeasure<SheetRow>(LineProperty, ModeProperty);
    }

    public SheetLine? Line { get => GetValue(LineProperty); set => SetValue(LineProperty, value); }

    public RowMode Mode { get => GetValue(ModeProperty); set => SetValue(ModeProperty, value); }

    protected override Size MeasureOverride(Size available) {
        int height = Mode == RowMode.Header ? 38 : Mode == RowMode.Total ? 46 : 42;
        var width = Line is { } line ? line.Widths.Sum() : 0;
        // Unbounded width asks for the sum of the unscaled widths; otherwise the row takes all the
        // width it is offered.
        return new Size(double.IsInfinity(available.Width) ? width : available.Width, height);
    }

    public override void Render(DrawingContext context) {
        if (Line is not { } line) return;
        var width = Bounds.Width;
        var height = Bounds.Height;
        if (Mode != RowMode.Body)
            context.DrawRectangle(Res("BkInset"), null, new Rect(0, 0, width, height), 12, 12);
        else
            context.DrawLine(new Pen(Res("BkStroke"), 1), new Point(0, height - .5), new Point(width, height - .5));

        // Scale the widths to the row's width, within limits.
        var scale = Math.Clamp(width / Math.Max(1, line.Widths.Sum()), .6, 4);
        // Example: widths summing 400 in an 800-wide row give scale 2; in a 200-wide row 0.5 rises
        // to .6, so cells run 40 past the edge. Max(1, …) stops an empty Widths dividing by zero.
        var x = 0d;
        for (var index = 0; index < line.Cells.Length; index++) {
            var cell = line.Cells[index];
            // Widths needs at least as many entries as Cells; a shorter array throws here.
            var cellWidth = line.Widths[index] * scale;
            if (cell.Tone.Length > 0) Badge(context, cell, x + 10, height);
            else {
                var head = Mode == RowMode.Header;
                var text = Text(cell.Text, head ? 12 : 13, Res(head ? "BkMuted" : "BkForeground"), head || Mode == RowMode.Total || index == 0 ? FontWeight.SemiBold : FontWeight.Normal, cellWidth - 20);
                context.DrawText(text, new Point(cell.Right ? x + cellWidth - 10 - text.Width : x + 10, (height - text.Height) / 2));
            }
            x += cellWidth;
        }
    }

    /// <summary>A cell with a tone is drawn as a small tonal badge.</summary>
    private void Badge(DrawingContext context, SheetCell cell, double x, double height) {
        // Any other tone falls back to the neutral inset colours.
        var (fill, ink) = cell.Tone switch {
            "success" => ("BkSuccessSoft", "BkSuccess"),
            "warning" => ("BkWarningSoft", "BkWarning"),
            "danger" => ("BkDangerSoft", "BkDanger"),
            _ => ("BkInset", "BkMuted"),
        };
        var text = Text(cell.Text, 12, Res(ink), FontWeight.SemiBold);
        // The badge is 24 tall, centred in the row, with 10 of padding on either side of the text.
        context.DrawRectangle(Res(fill), null, new Rect(x, (height - 24) / 2, text.Width + 20, 24), 12, 12);
        context.DrawText(text, new Point(x + 10, (height - text.Height) / 2));
    }
}
