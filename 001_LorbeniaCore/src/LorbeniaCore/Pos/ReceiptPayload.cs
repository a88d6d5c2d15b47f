using System.Text.Json.Nodes;
using Lorbenia.Core.Settings;

namespace Lorbenia.Core.Pos;

/// <summary>
/// One serial on a sold line. Id links it to the register so the right
/// one is marked sold on delete; Number is what the receipt prints.
/// </summary>
public sealed record CatalogSerial(
    string Id = "", string VariantId = "", string Number = "");

/// <summary>
/// A brand in the cashier's catalog, keyed so the Brand filter can
/// narrow the search without pretending two clashing names are the
/// same brand.
/// </summary>
public sealed record CatalogBrand(string Id = "", string Name = "");

/// <summary>Price one customer group pays for one sellable line (integer minor units).</summary>
/// <param name="ProductId">The catalog product this price is for.</param>
/// <param name="VariantId">"" for the product itself rather than a variant.</param>
/// <param name="Price">Absolute price, not a delta, so it never drifts when the product's own price moves.</param>
public sealed record GroupPrice(
    string ProductId = "", string VariantId = "", long Price = 0);

/// <summary>
/// A customer pricing group. Resolution order for a sellable line: an
/// explicit price for that product/variant wins; for a variant, failing that
/// the explicit price of its product; failing that the base price less the
/// group discount; failing that nothing, so the line keeps its base price
/// rather than producing a fiction. The discount is basis points (500 = 5%).
/// </summary>
public sealed record PriceGroup(
    string Id = "",
    string Name = "",
    long DiscountBp = 0,
    IReadOnlyList<GroupPrice>? Prices = null)
{
    /// <summary>
    /// The group's price for a line, or null when the base price stands.
    /// VariantId "" is the product itself.
    /// </summary>
    public long? Price(string productId, string variantId, long basePrice)
    {
        // On duplicate entries for the same product and variant, the first in the list wins.
        var exact = (Prices ?? []).FirstOrDefault(
            p => p.ProductId == productId && p.VariantId == variantId);
        if (exact is not null) return exact.Price;
        // The product-level fallback applies only to a variant; for the product itself the exact
        // lookup above has already checked that entry.
        var product = variantId.Length == 0 ? null
            : (Prices ?? []).FirstOrDefault(p => p.ProductId == productId && p.VariantId.Length == 0);
        if (product is not null) return product.Price;
        // A zero or negative discount, or a non-positive base, yields null so the line keeps its
        // base price.
        if (DiscountBp <= 0 || basePrice <= 0) return null;
        // The discount is rounded half up to a whole minor unit: base 12345 at 500 bp gives
        // (6172500 + 5000) / 10000 = 617 off, so the price is 11728.
        return basePrice - (basePrice * DiscountBp + 5000) / 10000;
    }
}

/// <summary>
/// Builds the receipt print body from a receipt, its style and the system
/// format settings. A plain serializer, easy to pin down with a test.
/// </summary>
public static class ReceiptPayload
{
    /// <summary>
    /// The paper width is reduced to "58", "76" or "80". Any locale other than "id" prints in
    /// English.
    /// </summary>
    public static JsonObject Build(Receipt r, ReceiptStyle s, int paper,
        string locale, JsonObject system, string timezone, string logo = "")
    {
        // An empty currency falls back to IDR, which also selects the decimals used below.
        var currency = r.Currency.Length > 0 ? r.Currency : "IDR";
        // Empty parts are dropped so the note never starts, ends or doubles up on the separator.
        var note = string.Join(" · ", new[]
        {
            r.Table.Length > 0 ? $"Table: {r.Table}" : "",
            r.Footer,
        }.Where(n => n.Length > 0));
        // No payments print an empty method, and more than one prints "split"; the individual
        // amounts still go in "payments".
        var method = r.Payments.Count switch { 0 => "", 1 => r.Payments[0].Method, _ => "split" };
        var rows = new JsonArray([.. r.Lines.Select(l => new JsonObject
        {
            // Notes ride parenthesised after the name.
            ["name"] = l.Note.Length > 0 ? $"{l.Name} ({l.Note})" : l.Name,
            ["qty"] = l.Qty,
            ["unit"] = l.Unit,
            ["packed"] = l.Packed,
            ["price"] = l.UnitPrice,
            ["total"] = l.Total,
            ["discount"] = l.Discount,
            ["modifiers"] = new JsonArray([.. (l.Mods ?? []).Select(m => new JsonObject { ["name"] = m.Name, ["price"] = m.Price })]),
            ["serials"] = new JsonArray([.. (l.Serials ?? [])]),
            ["course"] = "",
        })]);
        // Drawer and copies are fixed here (no drawer kick, one copy), whatever the style says.
        return new JsonObject
        {
            ["locale"] = locale == "id" ? "id" : "en",
            ["drawer"] = false, ["copies"] = 1,
            ["receipt"] = new JsonObject
            {
                ["store"] = r.StoreName.Length > 0 ? r.StoreName : r.BusinessName,
                ["no_ref"] = r.NoRef, ["at"] = r.CreatedAt, ["issued_at"] = r.IssuedAt,
                ["cashier"] = r.Cashier, ["customer"] = r.Customer, ["table"] = r.Table,
                ["order_type"] = r.OrderType, ["sale_id"] = r.SaleId, ["lines"] = rows,
                ["subtotal"] = r.Subtotal, ["discount"] = r.Discount, ["tax"] = r.Tax,
                ["shipping"] = r.Shipping, ["service"] = r.Service,
                ["service_label"] = r.ServiceLabel, ["rounding"] = r.Rounding,
                ["total"] = r.Total, ["paid"] = r.Paid, ["change"] = r.Change,
                ["method"] = method,
                ["payments"] = new JsonArray([.. r.Payments.Select(p => new JsonObject { ["method"] = p.Method, ["amount"] = p.Amount })]),
                ["note"] = note, ["quote"] = false,
            },
            ["style"] = new JsonObject
            {
                ["fields"] = s.Fields.DeepClone(),
                ["address"] = s.Address.Length > 0 ? s.Address : r.Address,
                ["city"] = s.City, ["country"] = s.Country,
                ["phone"] = s.Phone.Length > 0 ? s.Phone : r.Phone,
                ["email"] = s.Email, ["tax_name"] = s.TaxName.Length > 0 ? s.TaxName : "PPN",
                ["url"] = s.Url.Length > 0 && r.SaleId.Length > 0 ? s.Url + r.SaleId : "",
                ["logo_url"] = logo,
                ["watermark"] = s.Watermark,
                ["layout"] = s.Layout,
                ["paper"] = Paper(paper),
                ["format"] = new JsonObject
                {
                    ["currency"] = currency,
                    ["currency_format"] = Text(system, "currency_format", "before"),
                    ["number_format"] = Text(system, "number_format", "id"),
                    ["rounding_mode"] = Text(system, "rounding_mode", "auto"),
                    ["date_format"] = Text(system, "date_format", "dd MMMM yyyy"),
                    ["timezone"] = timezone.Length > 0 ? timezone : "Asia/Jakarta",
                    ["auto_format_number"] = !string.Equals(Text(system, "auto_format_number", "true"), "false", StringComparison.OrdinalIgnoreCase),
                    ["decimals"] = LocalSettings.Decimals(currency),
                    ["month"] = locale == "id" ? "id-ID" : "en-US",
                },
            },
        };
    }

    /// <summary>
    /// A missing key, an object or array node, or an empty string all take the fallback.
    /// </summary>
    private static string Text(JsonObject o, string key, string fallback) =>
        o[key] is JsonValue v && v.ToString() is { Length: > 0 } text ? text : fallback;

    /// <summary>1–75→58, 76–79→76, anything else → 80.</summary>
    public static string Paper(int paper) => paper switch
    {
        >= 80 => "80",
        >= 76 => "76",
        > 0 => "58",
        _ => "80",
    };
}
