using System.Text.Json.Serialization;

namespace Lorbenia.Core.Pos;

/// <summary>One tick on a modifier group, priced as a whole amount.</summary>
public sealed record ModPick(string Id = "", string Name = "", long Price = 0);

/// <summary>A modifier group as the till needs it.</summary>
public sealed record ModifierGroup
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public int MinSelect { get; init; }
    public int MaxSelect { get; init; }
    public bool Required { get; init; }
    public IReadOnlyList<ModifierOption> Options { get; init; } = [];

    /// <summary>
    /// Required lifts the minimum to at least one. For example, MinSelect 0 with Required gives 1,
    /// and MinSelect 2 gives 2 either way.
    /// </summary>
    [JsonIgnore] public int Need => Math.Max(MinSelect, Required ? 1 : 0);
    /// <summary>
    /// A MaxSelect of zero or less means there is no upper limit.
    /// </summary>
    public bool Accepts(int picked) => picked >= Need && (MaxSelect <= 0 || picked <= MaxSelect);

    /// <summary>The options ticked by default, capped at the group's maximum.</summary>
    public IEnumerable<ModifierOption> Defaults() => Options.Where(o => o.IsDefault).Take(MaxSelect > 0 ? MaxSelect : int.MaxValue);
}

/// <summary>Wire shaping for a cart line.</summary>
public static class CartWire
{
    /// <summary>Combo identity: the picked ids in ordinal order, so pick order does not change it.</summary>
    public static string KeyOf(IEnumerable<ModPick> picks) =>
        string.Join(",", picks.Select(p => p.Id).Order(StringComparer.Ordinal));

    /// <summary>
    /// An empty UnitId goes out as null. price_reason is sent only with a manual price, and serials
    /// only when the line has them.
    /// </summary>
    public static System.Text.Json.Nodes.JsonObject Item(CartLine l) => new()
    {
        ["product_id"] = l.ProductId, ["variant_id"] = l.VariantId, ["batch_id"] = l.BatchId,
        ["qty"] = l.Qty, ["unit_id"] = l.UnitId.Length > 0 ? l.UnitId : null,
        ["price_tier"] = l.Wholesale ? "wholesale" : "retail", ["discount"] = l.Discount,
        ["modifiers"] = new System.Text.Json.Nodes.JsonArray([.. l.Chosen.Select(p => p.Id)]),
        ["serials"] = l.HasSerial ? new System.Text.Json.Nodes.JsonArray([.. l.Serials!]) : null,
        ["manual_price"] = l.ManualPrice,
        ["price_reason"] = l.ManualPrice is null ? null : l.PriceReason,
    };

    /// <summary>
    /// The kitchen ticket carries pick names rather than ids.
    /// </summary>
    public static System.Text.Json.Nodes.JsonObject Kitchen(CartLine l) => new()
    {
        ["product_id"] = l.ProductId, ["name"] = l.Name, ["qty"] = l.Qty, ["note"] = l.Note,
        ["modifiers"] = new System.Text.Json.Nodes.JsonArray([.. l.Chosen.Select(p => p.Name)]),
    };

    public static System.Text.Json.Nodes.JsonArray Picks(CartLine l) => new([.. l.Chosen.Select(p => new System.Text.Json.Nodes.JsonObject
    {
        ["id"] = p.Id, ["name"] = p.Name, ["price"] = p.Price,
    })]);

    /// <summary>Reads a queued row's picks back.</summary>
    public static IReadOnlyList<ModPick> ReadPicks(System.Text.Json.Nodes.JsonNode? row)
    {
        // A missing or non-array "modifiers" gives an empty list. Non-object entries are skipped,
        // and a price that is not a whole number reads as 0.
        if (row?["modifiers"] is not System.Text.Json.Nodes.JsonArray m) return [];
        return [.. m.OfType<System.Text.Json.Nodes.JsonObject>().Select(o => new ModPick(
            o["id"]?.ToString() ?? "", o["name"]?.ToString() ?? "",
            o["price"] is System.Text.Json.Nodes.JsonValue v && v.TryGetValue<long>(out var p) ? p : 0))];
    }
}
