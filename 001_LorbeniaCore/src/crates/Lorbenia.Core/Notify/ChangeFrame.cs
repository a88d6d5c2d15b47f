using System.Text.Json;
using System.Text.Json.Nodes;
using Lorbenia.Core.Net;

namespace Lorbenia.Core.Notify;

/// <summary>
/// One live-change frame (<c>change</c>) pushed by the server: which data
/// areas changed and at which stores. Invalidation is a refetch signal.
/// </summary>
public sealed record ChangeFrame(IReadOnlyList<string> Areas, IReadOnlyList<string> Stores)
{
    public const string Catalog = "catalog";
    public const string Stock = "stock";
    public const string Settings = "settings";
    public const string Sales = "sales";
    public const string Register = "register";
    public const string Tables = "tables";
    /// <summary>
    /// Wildcard area: a frame that lists it matches every area in Has.
    /// </summary>
    public const string All = "all";

    /// <summary>Nothing indexable known: everything is suspect.</summary>
    public static readonly ChangeFrame Everything = new([All], []);

    /// <summary>
    /// True for the wildcard as well as for an exact, case-sensitive match.
    /// </summary>
    public bool Has(string area) => Areas.Contains(All) || Areas.Contains(area);

    /// <summary>Empty store list is universal; otherwise membership decides.</summary>
    public bool Applies(string store) => Stores.Count == 0 || Stores.Contains(store);

    /// <summary>
    /// Areas are unioned. Stores stay scoped only when both sides are scoped, because an empty list
    /// means every store and must survive the merge. For example, [a] merged with [] gives [].
    /// </summary>
    public ChangeFrame Merge(ChangeFrame other) => new(
        Areas.Union(other.Areas).ToList(),
        Stores.Count > 0 && other.Stores.Count > 0 ? Stores.Union(other.Stores).ToList() : []);

    public static ChangeFrame? Parse(string text)
    {
        JsonObject? root;
        try { root = JsonNode.Parse(text) as JsonObject; }
        catch (JsonException) { return null; }
        // Malformed JSON and other frame types yield null rather than an error.
        var payload = root?.Str("type") == "change" && root["payload"] is JsonObject p ? p : null;
        if (payload is null) return null;
        return new ChangeFrame(Texts(payload["areas"]), Texts(payload["stores"]));
    }

    /// <summary>
    /// A missing or non-array field becomes an empty list, so a frame without stores applies
    /// everywhere. Null entries become empty strings.
    /// </summary>
    private static List<string> Texts(JsonNode? node) => node is JsonArray a ? [.. a.Select(v => v?.ToString() ?? "")] : [];
}
