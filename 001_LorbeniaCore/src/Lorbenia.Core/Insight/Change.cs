namespace Lorbenia.Core.Insight;

public static class Change
{
    /// <summary>The contract's rounding, worked through once: floor(diff / prior × 100 + 0.5). Half rounds up, 69.49 → 69, -69.49 → -69.</summary>
    public static int? Delta(double current, double previous)
    {
        // With both sides at zero there is nothing to compare, so the result is null rather than
        // 0.
        if (current == 0 && previous == 0)
        {
            return null;
        }
        // Any change from a zero base reads as 100, whatever its size or sign.
        if (previous == 0)
        {
            return 100;
        }
        // For example, 150 against 120 gives 30 / 120 × 100 + 0.5 = 25.5, which floors to 25.
        return (int)Math.Floor((current - previous) / previous * 100 + 0.5);
    }
}
