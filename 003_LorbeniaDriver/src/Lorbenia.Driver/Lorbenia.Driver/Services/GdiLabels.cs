/*
 * Prints stock labels on Windows through System.Drawing. Print normalizes the job's template,
 * groups items into rows with LabelDesign.Rows, and sends one page per row to the named printer.
 * The PrintPage handler keeps a row index across pages. Draw lays out every template element for
 * each item in the row, shifted right by label width plus gap. Barcodes and QR codes from
 * Bars.Matrix are filled module by module, and a barcode that cannot be encoded falls back to its
 * code as text.
 */
using System.Drawing;
using System.Drawing.Printing;
using Lorbenia.Hardware;
using ZXing.Common;
using ZXing.QrCode;

namespace Lorbenia.Driver.Services;

// 在庫ラベルの印刷(Windows)。ジョブ1件を印刷1本にする。
public static class GdiLabels
{
    public static Task Print(GdiJob job, string printer) => Task.Run(() =>
    {
        // Non-Windows hosts fail here with a PermanentFailure, which is separate from the
        // HardwareException used below for printer problems.
        if (!OperatingSystem.IsWindows()) throw new PermanentFailure("driver_needs_windows_printer");
        LabelTemplate t = job.Template.Normalize();
        List<LabelItem[]> rows = LabelDesign.Rows(t, job.Items).ToList();
        // With no rows, nothing is printed and no PrintDocument is created; the page handler below
        // needs at least one row to index.
        if (rows.Count == 0) return;
        using var doc = new PrintDocument { PrintController = new StandardPrintController() };
        doc.PrinterSettings.PrinterName = printer;
        if (!doc.PrinterSettings.IsValid) throw new HardwareException($"{printer}: printer not found");
        // PaperSize is in hundredths of an inch: a 50 mm row gives 50 / 25.4 * 100 ≈ 196.85, which
        // rounds to 197.
        doc.DefaultPageSettings.PaperSize = new PaperSize(
            "Lorbenia", (int)Math.Round(t.RowWidthMm / 25.4 * 100), (int)Math.Round(t.HeightMm / 25.4 * 100));
        doc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
        doc.OriginAtMargins = false;
        int next = 0;
        doc.PrintPage += (_, e) =>
        {
            Graphics g = e.Graphics;
            g.PageUnit = GraphicsUnit.Millimeter;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            LabelItem[] row = rows[next];
            for (int i = 0; i < row.Length; i++) Draw(g, t, row[i], i * (t.WidthMm + t.GapMm));
            // HasMorePages stays true until the last row is drawn, so three rows give three
            // PrintPage calls with next at 0, 1 and 2.
            e.HasMorePages = ++next < rows.Count;
        };
        try { doc.Print(); }
        catch (InvalidPrinterException ex) { throw new HardwareException($"{printer}: {ex.Message}"); }
    });

    private static void Draw(Graphics g, LabelTemplate t, LabelItem item, double x0)
    {
        foreach (LabelElement e in t.Items)
        {
            float x = (float)(x0 + e.X), y = (float)e.Y;
            var r = new RectangleF(x, y, (float)e.W, (float)e.H);
            switch (e.Type)
            {
                case "name":
                case "price":
                case "text":
                    using (var font = new Font("Arial", (float)e.Size * 0.85f, e.Type == "price" ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Millimeter))
                    using (var format = new StringFormat { Trimming = StringTrimming.EllipsisWord,
                        Alignment = e.Align == "center" ? StringAlignment.Center : e.Align == "right" ? StringAlignment.Far : StringAlignment.Near })
                        g.DrawString(e.Type == "name" ? item.Name : e.Type == "price" ? item.Price : e.Text, font, Brushes.Black, r, format);
                    break;
                case "barcode":
                {
                    // The text line under the bars gets a quarter of the element height, capped at
                    // 2.4 mm; an 8 mm element gives 2.0 mm.
                    float hr = (float)Math.Min(2.4, e.H * 0.25);
                    if (LabelDesign.BarcodeValue(e, item.Code, null) is not { } c || Bars.Matrix(e, c) is not { } b)
                    {
                        if (item.Code.Length > 0) DrawText(g, item.Code, hr, r);
                        break;
                    }
                    // モジュール幅は印刷機のドットの整数倍にそろえる。
                    float dots = g.DpiX / 25.4f;
                    // Module width is a whole number of printer dots, at least one. At 203 dpi (≈
                    // 7.99 dots/mm), a 30 mm element with a 95-module code gives floor(239.8 / 95)
                    // = 2 dots ≈ 0.25 mm, and the bars are then centered.
                    float module = Math.Max(1, (float)Math.Floor(e.W * dots / b.Width)) / dots;
                    float left = x + (float)(e.W - b.Width * module) / 2;
                    // Only row 0 is read, because the bars of a linear code run the full bar
                    // height.
                    for (int cx = 0; cx < b.Width; cx++) if (b[cx, 0]) g.FillRectangle(Brushes.Black, left + cx * module, y, module, (float)e.H - hr);
                    using (var font = new Font("Arial", hr * 0.85f, GraphicsUnit.Millimeter))
                    using (var format = new StringFormat { Alignment = StringAlignment.Center })
                        g.DrawString(c, font, Brushes.Black, new RectangleF(x, y + (float)e.H - hr, (float)e.W, hr), format);
                    break;
                }
                case "qr":
                    if (item.Code.Length > 0 && Bars.Matrix(e, item.Code) is { } q)
                    {
                        // QR modules are square, sized to fit the shorter side of the element, and
                        // drawn from its top-left corner.
                        float module = (float)Math.Min(e.W, e.H) / q.Width;
                        for (int cy = 0; cy < q.Height; cy++)
                            for (int cx = 0; cx < q.Width; cx++)
                                if (q[cx, cy]) g.FillRectangle(Brushes.Black, x + cx * module, y + cy * module, module, module);
                    }
                    break;
            }
        }
    }

    // 符号化できないコードは、バーの代わりに文字のまま書く。
    private static void DrawText(Graphics g, string text, float size, RectangleF r)
    {
        using var font = new Font("Arial", size * 0.85f, GraphicsUnit.Millimeter);
        g.DrawString(text, font, Brushes.Black, r);
    }
}
