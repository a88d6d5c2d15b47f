using System.Text.Json.Nodes;
using Lorbenia.Core.Net;

namespace Lorbenia.Core.Insight;

/// <summary>
/// Who may see the insight screens: an owner or a manager, never a cashier.
/// </summary>
public static class Access
{
    public static readonly string[] Insight = ["dashboard", "analytics", "reports"];

    /// <summary>Whether the owner also works the till (pos.owner_cashier); true unless set otherwise.</summary>
    public static bool OwnerCashier(JsonNode? settings) =>
        settings?.Obj("pos")["owner_cashier"] is not JsonValue v || !v.TryGetValue(out bool b) || b;

    /// <summary>
    /// An owner who does not also work the till gets the restricted menu.
    /// </summary>
    public static bool OwnerOnly(string? role, JsonNode? settings) =>
        role == "owner" && !OwnerCashier(settings);

    /// <summary>
    /// Only an owner or a manager qualifies, so a cashier, an unknown role or a null role never
    /// sees the insight tabs.
    /// </summary>
    public static bool HasInsight(string? role) => role is "owner" or "manager";

    /// <summary>
    /// "home" is always open. The insight keys depend on role alone. Under ownerOnly, every other
    /// key is closed except notifications and settings.
    /// </summary>
    public static bool Allows(string? role, bool ownerOnly, string key) => key switch
    {
        "home" => true,
        "dashboard" or "analytics" or "reports" => HasInsight(role),
        _ => !ownerOnly || key is "notifications" or "settings",
    };
}
