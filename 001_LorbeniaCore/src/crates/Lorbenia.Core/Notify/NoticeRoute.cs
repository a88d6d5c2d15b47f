namespace Lorbenia.Core.Notify;

/// <summary>
/// Where a notification's <c>href</c> sends the operator. The server hands out
/// client routes, so the desktop maps them onto its own tool ids. Unmapped
/// routes return the notification list.
/// </summary>
public static class NoticeRoute
{
    private static readonly (string Prefix, string Tool)[] routes =
    [
        ("/transactions", "sales"),
        ("/sales", "sales"),
        ("/shop/orders", "orders"),
        ("/pos", "pos"),
        ("/reservations", "pos"),
        ("/cash", "cash"),
        ("/register", "cash"),
        ("/reports", "reports"),
        ("/settings", "settings"),
    ];

    public static string Tool(string href)
    {
        // Query and fragment are dropped before matching, so "/pos/12?tab=a" matches "/pos".
        var path = href.Split('?', '#')[0];
        // Matching is per segment: "/posts" does not count as "/pos".
        foreach (var (prefix, tool) in routes)
            if (path == prefix || path.StartsWith(prefix + "/", StringComparison.Ordinal)) return tool;
        return "notifications";
    }
}
