namespace Lorbenia.Desktop.Infrastructure;
using System.Globalization;
using Lorbenia.Core.Shell;
using Lorbenia.Core.Text;

/// <summary>
/// Everything that crosses the language boundary at once: currency and a date both change with
/// id/en, so they live in one place and every formatting call site asks here.
/// </summary>
public static class Fmt
{
    /// <summary>
    /// The culture that date and time formatting comes from — asked here rather than recomputed
    /// at every call site.
    /// </summary>
    public static CultureInfo Culture =>
        CultureInfo.GetCultureInfo(L.Language == "id" ? "id-ID" : "en-US");

    /// <summary>
    /// The amount is in minor units of the workplace currency.
    /// </summary>
    public static string Money(long minor) =>
        Services.Settings.Money(minor, Services.Session.Context.Currency);

    public static string Qty(double value) => Services.Settings.Quantity(value);

    /// <summary>
    /// The workplace's zone, not the machine's.
    /// </summary>
    private static TimeZoneInfo Zone() => Zones.Resolve(Services.Session.Context.Timezone);

    /// <summary>
    /// Wall-clock time in the workplace zone, regardless of the machine's zone.
    /// </summary>
    public static DateTime Now => TimeZoneInfo.ConvertTime(DateTime.UtcNow, Zone());

    /// <summary>
    /// A string with no offset is read as UTC. Null or unparseable input gives null.
    /// </summary>
    public static DateTime? Local(string? iso) =>
        DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at)
            ? TimeZoneInfo.ConvertTime(at, Zone()).DateTime
            : null;

    public static string Time(string? iso) => Local(iso)?.ToString("HH:mm", Culture) ?? "";

    /// <summary>
    /// A moment as a person would say it: the bare time when it's today, the full date and time
    /// otherwise — so last week's sale can never be mistaken for this morning's.
    /// </summary>
    public static string Stamp(string? iso) => Local(iso) is not { } at ? ""
        : at.Date == Now.Date ? at.ToString("HH:mm", Culture)
        : Full(at);

    /// <summary>
    /// Input that can't be parsed comes back exactly as given.
    /// </summary>
    public static string Date(string? ymd) =>
        DateTime.TryParse(ymd, CultureInfo.InvariantCulture, DateTimeStyles.None, out var at)
            ? Services.Settings.Date(at)
            : ymd!;

    public static string Full(DateTime at) => Services.Settings.DateTimeText(at);

    /// <summary>
    /// The two languages differ only in word order: day before month in id, month before day in en.
    /// </summary>
    public static string Day(DateTime at) =>
        at.ToString(L.Language == "id" ? "dddd, d MMMM yyyy" : "dddd, MMMM d, yyyy", Culture);

    /// <summary>"Good evening" — the till greets by the hour, so it reads as this day's till.</summary>
    public static string Greeting(DateTime at) =>
        L.T(at.Hour switch { < 11 => "greet.morning", < 15 => "greet.noon", < 18 => "greet.afternoon", _ => "greet.night" });
}
