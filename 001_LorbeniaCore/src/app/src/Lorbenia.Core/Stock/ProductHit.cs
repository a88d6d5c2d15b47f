using System.Text.Json.Nodes;
using Lorbenia.Core.Net;

namespace Lorbenia.Core.Stock;

/// <summary>
/// One sellable unit found by a document screen's search: a plain product,
/// or one variant of a product with variants.
/// </summary>
public sealed record ProductHit(string ProductId, string VariantId, string Name, string Code,
    string Unit, bool HasSerial, long Cost)
{
    public string Key => ProductId + ":" + VariantId;
    public string Sku => Code;

    /// <summary>
    /// The hits of one product row of <c>/catalog/products</c>; a variant
    /// product gives one per variant of its <paramref name="detail"/>.
    /// </summary>
    public static IEnumerable<ProductHit> Expand(JsonObject product, JsonObject? detail)
    {
        var full = detail?["product"] as JsonObject ?? product;
        string id = product.Str("id"), name = full.Str("name"), unit = full.Str("unit");
        bool serial = full.Bool("has_serial");
        var variants = full.List("variants").ToList();
        if (product.Str("type") != "variant" || variants.Count == 0)
        {
            yield return new(id, "", name, full.Str("code"), unit, serial, full.Long("cost"));
            yield break;
        }
        foreach (var v in variants)
            yield return new(id, v.Str("id"), name + " - " + v.Str("name"), v.Str("code"), unit, serial, v.Long("cost"));
    }

    /// <summary>The single hit whose code is exactly what was typed or scanned.</summary>
    public static ProductHit? Exact(IReadOnlyList<ProductHit> hits, string text)
    {
        var same = hits.Where(h => h.Code.Length > 0 && string.Equals(h.Code, text.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
        return same.Count == 1 ? same[0] : hits.Count == 1 ? hits[0] : null;
    }
}
