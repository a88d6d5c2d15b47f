/*
 * Draws a scaled preview of a label template filled with one sample item. Render fits the
 * template's row width and height into the control, draws a rounded page outline, then draws every
 * template element once per column. Draw maps each element's millimetre box to pixels and paints
 * text, barcode bars or a QR grid. Changing Template or Sample triggers a redraw.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Lorbenia.Driver.Services;
using Lorbenia.Hardware;

namespace Lorbenia.Driver.Views;

/// <summary>Renders a label template at real (mm) scale using the actual printed Geist font.</summary>
public sealed class LabelPreview : Control
{
    public static readonly StyledProperty<LabelTemplate> TemplateProperty =
        AvaloniaProperty.Register<LabelPreview, LabelTemplate>(nameof(Template));

    public static readonly StyledProperty<LabelItem> SampleProperty =
        AvaloniaProperty.Register<LabelPreview, LabelItem>(nameof(Sample));

    private static readonly FontFamily Geist = new("avares://Lorbenia.Driver/Assets/Fonts#Geist, $Default");

    static LabelPreview()
    {
        // Registering both properties makes assigning a new template or sample invalidate the
        // visual, so Render runs again.
        AffectsRender<LabelPreview>(TemplateProperty, SampleProperty);
    }

    public LabelTemplate Template
    {
        get => GetValue(TemplateProperty);
        set => SetValue(TemplateProperty, value);
    }

    public LabelItem Sample
    {
        get => GetValue(SampleProperty);
        set => SetValue(SampleProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        var tpl = Template;
        var item = Sample;
        // Nothing is drawn until both values are set and the control is at least 4 pixels wide.
        if (tpl == null || item == null || Bounds.Width < 4) return;

        // Pixels per millimetre is the smaller fit of width and height, minus a 2-pixel margin for
        // the 1-pixel border; 202×102 bounds with a 100×25 mm row give min(2, 4) = 2.
        double scale = Math.Min((Bounds.Width - 2) / tpl.RowWidthMm, (Bounds.Height - 2) / tpl.HeightMm);
        // Centres the page on whichever axis has spare room.
        double ox = (Bounds.Width - tpl.RowWidthMm * scale) / 2, oy = (Bounds.Height - tpl.HeightMm * scale) / 2;
        var page = new Avalonia.Rect(ox, oy, tpl.RowWidthMm * scale, tpl.HeightMm * scale);
        context.DrawRectangle(Brushes.White, new Pen(new SolidColorBrush(Color.Parse("#99808088")), 1), page, 6, 6);

        for (int c = 0; c < tpl.Columns; c++)
        {
            // Column c starts c·(width + gap) mm from the page's left edge; with 40 mm labels and
            // a 3 mm gap, column 1 starts at 43 mm.
            double colX = ox + c * (tpl.WidthMm + tpl.GapMm) * scale;
            // The dashed divider sits in the middle of the preceding gap, so the first column gets
            // none.
            if (c > 0)
                context.DrawLine(new Pen(new SolidColorBrush(Color.Parse("#66808088")), 1, DashStyle.Dash),
                    new Point(colX - tpl.GapMm * scale / 2, oy), new Point(colX - tpl.GapMm * scale / 2, oy + tpl.HeightMm * scale));
            foreach (var el in tpl.Items)
                Draw(context, el, item, new Point(colX, oy), scale);
        }
    }

    private static void Draw(DrawingContext context, LabelElement e, LabelItem item, Point origin, double scale)
    {
        var rect = new Avalonia.Rect(origin.X + e.X * scale, origin.Y + e.Y * scale, e.W * scale, e.H * scale);
        switch (e.Type)
        {
            case "name":
            case "price":
            case "text":
                // Name and price come from the sample item and other text from the element itself;
                // price is bold, and the font size scales with a 5-pixel floor.
                var ft = new FormattedText(
                    e.Type == "name" ? item.Name : e.Type == "price" ? item.Price : e.Text,
                    CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                    new Typeface(Geist, weight: e.Type == "price" ? FontWeight.Bold : FontWeight.Regular),
                    Math.Max(5, e.Size * scale * 1.05), Brushes.Black)
                {
                    MaxTextWidth = Math.Max(1, rect.Width),
                    MaxTextHeight = Math.Max(1, rect.Height),
                    TextAlignment = e.Align == "center" ? TextAlignment.Center : e.Align == "right" ? TextAlignment.Right : TextAlignment.Left,
                    Trimming = TextTrimming.CharacterEllipsis,
                };
                context.DrawText(ft, rect.TopLeft);
                break;
            case "barcode":
                // A null value or matrix falls through to the crimson placeholder below.
                string? value = LabelDesign.BarcodeValue(e, item.Code);
                var bm = value != null ? Bars.Matrix(e, value) : null;
                if (bm != null)
                {
                    // Only the matrix's first row is read; each module is rect.Width / bm.Width
                    // pixels wide, and the extra 0.4 pixel makes neighbouring bars overlap.
                    double unit = rect.Width / bm.Width;
                    // Bar height leaves free space at the bottom of min(2.4 mm, a quarter of the
                    // element height); an 8 mm element leaves 2 mm.
                    double barH = rect.Height - Math.Min(2.4, e.H * 0.25) * scale;
                    for (int px = 0; px < bm.Width; px++)
                        if (bm[px, 0])
                            context.FillRectangle(Brushes.Black, new Avalonia.Rect(rect.X + px * unit, rect.Y, unit + 0.4, barH));
                }
                else
                {
                    context.DrawRectangle(null, new Pen(Brushes.Crimson, 1, DashStyle.Dash), rect);
                    context.DrawText(new FormattedText(item.Code, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                        new Typeface(Geist), 10, Brushes.Crimson), rect.TopLeft);
                }
                break;
            case "qr":
                // An empty code draws nothing for a QR element.
                if (item.Code.Length > 0)
                {
                    var qr = Bars.Matrix(e, item.Code);
                    if (qr != null)
                    {
                        // Modules stay square and use the shorter side: a 60×50 pixel box with 25
                        // modules gives 2 pixels each.
                        double unit = Math.Min(rect.Width, rect.Height) / qr.Width;
                        for (int y = 0; y < qr.Height; y++)
                            for (int x = 0; x < qr.Width; x++)
                                if (qr[x, y])
                                    context.FillRectangle(Brushes.Black, new Avalonia.Rect(rect.X + x * unit, rect.Y + y * unit, unit + 0.3, unit + 0.3));
                    }
                }
                break;
        }
    }
}
