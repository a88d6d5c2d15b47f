namespace Lorbenia.Core.Shell;

/// <summary>
/// A link target held until it can be taken; it is offered only within
/// <see cref="Ttl"/> of being held.
/// </summary>
public sealed class PendingLink
{
    public static readonly TimeSpan Ttl = TimeSpan.FromMinutes(5);

    private string? key;
    private DateTime at;

    public void Hold(string target, DateTime now)
    {
        key = target;
        at = now;
    }

    /// Yields once: an expired offer is not offered again, or a second
    /// tap would navigate to a destination the first attempt rejected.
    public string? Take(DateTime now)
    {
        // An offer is expired before the hold time (clock set back) as well as past Ttl. Exactly
        // Ttl old is still offered.
        var k = key != null && now - at >= TimeSpan.Zero && now - at <= Ttl ? key : null;
        key = null;
        return k;
    }
}
