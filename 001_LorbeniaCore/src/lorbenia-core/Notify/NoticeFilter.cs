/*
 * Turns filter settings into the query string for one page of notices, and reports whether any
 * filter narrows the list or the date range is reversed. Parameters are joined with '&' in a fixed
 * order, ending with the locale.
 */
using System.Globalization;
using Lorbenia.Core.Text;

namespace Lorbenia.Core.Notify;

// Filter over the server's notice list, fetched a page at a time.
public sealed record NoticeFilter(
    string Tab = "all",
    string Status = "all",
    DateOnly? From = null,
    DateOnly? To = null,
    string Search = ""
)
{
    public const int Page = 20;

    /// <summary>
    /// Tab is not counted, and a search of only spaces counts as empty.
    /// </summary>
    public bool Active => Status != "all" || From is not null || To is not null || Search.Trim().Length > 0;
    public bool BadRange => From is not null && To is not null && From > To;

    // Query string for one page, in the user's language.
    public string Query(string cursor)
    {
        List<string> p = [$"limit={Page}"];
        // An empty cursor adds no cursor parameter.
        if (cursor.Length > 0) p.Add($"cursor={Uri.EscapeDataString(cursor)}");
        if (Tab != "all") p.Add($"category={Tab}");
        if (Status != "all") p.Add($"status={Status}");
        // Invariant culture keeps the date in Gregorian ASCII digits whatever the current culture
        // is.
        if (From is { } f) p.Add($"from={f.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}");
        if (To is { } t) p.Add($"to={t.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}");
        // Example: "  cold tea " becomes q=cold%20tea.
        if (Search.Trim() is { Length: > 0 } q) p.Add($"q={Uri.EscapeDataString(q)}");
        p.Add($"locale={L.Language}");
        return string.Join('&', p);
    }

}
