/*
 * Turns label items into ASCII printer command streams in ZPL or TSPL, chosen by the config's
 * Language, and sends them through the transport built from the config's Kind and Target. Both
 * templates convert millimetres to dots, skip items with no copies, and stack optional name, price
 * and barcode downward with a running y offset. Plain lists the same items as receipt report rows.
 * PoleDisplay drives a two-line serial customer display, opening its link on first use and
 * serialising writes through a lock.
 */
using System.Globalization;
using System.Text;
using Lorbenia.Core.Pos;

namespace Lorbenia.Hardware;

/// <summary>Describes a label roll. Millimetres are what the operator measures; dots follow.</summary>
public sealed record LabelConfig(
    string Kind = "none",
    string Target = "",
    string Language = "zpl",
    int WidthMm = 50,
    int HeightMm = 30,
    int Dpi = 203,
    int Gap = 2);

/// <summary>One label's content. The barcode is the SKU the scanner will look up again.</summary>
public sealed record LabelItem(string Name, string Code, string Price, int Copies = 1);

/// <summary>
/// Native templates for label printers: ZPL and TSPL. Both are plain ASCII command streams.
/// </summary>
public static class LabelRenderer
{
    /// <summary>
    /// Rounds to the nearest dot: 50 mm at 203 dpi is 50*203/25.4 = 399.6, giving 400.
    /// </summary>
    static int Dots(double mm, int dpi) => (int)Math.Round(mm * dpi / 25.4);

    static string Clip(string s, int n) => s.Length <= n ? s : s[..n];

    /// <summary>
    /// Any Language other than "tspl", including an unknown one, renders ZPL.
    /// </summary>
    public static byte[] Render(
        LabelConfig c, IEnumerable<LabelItem> items, bool name = true, bool price = true, bool barcode = true)
        => Encoding.ASCII.GetBytes(c.Language == "tspl"
            ? Tspl(c, items, name, price, barcode)
            : Zpl(c, items, name, price, barcode));

    public static string Zpl(LabelConfig c, IEnumerable<LabelItem> items, bool name, bool price, bool barcode)
    {
        var width = Dots(c.WidthMm, c.Dpi);
        var length = Dots(c.HeightMm, c.Dpi);
        // A rough character count per line with a floor of 8: a 400-dot label gives 28, so the
        // name is clipped to 56 characters for the two-line field block.
        var per = Math.Max(8, width / 14);
        var sb = new StringBuilder();
        foreach (var item in items.Where(i => i.Copies > 0))
        {
            // ^CI28 selects UTF-8; EscPos.Ascii still reduces every field to ASCII.
            var y = 12;
            sb.Append(CultureInfo.InvariantCulture, $"^XA^CI28^PW{width}^LL{length}^LH0,0");
            if (name)
            {
                // The field block spans the width minus a 12-dot margin on each side and wraps to
                // at most two lines.
                sb.Append(CultureInfo.InvariantCulture, $"^FO12,{y}^A0N,24,24^FB{width - 24},2,0,L^FD{EscPos.Ascii(Clip(item.Name, per * 2))}^FS");
                y += 54;
            }
            if (price)
            {
                sb.Append(CultureInfo.InvariantCulture, $"^FO12,{y}^A0N,32,32^FD{EscPos.Ascii(item.Price)}^FS");
                y += 40;
            }
            if (barcode && item.Code.Length > 0)
                sb.Append(CultureInfo.InvariantCulture, $"^FO12,{y}^BY2^BCN,{Math.Max(30, length - y - 34)},Y,N,N^FD{EscPos.Ascii(item.Code)}^FS");

            // Each item is its own format, so ^PQ sets copies per item.
            sb.Append(CultureInfo.InvariantCulture, $"^PQ{item.Copies}^XZ\n");
        }
        return sb.ToString();
    }

    public static string Tspl(LabelConfig c, IEnumerable<LabelItem> items, bool name, bool price, bool barcode)
    {
        var width = Dots(c.WidthMm, c.Dpi);
        var length = Dots(c.HeightMm, c.Dpi);
        // TSPL prints the name on one line, so it is clipped to a single line's estimate: 400/12 =
        // 33.
        var per = Math.Max(8, width / 12);
        var sb = new StringBuilder();
        // The size and gap header is written once, in millimetres, ahead of every item.
        sb.Append(CultureInfo.InvariantCulture, $"SIZE {c.WidthMm} mm,{c.HeightMm} mm\r\nGAP {c.Gap} mm,0 mm\r\nDIRECTION 1\r\n");
        foreach (var item in items.Where(i => i.Copies > 0))
        {
            var y = 10;
            // Clears the image buffer so the previous item's fields are not printed again.
            sb.Append("CLS\r\n");
            if (name)
            {
                sb.Append(CultureInfo.InvariantCulture, $"TEXT 10,{y},\"2\",0,1,1,\"{Quote(Clip(item.Name, per))}\"\r\n");
                y += 30;
            }
            if (price)
            {
                sb.Append(CultureInfo.InvariantCulture, $"TEXT 10,{y},\"3\",0,1,1,\"{Quote(item.Price)}\"\r\n");
                y += 36;
            }
            if (barcode && item.Code.Length > 0)
            {
                sb.Append(CultureInfo.InvariantCulture, $"BARCODE 10,{y},\"128\",{Math.Max(30, length - y - 30)},1,0,2,2,\"{Quote(item.Code)}\"\r\n");
            }
            sb.Append(CultureInfo.InvariantCulture, $"PRINT 1,{item.Copies}\r\n");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Double quotes delimit TSPL strings, so any left in the text become apostrophes.
    /// </summary>
    static string Quote(string s) => EscPos.Ascii(s).Replace("\"", "'", StringComparison.Ordinal);

    /// <summary>Labels as a list for the receipt printer: name and copies, then code and price.</summary>
    public static IReadOnlyList<ReportRow> Plain(IEnumerable<LabelItem> items) =>
        items.Where(i => i.Copies > 0)
            .SelectMany(i => new ReportRow[] { new(i.Name, "x" + i.Copies, Bold: true), new(i.Code, i.Price), new("", Rule: true) })
            .ToList();

    /// <summary>
    /// A null transport means no printer is set up, which throws instead of silently dropping the
    /// label.
    /// </summary>
    public static Task Print(LabelConfig c, byte[] data, CancellationToken ct = default)
        => (PrinterConfig.Transport(new PrinterConfig(c.Kind, c.Target, 0, 9600, true, true, true)) ??
            throw new HardwareException("Label printer is not configured"))
            .Send(data, ct);
}

/// <summary>The customer display. Two 20-character lines.</summary>
public sealed class PoleDisplay : IDisposable
{
    string port;
    int baud;
    /// <summary>
    /// Send runs on the thread pool, so this lock keeps concurrent writes and Dispose from
    /// interleaving on the link.
    /// </summary>
    readonly object gate = new();
    SerialLink? link;

    public PoleDisplay(string port, int baud = 9600) => (this.port, this.baud) = (port, baud);

    public Task Show(string line1, string line2)
    {
        var one = Row(1, line1);
        var two = Row(2, line2);
        var data = new byte[one.Length + two.Length];
        var at = 0;
        one.CopyTo(data, at);
        at += one.Length;
        two.CopyTo(data.AsSpan(at));
        at += two.Length;
        return Send(data);
    }

    public Task Clear() => Send([0x0C]);

    static byte[] Row(int n, string text)
    {
        var prefix = new List<byte> { 0x1F, 0x24, 0x01, (byte)n };
        // Padded or cut to exactly 20 characters so a shorter text overwrites the whole row.
        prefix.AddRange(Encoding.ASCII.GetBytes(EscPos.Ascii(text).PadRight(20)[..20]));
        return [.. prefix];
    }

    Task Send(byte[] data) => Task.Run(() =>
    {
        lock (gate)
        {
            try
            {
                if (link == null)
                {
                    // The link opens on first use and gets ESC @ once, before any data.
                    link = new SerialLink(port, baud, null).Open();
                    link.Write([0x1B, 0x40]);
                }
                link.Write(data);
            }
            catch (HardwareException)
            {
                // A failed write drops the link so the next Send reopens and reinitialises it; the
                // error still reaches the caller.
                link?.Dispose();
                link = null;
                throw;
            }
        }
    });

    /// <summary>
    /// Takes the same lock as Send; a later Send opens a fresh link.
    /// </summary>
    public void Dispose()
    {
        lock (gate)
        {
            link?.Dispose();
            link = null;
        }
    }
}
