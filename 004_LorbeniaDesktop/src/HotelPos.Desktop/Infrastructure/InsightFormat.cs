using System.Text.Json.Nodes;
using Lorbenia.Core.Insight;
using Lorbenia.Core.Net;
using Lorbenia.Core.Text;

namespace Lorbenia.Desktop.Infrastructure;

/// <summary>Report cells, the way the till renders them.</summary>
public static class InsightFormat
{
    /// <summary>Whole Rupiah through <see cref="Fmt.Money"/>, with a leading
    /// "-" for a negative value. Rounds half away from zero first.</summary>
    public static string Money(double value)
        => value < 0 ? "-" + Fmt.Money(Round(-value)) : Fmt.Money(Round(value));

    /// <summary>
    /// Math.Round defaults to half-to-even, which would turn 2.5 into 2; away-from-zero gives 3.
    /// Money rounds the magnitude, so -2.5 also becomes "-" and 3.
    /// </summary>
    private static long Round(double value) => (long)Math.Round(value, MidpointRounding.AwayFromZero);

    public static string Qty(double value) => Services.Settings.Number((decimal)value);

    /// <summary>One decimal with the locale's separator, plus "%".</summary>
    public static string Percent(double value) => Services.Settings.Number((decimal)value, 1) + "%";

    /// <summary>"+12,0%" for a gain; a loss keeps the sign the number
    /// formatting gives it.</summary>
    public static string Signed(double value)
        => (value >= 0 ? "+" : "") + Percent(value);

    public static string ShortDate(string iso)
    {
        // Only the first 10 characters, the date part of an ISO timestamp, are parsed, so a time
        // or offset after it is ignored. Text that does not parse is shown unchanged.
        if (!DateTime.TryParse(iso.Length > 10 ? iso[..10] : iso,
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var at))
            return iso;
        return at.ToString("d MMM", Fmt.Culture);
    }

    public static string Method(string code)
    {
        // The lookup returns the key itself when it has no entry, and the comparison detects that.
        // The payment label is tried first, then the insight group label, then the raw code.
        var text = L.T("pay." + code);
        if (text != "pay." + code) return text;
        var group = L.T("ins.grp_" + code);
        return group == "ins.grp_" + code ? code : group;
    }

    public static string Status(string code)
    {
        // A status with no translated entry shows as its raw code.
        var text = L.T("ins.st_" + code);
        return text == "ins.st_" + code ? code : text;
    }

    /// <summary>The frozen tone vocabulary, named (never a colour): a stock
    /// status tone and a product movement tone, one mapping.</summary>
    public static string Tone(string code) => code switch
    {
        "in" or "fast" or "open" => "success",
        "slow" or "low" => "warning",
        "dead" or "out" => "danger",
        _ => "neutral",
    };

    /// <summary>One cell for the row's declared kind; an unknown kind shows
    /// as plain text.</summary>
    public static string Cell(Kind kind, JsonNode? node)
    {
        // Both readings are taken up front; each kind uses only one of them.
        var text = Json.Plain(node);
        var number = Json.Number(node);
        return kind switch
        {
            Kind.Money => Money(number),
            Kind.Int => Services.Settings.Number((decimal)number, 0),
            Kind.Num => Services.Settings.Number((decimal)number, 2),
            Kind.Pct => Percent(number),
            Kind.Date => text.Length == 0 ? "" : Fmt.Date(text[..Math.Min(10, text.Length)]),
            Kind.DateTime => Fmt.Local(text) is { } at ? Fmt.Full(at) : text,
            Kind.Method => Method(text),
            Kind.Status => Status(text),
            _ => text,
        };
    }

    /// <summary>Numeric cells right-align; the rest lead.</summary>
    public static bool Numeric(Kind kind) => kind is Kind.Money or Kind.Int or Kind.Num or Kind.Pct;

    /// <summary>A column width that keeps every kind readable without letting
    /// one long text column push the rest off the pane.</summary>
    public static double Width(Col col, bool first) => col.Kind switch
    {
        Kind.Text => first ? 190 : 140,
        Kind.Money => 130,
        Kind.Int or Kind.Num or Kind.Pct => 120,
        Kind.Date => 132,
        Kind.DateTime => 168,
        Kind.Method => 140,
        _ => 112,
    };
}
