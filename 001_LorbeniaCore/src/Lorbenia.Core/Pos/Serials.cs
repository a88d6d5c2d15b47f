using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Lorbenia.Core.Net;

namespace Lorbenia.Core.Pos;

// Serial / IMEI numbers for trackable units. This covers parsing, which numbers may be picked and
// why, and looking a unit up by scan.

public sealed record SerialHit(CatalogProduct Product, CatalogVariant? Variant, string Number, bool Taken);

public static partial class Serials
{
    /// <summary>
    /// The pattern takes upper case only, 1 to 64 characters, starting with a letter or digit, so
    /// test only after Normalize: "ab-1" fails and "AB-1" passes.
    /// </summary>
    [GeneratedRegex(@"^[A-Z0-9][A-Z0-9._/-]{0,63}$")] private static partial Regex Format();
    /// <summary>
    /// This splits on any run of whitespace, commas or semicolons, so Split turns "a1, A1;b2" into
    /// A1, B2.
    /// </summary>
    [GeneratedRegex(@"[\s,;]+")] private static partial Regex Separators();

    public static string Normalize(string? raw) => (raw ?? "").Trim().ToUpperInvariant();
    public static bool Valid(string number) => Format().IsMatch(number);

    // One splitter for every path, so the form, an import and a sale never disagree about what
    // is the same number. Normalized, deduplicated in order, blank dropped.
    public static IReadOnlyList<string> Split(string text)
        => [.. Separators().Split(text ?? "").Select(Normalize).Where(n => n.Length > 0).Distinct(StringComparer.Ordinal)];

    /// <summary>
    /// Unlike Split, this keeps duplicates and invalid numbers. A missing key or a value that is
    /// not an array gives an empty list.
    /// </summary>
    public static IReadOnlyList<string> Read(System.Text.Json.Nodes.JsonNode? node, string key)
        => (node?[key] as JsonArray)?.Select(x => Normalize(x?.ToString()))
               .Where(n => n.Length > 0)
               .ToList() ?? [];

    public static IReadOnlyList<string> InBody(JsonNode body)
        => [.. (body?["items"] as JsonArray ?? [])
            .OfType<JsonObject>()
            .SelectMany(i => Read(i, "serials"))];

    // What the catalog knows about a product's units, read off the catalog's roster for that
    // product and variant. A roster that was cut off is not all of them, and Truncated says which.
    public static IReadOnlyList<CatalogSerial> All(Catalog cat, string productId, string variantId)
        => cat.Serials.TryGetValue(productId, out var all)
            ? [.. all.Where(s => s.VariantId == variantId)]
            : [];

    public static bool Truncated(Catalog cat, string productId) => cat.SerialsTruncated.Contains(productId);

    // The picker's list: every known unit less one that is already taken, in roster order.
    public static IReadOnlyList<string> Available(Catalog cat, string productId, string variantId, IReadOnlySet<string> taken)
        => [.. All(cat, productId, variantId).Select(s => s.Number).Where(n => !taken.Contains(n))];

    // Why the picker is empty, because "nothing matches" tells a cashier nothing when the real
    // reason is that the list is intact and every unit of it is already in the cart.
    public static SerialWhy Why(Catalog cat, CatalogProduct product, CatalogVariant? variant, IReadOnlySet<string> taken)
    {
        var all = All(cat, product.Id, variant?.Id ?? "");
        // This is tested before NoStock because an empty roster with stock on hand means the units
        // exist without numbers. The stock counted is the variant's when one is given.
        if (all.Count == 0 && (variant?.Qty ?? product.Qty) > 0) return SerialWhy.Unnumbered;
        if (all.Count == 0) return SerialWhy.NoStock;
        if (all.All(s => taken.Contains(s.Number))) return SerialWhy.AllTaken;
        return SerialWhy.None;
    }

    // A product on serials with stock and no roster has units the till cannot choose a number
    // for, so the tile is held before any of that reaches the cart.
    public static bool NeedsNumbers(Catalog cat, CatalogProduct product)
        => product.HasSerial && product.Qty > 0 && (!cat.Serials.TryGetValue(product.Id, out var all) || all.Count == 0);

    public static SerialCheck Check(string number, IReadOnlySet<string> pool, IReadOnlySet<string> taken, bool open)
    {
        if (!Valid(number)) return SerialCheck.Invalid;
        // Pool is tested before taken, so a number in both sets counts as Known.
        if (pool.Contains(number)) return SerialCheck.Known;
        if (taken.Contains(number)) return SerialCheck.Taken;
        // Unknown numbers are accepted only when open.
        if (!open) return SerialCheck.Missing;
        return SerialCheck.Open;
    }

    // Barcode scan, keyed. Searches every product's roster, so a unit scanned on the tile that is
    // already open still finds its own product and not the tile that was left open before it. A
    // free hit wins; a taken hit is reported rather than swallowed, so the caller can say
    // "already in the cart" instead of a generic miss.
    public static SerialHit? Find(Catalog cat, string code, IReadOnlySet<string> taken)
    {
        var n = Normalize(code);
        if (n.Length == 0) return null;
        SerialHit? firstTaken = null;
        foreach (var (productId, all) in cat.Serials)
        {
            var hit = all.FirstOrDefault(s => s.Number == n);
            if (hit is null) continue;
            var p = cat.Products.FirstOrDefault(x => x.Id == productId);
            // A hit whose product, or whose named variant, is gone from the catalog is skipped,
            // not returned.
            if (p is null) continue;
            var v = hit.VariantId.Length > 0 ? p.Variants.FirstOrDefault(x => x.Id == hit.VariantId) : null;
            if (hit.VariantId.Length > 0 && v is null) continue;
            var found = new SerialHit(p, v, n, taken.Contains(n));
            if (!found.Taken) return found;
            firstTaken ??= found;
        }
        return firstTaken;
    }

    public static IReadOnlyList<string> Refused(ApiException e)
        => e.Body is { } body ? Read(body, "numbers") : [];

    // The error's friendly text, with the refused numbers appended when the server listed any.
    public static string Explain(ApiException e)
    {
        var numbers = Refused(e);
        return numbers is { Count: > 0 } ? Listed(e.Friendly, numbers) : e.Friendly;
    }

    /// <summary>
    /// TrimEnd drops every trailing dot, so "Already sold." with A1, B2 gives "Already sold: A1,
    /// B2".
    /// </summary>
    public static string Listed(string text, IReadOnlyList<string> numbers)
        => text.TrimEnd('.') + ": " + string.Join(", ", numbers);

    // Pulls the numbers back out of the joined detail so the picker can be pre-checked for the
    // retry. Anything that is not a valid number is left out.
    public static IReadOnlyList<string> FromMessage(string message)
    {
        // This cuts at the last ": ", which is the separator Listed adds, so a colon earlier in
        // the text does not matter.
        var at = message.LastIndexOf(": ", StringComparison.Ordinal);
        return at < 0 ? [] : [.. Split(message[(at + 2)..]).Where(Valid)];
    }
}
