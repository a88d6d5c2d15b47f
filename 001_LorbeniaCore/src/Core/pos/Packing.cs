
namespace Lorbenia.Core.Pos;

public static class Packing
{
    // make a line sell in `pack` — folds the pack into the key, which lands
    // it on its own CartLine
    public static CartLine Repack(CartLine line, PackUnit? pack)
    {
        // Strip the current pack's "~id" first, so repacking swaps the suffix rather than stacking
        // a second one.
        var key = line.UnitId.Length > 0 ? line.Key.Replace("~" + line.UnitId, "") : line.Key;
        var h = key.IndexOf('#');
        // The pack id goes ahead of any '#' part so that part stays last; a null pack leaves the
        // key with no suffix.
        if (pack != null) key = h < 0 ? key + "~" + pack.Id : key.Insert(h, "~" + pack.Id);

        // Clearing the pack resets Factor to 1 and UnitPrice to null, so the line falls back to
        // the base price.
        return line with
        {
            Key = key,
            UnitId = pack?.Id ?? "",
            UnitName = pack?.Name ?? "",
            Factor = pack?.Factor ?? 1,
            UnitPrice = pack?.Price
        };
    }

    // qty to deduct from stock, always in base units. a factor of zero or
    // less counts as 1.
    public static double Base(double qty, double factor)
        => Math.Round(qty * (factor > 0 ? factor : 1.0) * 1e6, MidpointRounding.AwayFromZero) / 1e6;

    // what a unit sells at: its explicit price, else base price x factor.
    public static long Sell(long basePrice, double factor, long? explicitPrice)
        => explicitPrice ?? (factor == 1 || factor <= 0 ? basePrice : Pricing.GoRound(basePrice * factor));

    public static PackUnit? Find(Catalog cat, string productId, string? variantId, string unitId)
        => unitId.Length == 0 ? null
            : cat.UnitsOf(productId, variantId).FirstOrDefault(u => u.Id == unitId);

    // what a scan resolves to: a product home directly, or a barcode row on a
    // product/variant, optionally carrying the unit it sells in.
    public static ScanHit? Scan(Catalog cat, string raw)
    {
        var code = raw.Trim();
        if (code.Length == 0) return null;

        // a product's own code only counts when it has no variants, so one
        // size's barcode can't shadow the rest
        foreach (var p in cat.Products)
        {
            // Product and variant codes match case-insensitively, in catalog order and before any
            // barcode row; the first match wins.
            if (p.Variants.Count == 0 && string.Equals(p.Code, code, StringComparison.OrdinalIgnoreCase))
                return new ScanHit(p, null, null);
            var hit = p.Variants.FirstOrDefault(v => string.Equals(v.Code, code, StringComparison.OrdinalIgnoreCase));
            if (hit != null)
                return new ScanHit(p, hit, null);
        }

        foreach (var (productId, rows) in cat.Barcodes)
        {
            var bc = rows.FirstOrDefault(b => string.Equals(b.Code, code, StringComparison.OrdinalIgnoreCase));
            if (bc == null) continue;
            var product = cat.Products.FirstOrDefault(p => p.Id == productId);
            if (product == null) continue;
            var variant = bc.VariantId.Length > 0
                ? product.Variants.FirstOrDefault(v => v.Id == bc.VariantId) : null;
            // scanned a size's code but that size is gone — don't book it under the wrong one
            if (product.Variants.Count > 0 && variant == null) continue;
            // A unit id that isn't found still returns the hit, just with no unit.
            return new ScanHit(product, variant, bc.UnitId is { Length: > 0 } uid ? Find(cat, productId, bc.VariantId, uid) : null);
        }

        return null;
    }
}

public sealed record ScanHit(CatalogProduct Product, CatalogVariant? Variant, PackUnit? Unit);

// a unit in a unit picker's chip row
public sealed record UnitChoice(string Id, string Name, bool On);
