using ZXing;
using ZXing.OneD;

namespace Lorbenia.Hardware;

/// <summary>A text field of a planned label, in printer dots: its top left, the box width, the
/// character height and how many lines it may wrap to.</summary>
public sealed record LabelText(int X, int Y, int Width, int Size, string Text, int Lines = 1);

/// <summary>A planned CODE128 barcode in printer dots. <c>Modules</c> holds the bars (true = black),
/// each <c>Module</c> dots wide; <c>Reserve</c> is the room under the bars for the readable line.</summary>
public sealed record LabelBars(int X, int Y, int Width, int Height, int Reserve, int Module, bool[] Modules, string Value);

/// <summary>One label as <see cref="LabelRenderer"/> prints it, in printer dots, with what does not fit.</summary>
public sealed record LabelLayout(int Width, int Height, IReadOnlyList<LabelText> Texts, LabelBars? Bars,
    IReadOnlyList<string> Warnings);

/// <summary>
/// The geometry of <see cref="LabelRenderer"/>'s ZPL and TSPL labels, for a preview drawn before
/// printing. Warnings: "barcode.width" when the bars run past the label's right edge,
/// "barcode.height" when bars and readable line run past its bottom.
/// </summary>
public static class LabelPlan
{
    const int Module = 2;

    public static int Dots(double mm, int dpi) => LabelDesign.Dots(mm, dpi);

    public static LabelLayout Layout(LabelConfig c, LabelItem item, bool name, bool price, bool barcode)
    {
        var tspl = c.Language == "tspl";
        int width = Dots(c.WidthMm, c.Dpi), height = Dots(c.HeightMm, c.Dpi);
        int x = tspl ? 10 : 12, y = x;
        var texts = new List<LabelText>();
        var warnings = new List<string>();
        if (name)
        {
            var per = Math.Max(8, width / (tspl ? 12 : 14)) * (tspl ? 1 : 2);
            var text = EscPos.Ascii(item.Name.Length <= per ? item.Name : item.Name[..per]);
            texts.Add(tspl ? new(x, y, width - x, 20, text) : new(x, y, width - 24, 24, text, 2));
            y += tspl ? 30 : 54;
        }
        if (price)
        {
            texts.Add(new(x, y, width - x, tspl ? 24 : 32, EscPos.Ascii(item.Price)));
            y += tspl ? 36 : 40;
        }
        LabelBars? bars = null;
        if (barcode && item.Code.Length > 0)
        {
            var value = EscPos.Ascii(item.Code);
            var reserve = tspl ? 30 : 34;
            var matrix = new Code128Writer().encode(value, BarcodeFormat.CODE_128, 1, 1, new Dictionary<EncodeHintType, object>
            {
                [EncodeHintType.MARGIN] = 0,
                [EncodeHintType.CODE128_FORCE_CODESET_B] = !tspl,   // ZPL starts in code set B; TSPL switches by itself
            });
            var modules = Enumerable.Range(0, matrix.Width).Select(i => matrix[i, 0]).ToArray();
            bars = new(x, y, modules.Length * Module, Math.Max(30, height - y - reserve), reserve, Module, modules, value);
            if (bars.X + bars.Width > width) warnings.Add("barcode.width");
            if (bars.Y + bars.Height + reserve > height) warnings.Add("barcode.height");
        }
        return new(width, height, texts, bars, warnings);
    }
}
