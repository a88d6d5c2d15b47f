/*
 * View models for dashboard cards and stock-document lists. Cards turns name/value pairs into
 * bar-list and mix cards, scaling bars against the largest absolute value and shares against the
 * sum of positive values. Cards.Delta builds the signed percent label for a change between two
 * periods. DocRow reads one document from a JsonObject and maps its status to a display tone.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Lorbenia.Core;
using Lorbenia.Core.Insight;
using Lorbenia.Core.Net;
using Lorbenia.Core.Text;
using Lorbenia.Desktop.Controls;

namespace Lorbenia.Desktop.ViewModels;

public sealed record DeltaInfo(string Text, string Tone);
public sealed record LegendItem(string Name, int Tone);
public sealed record StatInfo(string Label, string Value);
public sealed record BarRow(string Rank, string Name, string Value, double Fraction, bool Negative);
public sealed record MixRow(string Name, string Value, string Percent, int Tone);

public sealed class ChartCardViewModel : ViewModelBase
{
    public ChartCardViewModel(string title, ChartData data, ChartKind kind)
    {
        Title = title;
        Data = data;
        Kind = kind;
        // A legend is built only when there are two or more series. A dashed series takes tone 5
        // instead of its own color.
        Legend = data.Series.Length > 1
            ? data.Series.Select(s => new LegendItem(s.Name, s.Dashed ? 5 : s.Color)).ToArray()
            : [];
    }

    public string Title { get; }
    public ChartData Data { get; }
    public ChartKind Kind { get; }
    public LegendItem[] Legend { get; }
    public bool HasLegend => Legend.Length > 0;
}

public sealed class BarListCardViewModel : ViewModelBase
{
    public BarListCardViewModel(string title, BarRow[] rows, string empty, bool rank)
    {
        Title = title;
        Rows = rows;
        Empty = empty;
        Rank = rank;
    }

    public string Title { get; }
    public BarRow[] Rows { get; }
    public string Empty { get; }
    public bool Rank { get; }
    public bool HasRows => Rows.Length > 0;
    public bool IsEmpty => Rows.Length == 0;
}

public sealed class MixCardViewModel : ViewModelBase
{
    public MixCardViewModel(string title, MixRow[] rows, double[] fractions, string empty)
    {
        Title = title;
        Rows = rows;
        Fractions = fractions;
        Empty = empty;
    }

    public string Title { get; }
    public MixRow[] Rows { get; }
    public double[] Fractions { get; }
    public string Empty { get; }
    public bool HasRows => Rows.Length > 0;
    public bool IsEmpty => Rows.Length == 0;
}

public static class Cards
{
    public static DeltaInfo Delta(double current, double previous, bool inverse = false)
    {
        // When Change.Delta gives no value, the label is a plain "-" with neutral tone.
        if (Change.Delta(current, previous) is not { } pct) return new DeltaInfo("-", "neutral");
        var up = current >= previous;
        // The sign comes from comparing the raw values, and the magnitude comes from pct. Setting
        // inverse flips which direction reads as good: with current 80, previous 100 and inverse
        // true, up is false, so the tone is "success".
        return new DeltaInfo((up ? "+" : "-") + Math.Abs(pct) + "%", up != inverse ? "success" : "danger");
    }

    public static BarListCardViewModel BarList(string title, IEnumerable<(string Name, double Value)> items,
        Func<double, string> format, string empty, bool rank = true)
    {
        var data = items.ToArray();
        // The peak is never below 1 and is 1 for an empty list. Values smaller than 1 therefore
        // never fill the bar. For 40 and -80 the peak is 80, giving fractions 0.5 and 1.0, and the
        // second row is marked Negative.
        var peak = Math.Max(data.Select(i => Math.Abs(i.Value)).DefaultIfEmpty(1).Max(), 1);
        return new BarListCardViewModel(title, data.Select((i, n) => new BarRow(
            rank ? (n + 1).ToString(CultureInfo.InvariantCulture) : "",
            i.Name, format(i.Value), Math.Abs(i.Value) / peak, i.Value < 0)).ToArray(), empty, rank);
    }

    public static MixCardViewModel Mix(string title, IEnumerable<(string Name, double Value)> items,
        Func<double, string> format, string empty)
    {
        var data = items.ToArray();
        // Negative values add nothing to the sum and get a zero slice. Their percent text still
        // uses the raw value: for 30, 10 and -5 the sum is 40, the fractions are 0.75, 0.25 and 0,
        // and the labels are 75%, 25% and -13%.
        var sum = data.Sum(i => Math.Max(i.Value, 0));
        // With no positive total, every fraction is 0 and every percent label is "-".
        var fractions = data.Select(i => sum > 0 ? Math.Max(i.Value, 0) / sum : 0).ToArray();
        // Each row's tone is its position in the list.
        return new MixCardViewModel(title, data.Select((i, n) => new MixRow(i.Name, format(i.Value),
            sum > 0 ? Math.Round(i.Value / sum * 100, MidpointRounding.AwayFromZero) + "%" : "-", n)).ToArray(), fractions,
            empty);
    }
}

public sealed record DocItem(string Name, string Qty, string Serials)
{
    public bool HasSerials => Serials.Length > 0;
}

public sealed class DocDetail
{
    public string Id { get; init; } = "";
    public string NoRef { get; init; } = "";
    public string Status { get; init; } = "";
    public Tag Tag { get; init; } = new("", "");
    public string Meta { get; init; } = "";
    public string Note { get; init; } = "";
    public IReadOnlyList<DocItem> Items { get; init; } = [];
    public bool HasNote => Note.Length > 0;
    public bool IsDraft => Status == "draft";
    public bool IsSent => Status == "sent";
}

/// <summary>A row of a stock-movement list.</summary>
public sealed class DocRow
{
    /// <summary>
    /// Statuses missing from this map get an empty tone through GetValueOrDefault.
    /// </summary>
    private static readonly Dictionary<string, string> Tones = new()
    {
        ["submitted"] = "success",
        ["posted"] = "success",
        ["received"] = "success",
        ["sent"] = "warning",
        ["canceled"] = "danger",
    };

    public DocRow(JsonObject d, string prefix, string date, string meta)
    {
        var status = d.Str("status");
        Id = d.Str("id");
        NoRef = d.Str("no_ref");
        Tag = Tag.Of(prefix, status, Tones.GetValueOrDefault(status, ""));
        // Empty parts are dropped, so a blank meta leaves only the day and item count joined by "
        // · ".
        Meta = string.Join(" · ", new[] { MoneyIn.Day(d.Str(date)), meta, L.T("stock.items", d.Long("items")) }
            .Where(x => x.Length > 0));
    }

    public string Id { get; }
    public string NoRef { get; }
    public string Meta { get; }
    public Tag Tag { get; }
}
