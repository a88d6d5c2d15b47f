using System.Globalization;
using System.Text;
using Lorbenia.Core.Pos;

namespace Lorbenia.Hardware;

/// <summary>
/// Builds an ESC/POS byte stream. Text goes out as plain ASCII in the
/// printer's font A: 32 columns on 58 mm, 40 on 76 mm, 48 on 80 mm.
/// 76 mm rolls run on impact printers, which print no raster, QR or barcode.
/// </summary>
public sealed class EscPos(int paper)
{
    readonly List<byte> bytes = [];
    int wide = 1;

    public int Paper { get; } = PrinterConfig.PaperOf(paper);

    public int Columns => Paper switch { 58 => 32, 76 => 40, _ => 48 };

    /// <summary>Print-head dots; 0 when the printer takes no raster.</summary>
    public int Dots => PrintDots(Paper);

    public static int PrintDots(int paper) => PrinterConfig.PaperOf(paper) switch { 58 => 384, 80 => 576, _ => 0 };

    /// <summary>Widest logo the paper carries, in dots; 0 when none prints.</summary>
    public static int LogoDots(int paper) => PrintDots(paper);

    public EscPos Init() { wide = 1; return Add(0x1B, 0x40); }

    public EscPos Align(char a) => Add(0x1B, 0x61, (byte)(a == 'c' ? 1 : a == 'r' ? 2 : 0));

    public EscPos Bold(bool on) => Add(0x1B, 0x45, (byte)(on ? 1 : 0));

    /// <summary>Character size, 1 to 8 times wide and high.</summary>
    public EscPos Size(int w, int h)
    {
        wide = Math.Clamp(w, 1, 8);
        return Add(0x1D, 0x21, (byte)((wide - 1) << 4 | (Math.Clamp(h, 1, 8) - 1)));
    }

    public EscPos Line(string text) => Text(Ascii(text) + "\n");

    /// <summary>Left text and right text on one line; a left side too long for
    /// it wraps, and the right side takes the next line.</summary>
    public EscPos Row(string left, string right)
    {
        int w = Columns / wide;
        left = Ascii(left);
        right = Ascii(right);
        if (left.Length + right.Length + 1 <= w || left.Length == 0)
            return Line(left + new string(' ', Math.Max(1, w - left.Length - right.Length)) + right);
        foreach (var line in Wrap(left, w)) Line(line);
        return right.Length > 0 ? Line(right.PadLeft(w)) : this;
    }

    public EscPos Rule(char c) => Line(new string(c, Columns / wide));

    public EscPos Feed(int lines) => Add(0x1B, 0x64, (byte)Math.Clamp(lines, 0, 255));

    /// <summary>A 1-bit image (GS v 0), rows packed MSB first, 1 = ink.</summary>
    public EscPos Raster(ReceiptLogo logo)
    {
        Add(0x1D, 0x76, 0x30, 0x00, (byte)logo.WidthBytes, (byte)(logo.WidthBytes >> 8),
            (byte)logo.Height, (byte)(logo.Height >> 8));
        bytes.AddRange(logo.Bits);
        return this;
    }

    /// <summary>A QR code (model 2, error correction M) with modules of
    /// <paramref name="size"/> dots.</summary>
    public EscPos Qr(string text, int size)
    {
        var data = Encoding.ASCII.GetBytes(Ascii(text));
        int n = data.Length + 3;
        Add(0x1D, 0x28, 0x6B, 0x04, 0x00, 0x31, 0x41, 0x32, 0x00);
        Add(0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x43, (byte)Math.Clamp(size, 1, 16));
        Add(0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x45, 0x31);
        Add(0x1D, 0x28, 0x6B, (byte)n, (byte)(n >> 8), 0x31, 0x50, 0x30);
        bytes.AddRange(data);
        return Add(0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x51, 0x30);
    }

    /// <summary>A CODE128 barcode in code set B, without the readable line.</summary>
    public EscPos Barcode(string text)
    {
        var data = Encoding.ASCII.GetBytes("{B" + Ascii(text).Replace("{", "{{", StringComparison.Ordinal));
        Add(0x1D, 0x68, 80, 0x1D, 0x77, 2, 0x1D, 0x48, 0, 0x1D, 0x6B, 73, (byte)Math.Min(255, data.Length));
        bytes.AddRange(data.Take(255));
        return this;
    }

    /// <summary>Pulses the cash drawer on pin 2.</summary>
    public EscPos Kick() => Add(0x1B, 0x70, 0x00, 0x19, 0xFA);

    /// <summary>Feeds to the cutter and cuts, leaving a hinge.</summary>
    public EscPos Cut() => Add(0x1D, 0x56, 0x42, 0x00);

    public byte[] Build() => [.. bytes];

    EscPos Text(string s) { bytes.AddRange(Encoding.ASCII.GetBytes(s)); return this; }

    EscPos Add(params byte[] b) { bytes.AddRange(b); return this; }

    /// <summary>Printable ASCII: accents dropped, typographic marks made plain,
    /// control characters gone, anything else a question mark.</summary>
    public static string Ascii(string text)
    {
        var sb = new StringBuilder(text.Length);
        foreach (var c in (text ?? "").Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            sb.Append(c switch
            {
                >= ' ' and <= '~' => c.ToString(),
                '\t' or '\u00A0' or '\u2007' or '\u202F' => " ",
                '\u2018' or '\u2019' or '\u00B4' => "'",
                '\u201C' or '\u201D' => "\"",
                '\u2013' or '\u2014' or '\u2212' or '\u00B7' or '\u2022' => "-",
                '\u2026' => "...",
                '\u00D7' => "x",
                < ' ' => "",
                _ => "?",
            });
        }
        return sb.ToString();
    }

    /// <summary>Word-wraps text into lines of at most <paramref name="width"/>
    /// characters, keeping its line breaks; a word longer than a line is cut.</summary>
    public static IEnumerable<string> Wrap(string text, int width)
    {
        width = Math.Max(1, width);
        foreach (var para in (text ?? "").Replace("\r", "").Split('\n'))
        {
            var line = "";
            foreach (var word in Ascii(para).Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var rest = word;
                if (line.Length > 0 && line.Length + 1 + rest.Length <= width) { line += " " + rest; continue; }
                if (line.Length > 0) yield return line;
                while (rest.Length > width) { yield return rest[..width]; rest = rest[width..]; }
                line = rest;
            }
            if (line.Length > 0) yield return line;
        }
    }
}
