/*
 * Turns label items into printer command bytes in ZPL or TSPL. Render normalizes the template, and
 * Rows expands each item by its copy count and groups the labels into printed rows of up to three
 * columns. For each row it writes one label frame, then hands every template element of every
 * column to Zpl or Tspl at that column's dot offset. Barcode checks go through BarcodeValue and
 * Ean13, and one warnings list is shared across the whole render so each bad EAN-13 is reported
 * once.
 */
using System.Globalization;
using System.Text;

namespace Lorbenia.Hardware;

public sealed record LabelOutput(byte[] Data, IReadOnlyList<string> Warnings);

/// <summary>
/// Wire-format renderers for label stock: ZPL II and TSPL. All output is plain ASCII.
/// </summary>
public static class LabelDesign
{
    /// <summary>
    /// Converts millimetres to printer dots, rounded; for example 50 mm at 203 dpi gives 399.6,
    /// which rounds to 400.
    /// </summary>
    public static int Dots(double mm, int dpi) => (int)Math.Round(mm * dpi / 25.4);

    /// <summary>Fill or verify the EAN-13 check digit; null when the text is not a 12/13-digit GTIN.</summary>
    public static string? Ean13(string code)
    {
        code = code.Trim();
        if (code.Length is not (12 or 13) || !code.All(char.IsAsciiDigit)) return null;
        int sum = 0;
        // Digits in even positions weigh 1 and odd positions weigh 3; for 400638133393 the sum is
        // 89.
        for (var i = 0; i < 12; i++) sum += (code[i] - '0') * (i % 2 == 0 ? 1 : 3);
        // The outer modulo turns a sum ending in 0 into check digit 0 instead of 10; a sum of 89
        // gives (10 - 9) % 10 = 1.
        var check = (char)('0' + (10 - sum % 10) % 10);
        // A 13-digit code with the wrong last digit is rejected, while a 12-digit code gets the
        // computed digit appended.
        return code.Length == 13 && code[12] != check ? null : code[..12] + check;
    }

    /// <summary>Encodable barcode text for an element, or null when it cannot be printed as barcode
    /// (empty, not a valid EAN-13, or non-printable characters for code128).</summary>
    public static string? BarcodeValue(LabelElement e, string code, List<string>? warnings = null)
    {
        code = code.Trim();
        if (code.Length == 0) return null;
        if (e.Format == "ean13")
        {
            var v = Ean13(code);
            // The warning key includes the code, and the Contains check keeps many copies of one
            // item from adding repeated warnings.
            if (v is null && warnings is not null && !warnings.Contains("ean13:" + code)) warnings.Add("ean13:" + code);
            return v;
        }
        return code.All(c => c is >= ' ' and <= '~') ? code : null;   // code128: printable ASCII only
    }

    /// <summary>Approximate module count of the barcode symbol, for fit-to-width sizing (EAN-13 is
    /// always 95 modules).</summary>
    public static int Modules(LabelElement e, string value) => e.Format == "ean13" ? 95 : 11 * (value.Length + 3) + 2;

    /// <summary>
    /// Each item's copies are clamped to 0–999, and the whole job is capped at 5000 labels.
    /// Chunking by column count means the last row may be short; for example, 7 labels across 3
    /// columns give rows of 3, 3 and 1.
    /// </summary>
    public static IEnumerable<LabelItem[]> Rows(LabelTemplate t, IEnumerable<LabelItem> items)
    {
        var all = items.SelectMany(i => Enumerable.Repeat(i, Math.Clamp(i.Copies, 0, 999))).Take(5000);
        return all.Chunk(Math.Clamp(t.Columns, 1, 3));
    }

    public static LabelOutput Render(LabelTemplate template, IEnumerable<LabelItem> items)
    {
        var t = template.Normalize();
        var warnings = new List<string>();
        var sb = new StringBuilder();
        // TSPL gives the stock size and gap once, before any label; ZPL instead sizes each label
        // inside its own ^XA…^XZ frame.
        if (t.Language == "tspl")
            sb.Append(CultureInfo.InvariantCulture, $"SIZE {Mm(t.RowWidthMm)} mm,{Mm(t.HeightMm)} mm\r\nGAP {Mm(t.GapMm)} mm,0 mm\r\nDIRECTION 1\r\n");
        foreach (var row in Rows(t, items))
        {
            if (t.Language == "tspl") sb.Append("CLS\r\n");
            else sb.Append(CultureInfo.InvariantCulture, $"^XA^CI28^PW{Dots(t.RowWidthMm, t.Dpi)}^LL{Dots(t.HeightMm, t.Dpi)}^LH0,0");
            for (var c = 0; c < row.Length; c++)
            {
                // Columns start at multiples of width plus gap; with 33 mm stock and a 2 mm gap,
                // column 2 starts at 70 mm, which is 559 dots at 203 dpi.
                var x0 = Dots(c * (t.WidthMm + t.GapMm), t.Dpi);
                foreach (var e in t.Items)
                {
                    if (t.Language == "tspl") Tspl(sb, t, e, row[c], x0, warnings);
                    else Zpl(sb, t, e, row[c], x0, warnings);
                }
            }
            sb.Append(t.Language == "tspl" ? "PRINT 1,1\r\n" : "^PQ1^XZ\n");
        }
        // Encoding.ASCII replaces any non-ASCII character that is left with '?'.
        return new(Encoding.ASCII.GetBytes(sb.ToString()), warnings);
    }

    static string Mm(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Barcode and QR elements get an empty string here because they read item.Code directly.
    /// </summary>
    static string Content(LabelElement e, LabelItem item) => e.Type switch
    {
        "name" => item.Name,
        "price" => item.Price,
        "text" => e.Text,
        _ => "",
    };

    /// <summary>
    /// Both limits are floored to 1, so a box too small to fit one character or one line still
    /// prints a single truncated line.
    /// </summary>
    static List<string> Lines(string text, int perLine, int maxLines) =>
        EscPos.Wrap(text, Math.Max(1, perLine)).Take(Math.Max(1, maxLines)).ToList();

    /// <summary>
    /// Characters in the bad set become spaces, so label text cannot end the quoted or field data
    /// in the command.
    /// </summary>
    static string Strip(string s, string bad) => new(EscPos.Ascii(s).Select(c => bad.Contains(c) ? ' ' : c).ToArray());

    static void Zpl(StringBuilder sb, LabelTemplate t, LabelElement e, LabelItem item, int x0, List<string> warnings)
    {
        var x = x0 + Dots(e.X, t.Dpi); var y = Dots(e.Y, t.Dpi);
        var w = Dots(e.W, t.Dpi); var h = Dots(e.H, t.Dpi);
        var a = e.Align == "center" ? "C" : e.Align == "right" ? "R" : "L";
        switch (e.Type)
        {
            case "name" or "price" or "text":
                // Text is never smaller than 8 dots.
                var size = Math.Max(8, Dots(e.Size, t.Dpi));
                // Only names wrap. Capacity is estimated from font size: with a 376-dot box and
                // size 24, that is 376 / 13.2 = 28 characters per line, and a 72-dot height gives
                // 72 / 27.6 = 2 lines.
                var lines = e.Type == "name" ? Lines(Content(e, item), (int)(w / (size * 0.55)), (int)(h / (size * 1.15))) : [Content(e, item)];
                for (var i = 0; i < lines.Count; i++)
                    if (lines[i].Length > 0) sb.Append(CultureInfo.InvariantCulture, $"^FO{x},{y + (int)(i * size * 1.15)}^A0N,{size},{size * 9 / 10}^FB{w},1,0,{a}^FD{Strip(lines[i], "^~\\")}^FS");
                break;
            case "barcode":
                var code = BarcodeValue(e, item.Code, warnings);
                if (code is null)
                {
                    // An unencodable code is still printed as plain text, so the label carries the
                    // value.
                    if (item.Code.Length > 0) sb.Append(CultureInfo.InvariantCulture, $"^FO{x},{y}^A0N,20,18^FB{w},1,0,L^FD{Strip(item.Code, "^~\\")}^FS");   // readable beats guessing
                    break;
                }
                // With a 376-dot box and EAN-13's 95 modules, the module width is 3. The symbol is
                // then 285 dots wide and centred with a 45-dot left offset; when the symbol cannot
                // fit, the width stays 1 and the offset 0.
                var mw = Math.Clamp(w / Modules(e, code), 1, 10);          // module width in dots
                var left = x + Math.Max(0, (w - mw * Modules(e, code)) / 2);
                // Bar height is the box height less 22 dots, with a floor of 20.
                var bh = Math.Max(20, h - 22);
                if (e.Format == "ean13")
                    sb.Append(CultureInfo.InvariantCulture, $"^FO{left},{y}^BY{mw}^BEN,{bh},Y,N^FD{code[..12]}^FS");
                else
                    sb.Append(CultureInfo.InvariantCulture, $"^FO{left},{y}^BY{mw}^BCN,{bh},Y,N,N^FD{Strip(code, "^~\\")}^FS");
                break;
            case "qr":
                if (item.Code.Length > 0)
                {
                    // The size estimate comes from the content length, so a 15-character code in a
                    // 200-dot box gets 200 / 29 = 6 dots per module.
                    var qm = Math.Clamp(Math.Min(w, h) / QrModules(item.Code), 1, 10);
                    sb.Append(CultureInfo.InvariantCulture, $"^FO{x},{y}^BQN,2,{qm}^FDQA,{Strip(item.Code, "^~\\")}^FS");
                }
                break;
        }
    }

    static int QrModules(string content) => content.Length <= 20 ? 29 : content.Length <= 40 ? 37 : 45;

    /// <summary>
    /// Picks the largest bitmap font whose cell height fits the target, and falls back to font 1; a
    /// 40-dot target picks font 4 (24×32).
    /// </summary>
    static (string font, int cw, int ch) TsplFont(int target) =>
    new (string font, int cw, int ch)[]
    {
        ("1", 8, 12), ("2", 12, 20), ("3", 16, 24), ("4", 24, 32), ("5", 32, 48),
    }.LastOrDefault(f => f.ch <= target, (font: "1", cw: 8, ch: 12));

    static void Tspl(StringBuilder sb, LabelTemplate t, LabelElement e, LabelItem item, int x0, List<string> warnings)
    {
        var x = x0 + Dots(e.X, t.Dpi); var y = Dots(e.Y, t.Dpi);
        var w = Dots(e.W, t.Dpi); var h = Dots(e.H, t.Dpi);
        switch (e.Type)
        {
            case "name" or "price" or "text":
                var (font, cw, ch) = TsplFont(Dots(e.Size, t.Dpi));
                // A 100-dot target uses font 5 with multiplier 100 / 48 = 2.
                var mul = Math.Clamp(Dots(e.Size, t.Dpi) / ch, 1, 8);   // bitmap fonts only scale by integers
                var lh = ch * mul + 2;
                var lines = e.Type == "name" ? Lines(Content(e, item), w / (cw * mul), h / lh) : [Content(e, item)];
                for (var i = 0; i < lines.Count; i++)
                {
                    if (lines[i].Length == 0) continue;
                    var s = Strip(lines[i], "\"");
                    // Alignment uses the font's fixed cell width; text wider than the box gets no
                    // indent.
                    var indent = Math.Max(0, w - s.Length * cw * mul);
                    var lx = x + (e.Align == "center" ? indent / 2 : e.Align == "right" ? indent : 0);
                    sb.Append(CultureInfo.InvariantCulture, $"TEXT {lx},{y + i * lh},\"{font}\",0,{mul},{mul},\"{s}\"\r\n");
                }
                break;
            case "barcode":
                var code = BarcodeValue(e, item.Code, warnings);
                if (code is null)
                {
                    if (item.Code.Length > 0) sb.Append(CultureInfo.InvariantCulture, $"TEXT {x},{y},\"2\",0,1,1,\"{Strip(item.Code, "\"")}\"\r\n");
                    break;
                }
                var nm = Math.Clamp(w / Modules(e, code), 1, 10);
                var left = x + Math.Max(0, (w - nm * Modules(e, code)) / 2);
                // The wide bar is set to twice the narrow module width, and EAN-13 is sent as its
                // 12 data digits.
                sb.Append(CultureInfo.InvariantCulture, $"BARCODE {left},{y},\"{(e.Format == "ean13" ? "EAN13" : "128")}\",{Math.Max(20, h - 22)},2,0,{nm},{nm * 2},\"{(e.Format == "ean13" ? code[..12] : Strip(code, "\""))}\"\r\n");
                break;
            case "qr":
                if (item.Code.Length > 0)
                {
                    var m = Math.Clamp(Math.Min(w, h) / QrModules(item.Code), 1, 10);
                    sb.Append(CultureInfo.InvariantCulture, $"QRCODE {x},{y},M,{m},A,0,\"{Strip(item.Code, "\"")}\"\r\n");
                }
                break;
        }
    }
}
