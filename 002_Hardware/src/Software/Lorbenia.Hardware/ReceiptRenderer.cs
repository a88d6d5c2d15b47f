/*
 * Builds ESC/POS byte streams for customer receipts, a printer test page, kitchen tickets, report
 * slips and a bare drawer kick. Each public method makes an EscPos builder, calls Init, writes
 * through its chained calls and ends with Build. Text is wrapped to the builder's Columns by the
 * Lines and Mod helpers. The receipt reads its ReceiptStyle toggles and picks header and meta
 * order by the layout string, then prints items, totals, payments and footer, and finally kicks,
 * cuts or feeds. Bold and size are set and reset around each block because ESC/POS print modes
 * stay in effect until changed.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Lorbenia.Core.Pos;
using Lorbenia.Core.Text;

namespace Lorbenia.Hardware;

/// <summary>
/// Printable art work. ESC/POS is the wire format every thermal printer
/// speaks; the bytes are built here, where no printer is needed.
/// </summary>
public static class ReceiptRenderer
{
    /// <summary>
    /// Printed centred near the end of a receipt only when the style's Watermark flag is set.
    /// </summary>
    const string Mark = "Dibuat dengan Lorbenia";

    /// <summary>
    /// A receipt in the default style at the given printer width.
    /// </summary>
    public static byte[] Render(Receipt r, int width, Func<long, string> money,
        bool cut, bool kick)
        => Render(r, ReceiptStyle.Default, width, money, cut, kick);

    /// <summary>
    /// Paper width comes from PrinterConfig.Effective with the style's paper setting, and every
    /// amount goes through the caller's money formatter. Cut and kick choose the trailing commands.
    /// </summary>
    public static byte[] Render(Receipt r, ReceiptStyle s, int width, Func<long, string> money,
        bool cut, bool kick)
    {
        var e        = new EscPos(PrinterConfig.Effective(width, s.Paper)).Init();
        var w        = e.Columns;
        var layout   = s.Layout;
        // The order number is the run of digits after the final hyphen of NoRef. Parsing and
        // printing it drops leading zeros, so "INV-00042" gives "42". Without such a suffix it is
        // empty and no order line prints.
        var seq      = Regex.Match(r.NoRef, "-(\\d+)$");
        var order    = seq.Success ? long.Parse(seq.Groups[1].Value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture) : "";
        // Each header field is blanked when its toggle is off, so the Has checks and Meta below
        // skip it without testing the toggle again.
        var cashier  = s.On("h_cashier") ? r.Cashier : "";
        // A blank customer on an enabled field prints the walk-in label instead.
        var customer = s.On("h_customer") ? (Has(r.Customer) ? r.Customer : L.T("receipt.walkin")) : "";
        var type     = s.On("h_order_type") ? r.OrderType : "";
        var noRef    = s.On("h_receipt_no") ? r.NoRef : "";
        var seqTxt   = s.On("h_seq") ? order : "";
        var at       = s.On("h_time") ? r.CreatedAt : "";
        var table    = r.Table;
        // A meta row prints only when its value is non-blank.
        void Meta(string label, string value) { if (Has(value)) e.Row(label, value); }

        e.Align('c');
        // A positive dot width marks a printer that can take images, so the logo, QR code and
        // barcode all depend on it.
        var raster   = e.Dots > 0;
        // A logo is printed as a raster image when it fits the printer;
        // a pharmacy without one gets a plus sign instead.
        if (s.On("h_logo") && s.Logo is { } logo
            && logo.WidthBytes * 8 <= e.Dots && logo.Bits.Any(b => b != 0))
        {
            e.Raster(logo).Line("");
        }
        else if (layout == "pharmacy")
        {
            e.Bold(true).Size(2, 2).Line("+").Size(1, 1).Bold(false);
        }
        // When the logo is wanted but the printer cannot print images, the business name is
        // printed in its place, even with h_name off.
        if (s.On("h_name") || (!raster && s.On("h_logo")))
        {
            e.Bold(true).Size(2, 2);
            // At double width each character takes two columns, so wrapping is at half the width:
            // 32 columns give 16.
            Lines(e, r.BusinessName, w / 2);
            e.Size(1, 1);
            // The store name is skipped when it matches the business name, ignoring case.
            if (Has(r.StoreName) && !r.StoreName.Equals(r.BusinessName, StringComparison.OrdinalIgnoreCase)) Lines(e, r.StoreName, w);
            e.Bold(false);
        }
        if (s.On("h_address"))
        {
            Lines(e, Has(s.Address) ? s.Address : r.Address, w);
        }
        // City and country are joined with ", ", and blank or disabled parts are dropped.
        Lines(e, string.Join(", ", new[] { s.On("h_city") ? s.City : "", s.On("h_country") ? s.Country : "" }
            .Where(Has)), w);
        if (s.On("h_phone"))
        {
            Lines(e, Has(s.Phone) ? s.Phone : r.Phone, w);
        }
        if (s.On("h_email")) Lines(e, s.Email, w);
        if (layout == "restaurant")
        {
            if (Has(type)) e.Bold(true).Line(EscPos.Ascii(type)).Bold(false);
            e.Line("* * *");
        }

        e.Align('l').Rule('-');

        // Each layout orders the meta rows differently. Any unknown layout falls to the default
        // order.
        switch (layout)
        {
            case "cafe":
            case "fnb":
                // Counter service: the order number is centered, where a
                // queue slip is read across the room.
                if (Has(table) || Has(seqTxt) || Has(type) || (layout == "cafe" && Has(customer)))
                {
                    e.Align('c');
                    if (Has(seqTxt))
                    {
                        e.Line(L.T("receipt.order"));
                        // Printed at triple size, for example "#42".
                        e.Bold(true).Size(3, 3).Line("#" + seqTxt).Size(1, 1).Bold(false);
                    }
                    if (layout == "cafe" && Has(customer))
                    {
                        e.Bold(true).Size(1, 2);
                        Lines(e, customer, w);
                        e.Size(1, 1).Bold(false);
                    }
                    // Order type and table become bracketed chips, such as "[Dine in]  [Table 5]".
                    // Blank ones are left out.
                    var chips = string.Join("  ", new[] { type, Has(table) ? L.T("receipt.table") + " " + table : "" }
                        .Where(Has).Select(c => "[" + c + "]"));
                    if (Has(chips)) Lines(e, chips, w);
                    e.Align('l').Rule('-');
                }
                Meta(L.T("receipt.time"), at);
                Meta(L.T("receipt.cashier"), cashier);
                // Order made to go: the name is what the pass is called by.
                if (layout == "fnb") Meta(L.T("receipt.customer"), customer);
                Meta(L.T("receipt.reference"), noRef);
                break;

            case "restaurant":
                Meta(L.T("receipt.table"), table);
                Meta(L.T("receipt.order"), seqTxt);
                Meta(L.T("receipt.customer"), customer);
                Meta(L.T("receipt.cashier"), cashier);
                Meta(L.T("receipt.reference"), noRef);
                Meta(L.T("receipt.time"), at);
                break;

            case "pharmacy":
                // Identity first: a dispensing record names the patient
                // and the pharmacist.
                Meta(L.T("receipt.customer"), customer);
                Meta(L.T("receipt.cashier"), cashier);
                Meta(L.T("receipt.reference"), noRef);
                Meta(L.T("receipt.order"), seqTxt);
                Meta(L.T("receipt.type"), type);
                Meta(L.T("receipt.time"), at);
                Meta(L.T("receipt.table"), table);
                break;

            default:
                Meta(L.T("receipt.time"), at);
                Meta(L.T("receipt.reference"), noRef);
                Meta(L.T("receipt.order"), seqTxt);
                Meta(L.T("receipt.cashier"), cashier);
                Meta(L.T("receipt.customer"), customer);
                Meta(L.T("receipt.type"), type);
                Meta(L.T("receipt.table"), table);
                break;
        }
        e.Rule('-');

        e.Bold(true)
         .Row(L.T("receipt.qty") + "  " + L.T("receipt.item"), L.T("receipt.amount"))
         .Bold(false);
        var number = 0;
        foreach (var ln in r.Lines)
        {
            number++;
            // Up to three decimals with trailing zeros dropped: 1.5 gives "1.5x" and 2 gives "2x".
            // A packed line with a unit reads like "2 box x".
            var qty   = ln.Qty.ToString("0.###", CultureInfo.InvariantCulture)
                        + (ln.Packed && Has(ln.Unit) ? " " + EscPos.Ascii(ln.Unit) + " x" : "x");
            var total = money(ln.Total);
            var price = s.On("b_unit_price") ? "@ " + money(ln.UnitPrice) + (Has(ln.Unit) ? "/" + ln.Unit : "") : "";
            if (layout == "supermarket")
            {
                // A three-digit running number, then the long name of the
                // thing.
                Lines(e, number.ToString("000", CultureInfo.InvariantCulture) + " " + ln.Name, w);
                e.Row("    " + qty + (Has(price) ? " " + price : ""), total);
            }
            else if (layout == "restaurant")
            {
                var head = qty + " " + EscPos.Ascii(ln.Name);
                // The leader fills the line exactly. With w 32, head "2x Tea" (6) and total
                // "10.00" (5), there are 32-6-5-2 = 19 dots, and 6+1+19+1+5 = 32. The test keeps
                // the dot count at zero or more.
                if (head.Length + total.Length + 2 <= w)
                {
                    e.Line(head + " " + new string('.', w - head.Length - total.Length - 2) + " " + total);
                }
                else
                {
                    Lines(e, head, w);
                    e.Row("", total);
                }
                if (Has(price)) Lines(e, price, w, "    ");
            }
            else
            {
                var head = qty + " " + EscPos.Ascii(ln.Name);
                // When name and total don't fit on one row, the name wraps on its own and the
                // total sits alone on the row below.
                if (head.Length + total.Length < w) e.Row(head, total);
                else { Lines(e, head, w); e.Row("", total); }
                if (Has(price)) Lines(e, price, w, "    ");
            }
            // A null modifier list counts as empty.
            foreach (var mod in ln.Mods ?? [])
            {
                // Only a positive modifier price is shown. Free modifiers print as a wrapped "+
                // name".
                Mod(e, mod.Name, mod.Price > 0 ? money(mod.Price) : "", w);
            }
            if (ln.Serials is { Count: > 0 } serials) Lines(e, L.T("pos.serial.line", string.Join(", ", serials)), w, "    ");
            if (ln.Discount > 0) e.Row("    " + L.T("receipt.discount"), "-" + money(ln.Discount));
            Lines(e, ln.Note, w, "    ");
        }

        e.Rule('-');
        if (layout == "supermarket")
        {
            // Sums quantities, not line count, so 1.5 kg and 2 pieces give "3.5".
            e.Line(r.Lines.Sum(l => l.Qty).ToString("0.###", CultureInfo.InvariantCulture)
                   + " " + L.T("receipt.items"));
        }
        e.Row(L.T("receipt.subtotal"), money(r.Subtotal));
        if (r.Tax != 0) e.Row(Has(s.TaxName) ? s.TaxName : L.T("receipt.tax"), money(r.Tax));
        if (r.Discount != 0) e.Row(L.T("receipt.discount"), "-" + money(r.Discount));
        if (r.Shipping != 0) e.Row(L.T("receipt.shipping"), money(r.Shipping));
        if (r.Service != 0) e.Row(Has(r.ServiceLabel) ? r.ServiceLabel : L.T("receipt.service"), money(r.Service));
        // The sign is printed apart from the formatter, so -50 prints as "-" followed by
        // money(50).
        if (r.Rounding != 0) e.Row(L.T("receipt.rounding"), (r.Rounding < 0 ? "-" : "") + money(Math.Abs(r.Rounding)));
        e.Bold(true).Size(1, 2).Row(L.T("receipt.total"), money(r.Total)).Size(1, 1).Bold(false);
        // One payment shows only its method, since the total already states the amount. Several
        // payments list each with its amount.
        if (r.Payments.Count == 1) e.Row(L.T("receipt.method"), Method(r.Payments[0].Method));
        else foreach (var p in r.Payments) e.Row(Method(p.Method), money(p.Amount));
        // "Received" is used only for a single cash payment, where change may follow. Every other
        // case says "paid".
        if (r.Payments.Count != 1 || !r.Payments[0].Method.Equals("cash", StringComparison.OrdinalIgnoreCase))
        {
            e.Row(L.T("receipt.paid"), money(r.Paid));
        }
        else e.Row(L.T("receipt.received"), money(r.Paid));
        if (r.Change > 0) e.Row(L.T("receipt.change"), money(r.Change));
        // Any underpayment prints the remaining balance.
        if (r.Total > r.Paid) e.Row(L.T("receipt.balance"), money(r.Total - r.Paid));

        if (layout == "supermarket" && r.Discount > 0)
        {
            e.Rule('-').Bold(true).Row(L.T("receipt.saved"), money(r.Discount)).Bold(false);
        }
        // The tab that comes back to the table: tip and total filled in
        // by the guest, then a signature.
        if (layout == "restaurant")
        {
            e.Rule('-')
             .Row(L.T("receipt.tip"), "__________")
             .Row(L.T("receipt.tip.total"), "__________")
             .Feed(2);
            e.Align('c').Line("____________________").Line(L.T("receipt.signature")).Align('l');
        }
        if (layout == "pharmacy")
        {
            e.Feed(2).Align('c').Line("____________________").Line(L.T("receipt.pharmacist")).Align('l');
            e.Rule('=').Bold(true).Line(L.T("receipt.warning.title")).Bold(false);
            Lines(e, L.T("receipt.warning"), w);
            e.Rule('=');
        }
        if (r.Offline)
        {
            e.Rule('-').Align('c').Bold(true);
            Lines(e, L.T("receipt.offline"), w);
            e.Bold(false);
        }

        e.Rule('-').Align('c');
        Lines(e, r.Footer, w);
        Lines(e, L.T("receipt.thanks"), w);
        if (s.On("f_notes")) Lines(e, s.Text("f_notes_text"), w);
        if (s.On("f_custom")) Lines(e, s.Text("f_custom_text"), w);
        // The QR code holds the style URL with the sale id appended, and prints only on printers
        // that can take images.
        if (raster && s.On("f_online_qr") && Has(s.Url) && Has(r.SaleId))
        {
            e.Feed(1).Qr(s.Url + r.SaleId, 5);
        }
        if (s.On("f_barcode"))
        {
            if (raster)
            {
                // The barcode image needs an image-capable printer, but the readable reference
                // below it prints whenever f_barcode is on.
                e.Feed(1).Barcode(r.NoRef).Line("");
            }
            e.Line(r.NoRef);
        }
        if (s.Watermark) e.Feed(1).Align('c').Line(Mark);
        e.Align('l');
        // The drawer kick is sent before the cut. Without a cut, four lines are fed instead.
        if (kick) e.Kick();
        return (cut ? e.Cut() : e.Feed(4)).Build();
    }

    public static byte[] Test(int width, string printerName)
    {
        // The width goes straight to EscPos here, not through PrinterConfig, so the test shows the
        // raw configured width.
        var e = new EscPos(width).Init();
        var w = e.Columns;
        e.Align('c').Bold(true).Size(2, 2);
        Lines(e, L.T("receipt.test.title"), w / 2);
        e.Size(1, 1).Bold(false);
        Lines(e, L.T("receipt.test.body"), w);
        Lines(e, printerName, w);
        // Local time, in the invariant culture.
        e.Line(DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
        // Prints exactly w digits, so the printed line shows where the configured width ends on
        // the paper.
        e.Line("01234567890123456789012345678901234567890123456789"[..w]);
        if (e.Dots > 0) e.Barcode("LORBENIA").Feed(1).Qr("https://lorbenia.example", 6);
        e.Align('l');
        return e.Cut().Build();
    }

    /// <summary>
    /// Builds a ticket for the kitchen or bar: table in large type, a station label with the time,
    /// who sent it, then each item at double height with its modifiers and detail, and an optional
    /// note after a rule. It ends with a cut or a four-line feed.
    /// </summary>
    public static byte[] Kitchen(KitchenTicket t, int width, bool cut)
    {
        var e = new EscPos(width).Init();
        var w = e.Columns;
        e.Align('c').Bold(true).Size(2, 2);
        Lines(e, t.Table, w / 2);
        e.Size(1, 1).Bold(false);
        Lines(e, L.T(t.Bar ? "receipt.bar" : "receipt.kitchen") + " · " + t.At, w);
        Lines(e, t.By, w);
        e.Align('l').Rule('-');
        foreach (var it in t.Items)
        {
            e.Bold(true).Size(1, 2);
            // Up to two decimals, so 1.5 gives "1.5 x Soup".
            Lines(e, it.Qty.ToString("0.##", CultureInfo.InvariantCulture) + " x " + it.Name, w);
            e.Size(1, 1).Bold(false);
            foreach (var mod in it.Mods ?? [])
            {
                Mod(e, mod, "", w);
            }
            if (it.Detail.Length > 0) Lines(e, it.Detail, w, "  ");
        }
        if (t.Note.Length > 0) { e.Rule('-'); Lines(e, t.Note, w); }
        return (cut ? e.Cut() : e.Feed(4)).Build();
    }

    /// <summary>A report as a slip: a title, an optional subtitle, then
    /// label and amount rows.</summary>
    public static byte[] Report(string title, string? subtitle,
        IReadOnlyList<ReportRow> rows, int width, bool cut)
    {
        // Uses the raw width like the test page.
        var e = new EscPos(width).Init();
        int w = e.Columns;
        e.Align('c').Bold(true).Size(2, 2);
        Lines(e, title, w / 2);
        e.Size(1, 1).Bold(false);
        if (Has(subtitle)) Lines(e, subtitle!, w);
        e.Align('l').Rule('-');
        foreach (var row in rows)
        {
            // A rule row prints only a divider, and its other fields are ignored.
            if (row.Rule) { e.Rule('-'); continue; }
            e.Bold(row.Bold);
            // A row with a right-hand value becomes a two-column row. Without one, the left text
            // wraps across the full width.
            if (Has(row.Right)) e.Row(row.Left, row.Right);
            else Lines(e, row.Left, w);
            e.Bold(false);
        }
        return (cut ? e.Cut() : e.Feed(4)).Build();
    }

    /// <summary>Pulses the till's cash-drawer; harmless on a bare printer.</summary>
    public static byte[] Kick() => new EscPos(80).Init().Kick().Build();

    /// <summary>
    /// Null, empty and whitespace-only strings all count as absent.
    /// </summary>
    static bool Has(string s) => !string.IsNullOrWhiteSpace(s);

    /// <summary>
    /// Prints a modifier line. With a price, it is a two-column row with "  + name" at left and the
    /// price at the right edge. Without one, it is "+ name" wrapped and indented by two spaces.
    /// </summary>
    static void Mod(EscPos e, string name, string price, int width)
    {
        if (price.Length > 0)
        {
            // A price rides the line's own right edge.
            e.Row("  + " + name, price);
            return;
        }
        Lines(e, "+ " + name, width, "  ");
    }

    static void Lines(EscPos e, string text, int width, string indent = "")
    {
        // Wraps to the width minus the indent, so indented lines still fit: width 32 with a
        // four-space indent wraps at 28.
        foreach (var line in EscPos.Wrap(text, width - indent.Length))
        {
            e.Line(indent + line);
        }
    }

    static string Method(string method)
    {
        // Looks up a "pay." key, for example "pay.cash".
        var key = "pay." + method.ToLowerInvariant();
        var translated = L.T(key);
        // When the lookup returns the key unchanged, the raw method name is printed.
        return translated != key ? translated : method;
    }
}
