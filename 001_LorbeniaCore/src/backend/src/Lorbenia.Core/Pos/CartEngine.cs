using System.Security.Cryptography;
using System.Text;

namespace Lorbenia.Core.Pos;

/// <summary>The one pricing engine the register runs. No I/O; every clock a parameter.</summary>
public static class CartEngine
{
    /// <summary>THE rule the cashier must follow: when a staff member rings it, a
    /// discount — a line's, the order's, or a waived charge — needs a manager. Pure,
    /// so the UI can ask the same question without sending a failing request.</summary>
    public static bool NeedsManager(string role, long discount, IReadOnlyList<CartLine> lines,
        bool serviceWaived) =>
        role == "staff" && (discount > 0 || serviceWaived || lines.Any(l => l.Discount > 0));

    /// <summary>A quantity as the cashier types it: finite, locale-tolerant.</summary>
    public static double? ParseQty(string? text)
    {
        // A comma is read as the decimal point, so "1,5" gives 1.5, and "1.234,5" fails and
        // returns null. Null, blank, NaN and infinities give null; zero and negatives pass
        // through.
        if (!double.TryParse((text ?? "").Trim().Replace(',', '.'),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var q) || !double.IsFinite(q))
            return null;
        return q;
    }

    /// <summary>The mode a store's register runs, from its business type.</summary>
    public static PosMode ModeOf(string businessType) => businessType switch
    {
        "supermarket" or "wholesaler" => PosMode.Supermarket,
        "coffee_shop" => PosMode.Coffee,
        "pharmacy" => PosMode.Pharmacy,
        "restaurant_fnb" => PosMode.Restaurant,
        _ => PosMode.General,
    };

    /// <summary>The store's wall clock. An unknown zone id falls back to the host's.</summary>
    public static TimeZoneInfo ZoneOf(string id)
    {
        try
        {
            // A null id raises ArgumentNullException, which is an ArgumentException and so also
            // falls back to the host's zone.
            return TimeZoneInfo.FindSystemTimeZoneById(id);
        }
        catch (Exception ex) when (ex is ArgumentException or TimeZoneNotFoundException or
                                        InvalidTimeZoneException)
        {
            // Nothing fails on a bad zone id: the register prices off the host's clock.
            return TimeZoneInfo.Local;
        }
    }

    // The single point where "now" becomes a wall clock, so the sheet and the fold
    // can never disagree about what day it is.
    private static DateTimeOffset Clock(TimeZoneInfo zone, DateTimeOffset? now) =>
        now ?? TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, zone);

    /// <summary>The day part of a batch's timestamp.</summary>
    private static string Day(string? text) => (text ?? "").Length > 10 ? text![..10] : (text ?? "");

    /// <summary>The money of a cart — what the sheet draws, word for word what the
    /// sale posts. The one pricing path: while the quantity-ladder flag is OFF no
    /// line is tiered.</summary>
    public static Priced PriceLines(
        Catalog cat,
        IReadOnlyList<CartLine> lines,
        long orderDiscount,
        long redeemValue,
        TimeZoneInfo zone,
        DateTimeOffset? now = null,
        ServiceCharge? service = null,
        CashRounding? rounding = null,
        Promo? voucher = null)
    {
        // An empty cart has no totals and no error.
        if (lines.Count == 0) return new Priced(Array.Empty<long>(), Array.Empty<bool>(), null, null);
        // A custom line is its typed price and bypasses the ladder; with the flag
        // off no line is tiered. A price set by hand stands over both.
        var tiers = lines.Select(l =>
            !cat.QtyPricing || l.UnitPrice is not null || l.ManualPrice is not null ? null :
            Pricing.PickTier(cat.Tiers, l.ProductId, l.VariantId, l.BaseQty)).ToList();
        var unit = lines.Select((l, i) =>
        {
            // A hand-set price wins; otherwise the tier price, or the base unit when no tier
            // applies, is packed. Modifiers always add on top, even over a hand-set price.
            var b = l.ManualPrice ?? Packing.Sell(tiers[i] ?? l.BaseUnit, l.F, l.UnitPrice);
            // Modifiers ride on top of the packed price.
            return Pricing.WithModifiers(b, l.Chosen.Select(p => p.Price));
        }).ToList();
        // One flag per line, parallel to unit by index.
        var tier = tiers.Select(t => t is not null).ToList();
        // One discounted line is enough; the order discount itself may be zero.
        var orderDiscountApplied = orderDiscount > 0 || lines.Any(l => l.Discount > 0);
        // A voucher joins the store's deals; with promotions off it is the only deal.
        var deals = voucher is null
            ? cat.Promotions
            : (cat.PromotionsOn ? cat.Promotions : Array.Empty<Promo>()).Concat([voucher]).ToArray();
        // A hand discount on any line or on the order turns off both the automatic deal and the
        // voucher, so a discount and a deal never stack. The deal is judged at the store's wall
        // clock.
        var deal = (cat.PromotionsOn || voucher is not null) && !orderDiscountApplied
            ? Pricing.BestPromo(deals, cat.StoreId,
                lines.Select((l, i) => new PromoLine(l.ProductId, l.VariantId, l.CategoryId,
                    l.BrandId, unit[i], l.Qty)).ToList(), Clock(zone, now))
            : null;
        var inputs = lines.Select((l, i) => new LineInput(unit[i], l.Qty, l.Discount,
            cat.Tax.ForProduct(l.TaxRate, l.TaxType))).ToList();
        try
        {
            // Unit prices and tier flags come back even when pricing fails, so the sheet can still
            // draw each line.
            return new Priced(unit, tier,
                Pricing.PriceCart(inputs, deal, orderDiscount, 0L, redeemValue, null, 0L, service,
                    rounding), null);
        }
        catch (PricingError e)
        {
            // A pricing error is reported, not thrown: the sheet still draws.
            return new Priced(unit, tier, null, e.Message);
        }
    }

    /// <summary>The money of a cart sold to a customer of a price group: every line not
    /// priced by hand starts from the group's price for it, the rest as above.</summary>
    public static Priced PriceLines(Catalog cat, IReadOnlyList<CartLine> lines, long orderDiscount,
        long redeemValue, TimeZoneInfo zone, ServiceCharge? Service, CashRounding? Rounding,
        Promo? Voucher, string? PriceGroupId) =>
        PriceLines(cat, cat.PriceGroups.FirstOrDefault(g => g.Id == PriceGroupId) is { } group
                ? [.. lines.Select(l => l.ManualPrice is null && group.Price(l.ProductId, l.VariantId, l.Price) is { } p
                    ? l with { Price = p } : l)]
                : lines,
            orderDiscount, redeemValue, zone, null, Service, Rounding, Voucher);

    /// <summary>The table's living bill in money — the subtotal with the store's
    /// dine-in service charge and cash rounding, so the sheet draws what billing
    /// orders; a pricing error falls back to the subtotal.</summary>
    public static long TableBill(Catalog cat, long subtotal)
    {
        try
        {
            // The subtotal is priced as one line of quantity 1 at the store's tax, with the
            // dine-in charge and cash rounding.
            return Pricing.PriceCart(
                [new LineInput(subtotal, 1, 0, cat.Tax)], null, 0L, 0L, 0L, null, 0L,
                service: cat.Cashier.Service("dine_in", false, cat.Tax),
                rounding: cat.Cashier.Rounding(cash: true)).Total;
        }
        catch (PricingError)
        {
            // The fallback carries no service charge and no rounding.
            return subtotal;
        }
    }

    /// <summary>The money of a held table: the engine above with the order's own
    /// discount and the automatic deal, never a terminal-local voucher, and the
    /// order type's service charge, so a cashier paying on the handheld bills what
    /// the list draws.</summary>
    public static Priced TableLines(Catalog cat, HeldOrder held, TimeZoneInfo zone) =>
        PriceLines(cat, held.Lines, held.Discount, 0L, zone, null,
            cat.Cashier.Service(held.OrderType, false, cat.Tax), cat.Cashier.Rounding(cash: true));

    /// <summary>A catalog line as the cart holds it: flat, already packed with the
    /// unit's own factor, its sell unit pinned. One line per
    /// (product, variant, batch, PACKING, preferences).</summary>
    public static CartLine ToLine(CatalogProduct p, CatalogVariant? v, CatalogBatch? batch,
        string mods, string note, IReadOnlyList<ModPick>? picks = null, PackUnit? pack = null) =>
        new($"{p.Id}:{v?.Id}:{batch?.Id}{(pack is null ? "" : "~" + pack.Id)}" +
                // Line identity carries the CHOSEN MODIFIERS too.
                (CartWire.KeyOf(picks ?? Array.Empty<ModPick>()) is { Length: > 0 } mk
                    ? "#" + mk + "#" + note
                    : (mods.Length > 0 || note.Length > 0 ? "#" + mods + "#" + note : "")),
            p.Id, v is not null ? $"{p.Name} · {v.Name}" : p.Name, v?.Price ?? p.Price,
            v?.Id ?? "", batch?.Id ?? "", batch?.BatchNo ?? "", Day(batch?.ExpiresAt),
            batch?.Qty ?? -1, v?.Code is { Length: > 0 } vc ? vc : p.Code, p.Unit,
            p.CategoryId ?? "", p.BrandId ?? "", p.TaxRate, p.TaxType,
            v?.WholesalePrice ?? p.WholesalePrice, false, 1, 0,
            (picks is { Count: > 0 } ? string.Join(" · ", picks.Select(x => x.Name)) : mods), note,
            0, picks,
            pack?.Id ?? "", pack?.Name ?? "", pack?.Factor ?? 1, pack?.Price, p.Station,
            p.SoldByWeight);

    /// <summary>A line at a new count, never past what the source held at
    /// THIS line's packing.</summary>
    public static CartLine WithQty(CartLine line, double qty) =>
        line with { Qty = line.MaxQty >= 0 ? Math.Min(line.MaxQty / line.F, qty) : qty };

    /// <summary>A line carrying these serial numbers, one piece each; the loose ones
    /// (typed by hand, not on the roster) stay marked.</summary>
    public static CartLine WithSerials(CartLine line, IReadOnlyList<string> numbers, IReadOnlyList<string> loose)
    {
        // Duplicates collapse by exact, case-sensitive match, so the quantity is the distinct
        // count.
        var all = numbers.Distinct(StringComparer.Ordinal).ToList();
        // A loose number is kept only if it is also among the numbers.
        return line with { Serials = all, Unverified = [.. loose.Where(all.Contains)], Qty = all.Count };
    }

    /// <summary>A fresh line: an existing identity folds in (its serials with it). Returns a new list.</summary>
    public static IReadOnlyList<CartLine> Add(IReadOnlyList<CartLine> lines, CartLine line) =>
        lines.Any(l => l.Key == line.Key)
            ? lines.Select(l => l.Key != line.Key ? l
                : l.HasSerial || line.HasSerial
                    ? WithSerials(l, [.. l.Serials ?? [], .. line.Serials ?? []], [.. l.Unverified ?? [], .. line.Unverified ?? []])
                    : WithQty(l, l.Qty + line.Qty)).ToList()
            : [.. lines, WithQty(line, line.Qty)];

    /// <summary>
    /// Only the first ten characters count, and they must be exactly yyyy-MM-dd. Any other text
    /// reads as no expiry, which Batches treats as live forever.
    /// </summary>
    private static DateOnly? Expiry(string? text) =>
        text is { Length: >= 10 } && DateOnly.TryParseExact(text[..10], "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var d) ? d : null;

    /// <summary>A product's live batches: the cashier consumes AND sweeps the same
    /// rows, so an expired batch is gone from both and a variant's own batch beats
    /// another variant's. No expiry means forever live; undated sorts last.</summary>
    public static IReadOnlyList<BatchOption> Batches(Catalog cat, CatalogProduct p,
        CatalogVariant? v, TimeZoneInfo zone, DateTimeOffset? now = null)
    {
        // Today is the calendar day at the store's clock, not the host's or UTC. A batch expiring
        // today stays live with 0 days left.
        var today = DateOnly.FromDateTime(Clock(zone, now).DateTime);
        // A batch with no variant serves every variant of the product. With no variant chosen,
        // every batch of the product is offered.
        return cat.Batches
            .Where(b => b.ProductId == p.Id && b.Qty > 0 &&
                (v is null || b.VariantId.Length == 0 || b.VariantId == v.Id))
            .Select(b => (b, d: Expiry(b.ExpiresAt)))
            .Where(x => x.d is null || x.d >= today)
            .Select(x => new BatchOption(x.b, x.d is null ? null : x.d.Value.DayNumber - today.DayNumber))
            .OrderBy(o => o.Batch.ExpiresAt is null ? "9999" : Day(o.Batch.ExpiresAt),
                StringComparer.Ordinal)
            .ThenBy(o => o.Batch.BatchNo, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>Every ACTIVE, in-range PRODUCT deal as product id → name: the
    /// slate's affordance decoration (which tiles carry a deal). Pure and
    /// zone-relative like every other gate; promotions-off is an EMPTY map, so
    /// the slate says what the server prices.</summary>
    public static IReadOnlyDictionary<string, string> PromoLabels(Catalog? cat,
        TimeZoneInfo zone, DateTimeOffset? now = null)
    {
        var map = new Dictionary<string, string>();
        // A null catalog or promotions switched off both give an empty map.
        if (cat is not { PromotionsOn: true }) return map;
        var at = Clock(zone, now);
        var live = cat.Promotions
            .Where(x => Pricing.LiveAt(x, at, cat.StoreId) &&
                        x.Scope is "item" or "category" or "brand").ToList();
        foreach (var p in cat.Products)
        {
            // When several live deals match a product, the first in catalog order names the tile.
            var hit = live.FirstOrDefault(x => x.Scope switch
            {
                "item" => x.ProductIds?.Contains(p.Id) == true,
                "category" => p.CategoryId is not null && x.CategoryIds?.Contains(p.CategoryId) == true,
                _ => p.BrandId is not null && x.BrandIds?.Contains(p.BrandId) == true,
            });
            if (hit is not null) map[p.Id] = hit.Name;
        }
        return map;
    }

    /// <summary>
    /// Case-insensitive substring match.
    /// </summary>
    private static bool Has(string text, string query) => text.Contains(query, StringComparison.OrdinalIgnoreCase);

    /// <summary>The product tiles that match: search reaches the name, the code,
    /// every variant code and every barcode; the chips narrow by category and brand.</summary>
    public static IReadOnlyList<CatalogProduct> Visible(Catalog cat, string query, string? category, string? brand = null)
    {
        // A blank query matches every product. A null category means any category, while brand
        // treats both null and empty as any brand.
        var q = query.Trim();
        return cat.Products.Where(p => (category is null || p.CategoryId == category) &&
            (string.IsNullOrEmpty(brand) || p.BrandId == brand) &&
            (q.Length == 0 || Has(p.Name, q) || Has(p.Code, q) ||
             p.Variants.Any(v => Has(v.Code, q)) ||
             (cat.Barcodes.GetValueOrDefault(p.Id) ?? []).Any(b => Has(b.Code, q)))).ToList();
    }

    /// <summary>The stock badge of a tile: 0 untracked · 1 low (≤ the store's own line) · 2 out.</summary>
    public static int StockBadge(CatalogProduct p) =>
        !p.Stocked ? 0 : (p.Qty <= 0 ? 2 : p.Qty <= p.StockAlert ? 1 : 0);

    /// <summary>The one-tap cash buttons: the exact total first, then round-ups at
    /// the total's own magnitude up to five buttons. Nothing owed is no buttons.</summary>
    public static IReadOnlyList<long> QuickCash(long total)
    {
        if (total <= 0) return []; // «cash received» is only offered when total > 0
        const int cap = 5; // the hard layout cap
        // Grows to the largest power of ten not above the total: 37,500 gives 10,000, and 9 gives
        // 1.
        long magnitude = 1;
        while (magnitude * 10 <= total) magnitude *= 10;
        var buttons = new List<long> { total };
        // Rounds up to the next multiple of the magnitude, never equal to the total. For example,
        // 37,500 gives magnitude 10,000 and buttons 37,500, 40,000, 50,000, 60,000, 70,000. A
        // total of exactly 40,000 starts the round-ups at 50,000, so no button repeats the exact
        // total.
        var next = (total + magnitude) / magnitude * magnitude;
        while (buttons.Count < cap)
        {
            buttons.Add(next);
            next += magnitude;
        }
        return buttons;
    }

    /// <summary>The terminal receipt's wire code: the store code with a short
    /// SHA-256 suffix of the terminal's token. Deterministic, so a replay mints the
    /// identical handle. A terminal without a token keeps the bare code.</summary>
    public static string TerminalReceiptCode(string code, string token)
    {
        // An empty token returns the code unchanged, with no suffix.
        if (token.Length == 0) return code;
        // The first 6 hash bytes become 12 lowercase hex characters, so the same token always
        // yields the same suffix.
        var mac = Convert.ToHexStringLower(
            SHA256.HashData(Encoding.UTF8.GetBytes(token)).AsSpan(0, 6));
        return code + "-D" + mac;
    }

    /// <summary>The receipt reference ON PAPER: TOKO[-outletcode]-register-sequence,
    /// six-padded ("TOKO-K01-000142"), a deployment's prefix feeds the letters alone.</summary>
    public static string ReceiptRef(string prefix, string register, long seq, string storeCode = "")
    {
        // The store code rides in the register slot ("TOKO-K01-A01-000041");
        // codeless stores print exactly as before.
        var letters = new string(prefix.Where(char.IsAsciiLetterOrDigit).ToArray()).ToUpperInvariant();
        // With no store code the register stands alone, so the reference keeps three parts.
        var reg = storeCode.Length > 0 ? $"{storeCode}-{register}" : register;
        // The prefix keeps only its ASCII letters and digits, uppercased; if none remain, "RCP" is
        // printed. For example, "toko!" with register "K01" and sequence 142 gives
        // "TOKO-K01-000142". Sequences past six digits print in full.
        return $"{(letters.Length > 0 ? letters : "RCP")}-{reg}-{seq.ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(6, '0')}";
    }
}
