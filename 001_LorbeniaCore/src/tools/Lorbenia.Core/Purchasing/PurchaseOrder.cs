using System.Globalization;
using System.Text.Json.Nodes;
using static System.Math;
using Lorbenia.Core.Net;
using Lorbenia.Core.Stock;
using Lorbenia.Core.Pos;

namespace Lorbenia.Core.Purchasing;

/// <summary>
/// Money fields stay as typed text; callers turn them into numbers through the read function they
/// pass in.
/// </summary>
public sealed record PurchaseHeader(
    string SupplierId, string StoreId, string InvoiceNo, string Date,
    string DueDate, string Note, string OrderTax, string Shipping, string Discount);

/// <summary>
/// Buying: line, document and outstanding amounts.
/// </summary>
public static class PurchaseMath {
    /// <summary>
    /// Rounds cost times quantity half away from zero, then subtracts the discount and adds the
    /// tax, and never goes below zero. Example: qty 2.5 at cost 199 gives 497.5, which rounds to
    /// 498; with discount 50 and tax 10 the line is 458.
    /// </summary>
    public static long Line(double qty, long cost, long discount, long tax) =>
        Max(0L, (long)Round(cost * qty, MidpointRounding.AwayFromZero) - discount + tax);

    /// <summary>
    /// read is called on every line's text here, so this is only meant for lines that have already
    /// passed Validate.
    /// </summary>
    public static long Subtotal(IEnumerable<DocLine> lines, Func<string, long> read) =>
        lines.Sum(l => Line(l.Count, read(l.Cost), read(l.Discount), read(l.Tax)));

    /// <summary>
    /// A discount larger than the subtotal plus charges gives 0, never a negative total.
    /// </summary>
    public static long Total(long subtotal, long orderTax, long shipping, long discount) =>
        Max(0L, subtotal + orderTax + shipping - discount);

    /// <summary>
    /// What is still owed to the supplier, Max(0, total - returned - paid). Only a
    /// received document owes anything; any other status sits at zero.
    /// </summary>
    public static long Owed(string status, long total, long returned, long paid) =>
        status == "received" ? Max(total - returned - paid, 0L) : 0L;

    /// <summary>
    /// The badge the document shows beside its number. 'paid' is a received
    /// document whose payments reach its total.
    /// </summary>
    public static string Badge(string status, long total, long paid) =>
        status == "received" && total > 0 && paid >= total ? "paid" : status;

    /// <summary>
    /// What is still there to hand back on one item: what was bought minus what
    /// has already been returned.
    /// </summary>
    public static double Returnable(double bought,
                                    IEnumerable<(string ItemId, double Qty)> returns,
                                    string itemId) =>
        Max(0.0, bought - returns.Where(r => r.ItemId == itemId).Sum(r => r.Qty));
}

/// <summary>
/// The pure half of the wire: what counts as a sendable document, and its JSON.
/// </summary>
public static class PurchasePayload {
    /// <summary>
    /// Null for a sendable document, or an l10n key naming the first reason it is not.
    /// </summary>
    public static string? Validate(IReadOnlyList<DocLine> lines, PurchaseHeader h,
                                   Func<string, long> read) {
        // Checks run in a fixed order and only the first failure is reported: lines, then
        // quantity, then serials, then money.
        if (lines.Count == 0) {
            return "buy.err.lines";
        }
        if (lines.Any(l => l.Count <= 0)) {
            return "buy.err.qty";
        }
        if (lines.Any(l => !l.SerialsOk)) {
            return "buy.err.serials";
        }
        // Unparsable or out-of-range money text is reported as buy.err.money instead of throwing.
        try {
            foreach (var l in lines) {
                if (read(l.Cost) < 0 || read(l.Discount) < 0 || read(l.Tax) < 0) {
                    return "buy.err.money";
                }
            }
            if (read(h.OrderTax) < 0 || read(h.Shipping) < 0 || read(h.Discount) < 0) {
                return "buy.err.money";
            }
        } catch (FormatException) {
            return "buy.err.money";
        } catch (OverflowException) {
            return "buy.err.money";
        }
        return null;
    }

    /// <summary>
    /// Header and items together, in one request body.
    /// </summary>
    public static JsonObject Build(PurchaseHeader h, IReadOnlyList<DocLine> lines,
                                   Func<string, long> read, string status,
                                   string clientRef) {
        // Calls read again on every amount, so it expects a document that Validate returned null
        // for.
        var body = new JsonObject {
            ["supplier_id"] = h.SupplierId,
            ["store_id"] = h.StoreId,
            ["supplier_invoice_no"] = h.InvoiceNo.Trim(),
            ["date"] = h.Date,
            ["due_date"] = h.DueDate,
            ["status"] = status,
            ["order_tax"] = read(h.OrderTax),
            ["shipping"] = read(h.Shipping),
            ["discount"] = read(h.Discount),
            ["note"] = h.Note.Trim(),
            ["items"] = new JsonArray([.. lines.Select(l => Item(l, read))]),
        };
        // An empty client_ref leaves the key out of the body entirely.
        if (!string.IsNullOrEmpty(clientRef)) {
            body["client_ref"] = clientRef;
        }
        return body;
    }

    private static JsonObject Item(DocLine l, Func<string, long> read) {
        var item = new JsonObject {
            ["product_id"] = l.ProductId,
            ["variant_id"] = l.VariantId,
            ["name"] = l.Name,
            ["code"] = l.Code,
            ["unit_cost"] = read(l.Cost),
            ["unit"] = l.BuyUnit,
            ["qty"] = l.Count,
            ["discount"] = read(l.Discount),
            ["tax"] = read(l.Tax),
        };
        // Sent only when present.
        if (l.Batch.Trim().Length > 0) {
            item["batch_no"] = l.Batch.Trim();
        }
        if (l.Expires is { } expires) {
            item["expires_at"] = expires.ToString("yyyy-MM-dd");
        }
        if (l.HasSerial) {
            item["serials"] = new JsonArray([.. l.Serials]);
        }
        return item;
    }

    /// <summary>
    /// The user-fixable reasons for refusing a payment, including an amount over
    /// what is owed.
    /// </summary>
    public static string? ValidatePayment(string amountText, string method,
                                          long owed, Func<string, long> read) {
        long amount;
        try {
            amount = read(amountText);
        } catch (FormatException) {
            return "buy.err.money";
        }
        // The amount must be positive before the owed check runs. With owed at 0, as for any
        // document that is not received, every amount is refused as pay_over.
        if (amount <= 0) {
            return "buy.err.pay_amount";
        }
        if (amount > owed) {
            return "buy.err.pay_over";
        }
        return method.Length == 0 ? "buy.err.pay_method" : null;
    }

    public static JsonObject Payment(string amountText, string method,
                                     string reference, string note,
                                     Func<string, long> read, string clientRef) =>
        new() {
            ["amount"] = read(amountText),
            ["method"] = method,
            ["reference"] = reference.Trim(),
            ["note"] = note.Trim(),
            ["client_ref"] = clientRef,
        };

    /// <summary>
    /// A return of the picked items; rows with nothing picked are left out.
    /// </summary>
    public static JsonObject Return(
        IEnumerable<(string ItemId, double Qty, IReadOnlyList<string> Serials)> picked,
        string reason, string clientRef) => new() {
            ["reason"] = reason.Trim(),
            ["client_ref"] = clientRef,
            ["items"] = new JsonArray([.. picked
                .Where(p => p.Qty > 0)
                .Select(p => {
                    var item = new JsonObject {
                        ["purchase_item_id"] = p.ItemId,
                        ["qty"] = p.Qty,
                    };
                    // An unserialised item sends no serials at all.
                    if (p.Serials.Count > 0) {
                        item["serials"] = new JsonArray([.. p.Serials]);
                    }
                    return item;
                })]),
        };

    /// <summary>
    /// A document row as DocLine. numbered marks the row as serialised even when
    /// it carries no serials yet.
    /// </summary>
    public static DocLine LineFromItem(JsonObject it, bool numbered) {
        // numbered, or any serial already stored, makes HasSerial true.
        var serials = Serials.Read(it, "serials");
        return new DocLine {
            ItemId = Json.Str(it, "id"),
            ProductId = Json.Str(it, "product_id"),
            VariantId = Json.Str(it, "variant_id"),
            Name = Json.Str(it, "name"),
            Code = Json.Str(it, "code"),
            BuyUnit = Json.Str(it, "unit"),
            Unit = Json.Str(it, "unit"),
            HasSerial = numbered || serials.Count > 0,
            Qty = Counting.Plain(Json.Num(it, "qty")),
            Serials = serials,
            Batch = Json.Str(it, "batch_no"),
            Expires = DateTime.TryParse(Json.Str(it, "expires_at"),
                CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var x)
                ? x.Date : null,
        };
    }
}
