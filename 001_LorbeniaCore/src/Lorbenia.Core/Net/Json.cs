using System.Text.Json.Nodes;

namespace Lorbenia.Core.Net;

/// <summary>
/// Tolerant accessors: a field missing from one deployment must never throw into the UI.
/// </summary>
public static class Json
{
    /// <summary>
    /// A string comes back without quotes. Any other value comes back in its JSON rendering. A
    /// missing or null key gives "".
    /// </summary>
    public static string Str(this JsonNode? node, string key) =>
        node?[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : node?[key]?.ToString() ?? "";

    /// <summary>
    /// Tried in order: an integer, then a double truncated toward zero (2.9 gives 2, -2.9 gives
    /// -2), then a numeric string. Anything else is 0.
    /// </summary>
    public static long Long(this JsonNode? node, string key) =>
        node?[key] is not JsonValue v ? 0
            : v.TryGetValue<long>(out var l) ? l
            : v.TryGetValue<double>(out var d) ? (long)d
            : long.TryParse(v.ToString(), out var p) ? p : 0;

    /// <summary>
    /// Only a JSON true counts. The string "true", a missing key or null all read as false.
    /// </summary>
    public static bool Bool(this JsonNode? node, string key) =>
        node?[key] is JsonValue v && v.TryGetValue(out bool b) && b;

    /// <summary>
    /// A missing or non-object value gives a new empty object that is not attached, so writes to it
    /// never reach the tree.
    /// </summary>
    public static JsonObject Obj(this JsonNode? node, string key) =>
        node?[key] as JsonObject ?? new JsonObject();

    /// <summary>
    /// Elements that are not objects are skipped silently.
    /// </summary>
    public static IEnumerable<JsonObject> List(this JsonNode? node, string key) =>
        (node?[key] as JsonArray)?.OfType<JsonObject>() ?? Array.Empty<JsonObject>();

    /// <summary>A dotted path down the tree; null the moment something is missing.</summary>
    public static JsonNode? At(this JsonNode? node, string path)
    {
        // For example, "pos.owner_cashier". Passing through an array or a value midway yields
        // null.
        foreach (var segment in path.Split('.'))
        {
            node = (node as JsonObject)?[segment];
        }
        return node;
    }

    /// <summary>
    /// A number out of a node, whether it was written as a JSON number or as a JSON
    /// string. TryGetValue&lt;double&gt; does not convert a string, so the string is
    /// parsed here, once, instead of at every call site.
    /// </summary>
    public static double Number(this JsonNode? node)
    {
        if (node is not JsonValue v)
        {
            return 0;
        }
        if (v.TryGetValue(out double d))
        {
            return d;
        }
        // Invariant culture makes "1.5" parse as one and a half under any locale.
        return double.TryParse(v.ToString(), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var p) ? p : 0;
    }

    /// <summary>
    /// The node as WRITTEN: a string without quotes or escapes, anything else in its
    /// own rendering; a node that is no value comes back empty.
    /// </summary>
    public static string Plain(this JsonNode? node) =>
        node is not JsonValue value ? ""
            : value.TryGetValue(out string? text) ? text
            : value.ToString();

    /// <summary>A dotted path into the tree, as a number.</summary>
    public static double Num(this JsonNode? node, string path) =>
        At(node, path).Number();

    /// <summary>A dotted path into the tree, as TEXT: nulls, arrays and objects read as ""; numbers keep their own rendering, which is what `??` needs.</summary>
    public static string Text(this JsonNode? node, string path) =>
        At(node, path).Plain() is { Length: > 0 } plain ? plain : "";
}
