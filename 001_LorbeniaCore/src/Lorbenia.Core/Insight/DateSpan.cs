/*
 * Turns a preset and today's date into an inclusive date window, swapping a custom range typed
 * backwards, and renders that window as a query string.
 */
using System.Globalization;

namespace Lorbenia.Core.Insight;

/// <summary>One window feeds all three tabs. Both ends are inclusive.</summary>
public sealed record DateSpan(Preset Preset, DateOnly From, DateOnly To)
{

    /// <summary>
    /// Last month counts back from the first of this month: in March, the first minus a month is
    /// February's first, and the first minus a day is February's last day. A custom preset without
    /// a range falls through to today alone.
    /// </summary>
    public static DateSpan Of(Preset preset, DateOnly today, (DateOnly From, DateOnly To)? custom = null) => preset switch
    {
        Preset.Yesterday => new DateSpan(preset, today.AddDays(-1), today.AddDays(-1)),
        Preset.Last7 => new DateSpan(preset, today.AddDays(-6), today),
        Preset.Last30 => new DateSpan(preset, today.AddDays(-29), today),
        Preset.ThisMonth => new DateSpan(preset, new DateOnly(today.Year, today.Month, 1), today),
        Preset.LastMonth =>
            new DateSpan(preset, new DateOnly(today.Year, today.Month, 1).AddMonths(-1),
                         new DateOnly(today.Year, today.Month, 1).AddDays(-1)),


        Preset.Custom when custom is { } c => new DateSpan(preset, Swap(c).From, Swap(c).To),
        _ => new DateSpan(preset, today, today),
    };

    /// <summary>A span typed backwards is the span meant.</summary>
    private static (DateOnly From, DateOnly To) Swap((DateOnly From, DateOnly To) c) =>
        c.From <= c.To ? c : (c.To, c.From);

    /// <summary>
    /// Invariant culture keeps the date digits and separators fixed whatever the machine's culture
    /// is.
    /// </summary>
    public string Query =>
        $"from={From.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}&to={To.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}";
}
