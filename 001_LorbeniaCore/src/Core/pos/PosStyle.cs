namespace Lorbenia.Core.Pos;

// The checkout-screen Modes. "auto" follows the business type; an explicit
// style wins.
public static class PosStyle
{
    public const string Auto = "auto";

    public static readonly PosMode[] Modes =
    [
        PosMode.General, PosMode.Coffee, PosMode.Restaurant, PosMode.Supermarket, PosMode.Pharmacy,
    ];

    public static string Key(PosMode mode) => mode.ToString().ToLowerInvariant();

    /// <summary>
    /// Matching is exact against the lowercase keys, so null, "Coffee" or an unknown style gives
    /// null.
    /// </summary>
    public static PosMode? Parse(string? style)
        => Modes.Where(m => Key(m) == style).Select(m => (PosMode?)m).FirstOrDefault();

    /// <summary>
    /// Anything unparseable collapses to "auto", so a missing seen value and a missing tenant
    /// default compare equal.
    /// </summary>
    public static string Norm(string? tenantDefault)
        => Parse(tenantDefault) != null ? tenantDefault! : Auto;

    // Both layers. The device's own answer is only trusted while it was
    // given against what the tenant was set to at the time — so an owner's
    // change takes effect here rather than losing to a stale pick.
    public static StyleChoice Resolve(
        string? tenantDefault, string? businessType, string? local, string? seen)
    {
        var auto = Parse(tenantDefault) ?? CartEngine.ModeOf(businessType);
        var mine = Parse(local);
        if (mine == null) return new StyleChoice(auto, false);
        // Stale marks a device pick dropped in favour of auto.
        return Norm(seen) == Norm(tenantDefault) ? new StyleChoice(mine.Value, false) : new StyleChoice(auto, true);
    }
}

public readonly record struct StyleChoice(PosMode Mode, bool Stale);
