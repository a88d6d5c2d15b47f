/*
 * Turns a JSON permissions object into a Permissions record and answers access questions from it.
 * ModeOf maps stored grant strings to Allow, Request or Deny, and Has treats anything but Deny as
 * granted. The static helpers fall back to fixed role tables when the record is null, and route
 * navigation keys through Nav to the grant they require.
 */
using System.Text.Json.Nodes;
using Lorbenia.Core.Net;

namespace Lorbenia.Core.Auth;

public enum Level { Allow, Request, Deny }

public sealed record Permissions(
    string RoleName, bool Owner,
    IReadOnlyDictionary<string, string> Grants,
    string Raw)
{
    public static Permissions Parse(JsonNode node)
    {
        // Returns null unless the node is an object holding a "grants" object.
        if (node is not JsonObject o || o["grants"] is not JsonObject g) return null;

        var grants = new Dictionary<string, string>();
        // Booleans become "true" or "false", strings pass through, and other scalars become
        // "false"; nested objects, arrays and JSON nulls are skipped.
        foreach (var (key, value) in g)
            if (value is JsonValue v)
                grants[key] = v.TryGetValue(out bool b) ? (b ? "true" : "false")
                            : v.TryGetValue(out string s) ? s
                            : "false";

        var role = Json.Obj(o, "role");
        return new Permissions(
            Json.Str(role, "name"), Json.Bool(role, "owner"),
            grants, o.ToJsonString());
    }

    public static Permissions Parse(string raw)
    {
        if (string.IsNullOrEmpty(raw)) return null;
        try { return Parse(JsonNode.Parse(raw)); }
        catch (System.Text.Json.JsonException) { return null; }
    }

    /// <summary>
    /// A listed key wins even for owners; an unlisted key is allowed only for owners.
    /// </summary>
    public Level ModeOf(string key)
        => Grants.TryGetValue(key, out var s)
            ? s switch { "true" or "allow" => Level.Allow, "request" => Level.Request, _ => Level.Deny }
            : Owner ? Level.Allow : Level.Deny;

    public bool Has(string key) => ModeOf(key) != Level.Deny;
}

public static class Grants
{
    public const string CostKey = "catalog.cost";

    /// <summary>
    /// Cost stays visible unless the record explicitly lists the cost key and that key resolves to
    /// Deny.
    /// </summary>
    public static bool ShowsCost(Permissions permissions)
        => permissions is null || !permissions.Grants.ContainsKey(CostKey) || permissions.Has(CostKey);

    public static bool Can(string role, string module, string action) => module switch
    {
        "catalog" or "inventory" => role is "owner" or "manager" || (role == "staff" && action == "view"),
        "purchase" or "inventory.post" or "settings" => role is "owner" or "manager",
        CostKey => true,
        _ => false,
    };

    /// <summary>
    /// Dotted modules pass unchanged; otherwise "edit" maps to "update", so ("catalog", "edit")
    /// gives "catalog.update".
    /// </summary>
    public static string Key(string module, string action)
        => module.Contains('.') ? module : module + "." + (action == "edit" ? "update" : action);

    public static bool Can(Permissions permissions, string role, string module, string action)
        => permissions is null
            ? Can(role, module, action)
            : module == CostKey ? ShowsCost(permissions) : permissions.Has(Key(module, action));

    /// <summary>
    /// Without a record, staff get Request and every other role gets Allow.
    /// </summary>
    public static Level ModeOf(Permissions permissions, string role, string key)
        => permissions?.ModeOf(key) ?? (role == "staff" ? Level.Request : Level.Allow);

    public static bool Shows(Permissions permissions, string role, string key)
    {
        var need = Nav(key);
        // An empty requirement from Nav always shows; the legacy check uses the original key, not
        // the mapped grant.
        return string.IsNullOrEmpty(need)
            || (permissions is not null ? permissions.Has(need) : Legacy(role, key));
    }

    static bool Legacy(string role, string key) => key switch
    {
        "dashboard" or "analytics" or "reports" => role is "owner" or "manager",
        "purchase" or "inventory" => Can(role, key, "view"),
        _ => true,
    };

    /// <summary>
    /// Unlisted keys need key + ".view"; "labels" needs "catalog.view".
    /// </summary>
    static string Nav(string key) => key switch
    {
        "sales" or "orders" => "transactions.view",
        "tables" or "cash" or "kitchen" or "pos" => "pos.view",
        "reports" or "analytics" => "reports.view",
        "labels" => "catalog.view",
        "home" or "devices" or "notifications" or "settings" => "",
        _ => key + ".view",
    };
}
