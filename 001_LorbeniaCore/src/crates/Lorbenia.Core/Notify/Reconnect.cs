namespace Lorbenia.Core.Notify;

/// <summary>
/// Pure reconnect policy for the live-change / notification sockets:
/// exponential backoff (1,2,4,8,16,30s) and the socket URL carrying a ticket.
/// </summary>
public static class Reconnect
{
    /// <summary>Backoff before retry <paramref name="attempt"/> (1-based).</summary>
    public static TimeSpan Delay(int attempt) =>
        TimeSpan.FromSeconds(Math.Min(30, Math.Pow(2, Math.Clamp(attempt - 1, 0, 5))));

    /// <summary>WebSocket URL from the API base plus the short-lived ticket.</summary>
    public static Uri Url(string baseUrl, string ticket)
    {
        // Trailing slashes are removed so the path joins without a double slash.
        var b = baseUrl.TrimEnd('/');
        // Maps each HTTP scheme to its WebSocket counterpart. Any other base is used unchanged.
        var root =
            b.StartsWith("https://", StringComparison.Ordinal) ? "wss://" +
            b[8..] :
            b.StartsWith("http://", StringComparison.Ordinal) ? "ws://" +
            b[7..] : b;
        // The ticket is escaped so its characters cannot break the query string.
        return new Uri(root + "/notifications/ws?ticket=" + Uri.EscapeDataString(ticket));
    }
}
