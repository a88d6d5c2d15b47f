using System.Text.Json.Nodes;
using Lorbenia.Core.Net;

namespace Lorbenia.Core.Auth;

/// Assignment is only checked for a terminal that is not shared.
public static class TerminalAvailability
{
    /// <summary>
    /// A missing "enabled" field counts as enabled, and disabled outranks unassigned. Empty means
    /// available.
    /// </summary>
    public static string Reason(JsonObject terminal)
        => terminal["enabled"] is not null && !Json.Bool(terminal, "enabled") ? "disabled"
         : !Json.Bool(terminal, "shared_operator") && Json.Str(terminal, "assigned_user_id").Length <= 0 ? "unassigned" : "";
}
