using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Lorbenia.Core.Insight;

/// <summary>One picker the report offers: ?param= and its <code>value → label</code> options,
/// the first one the default. The value rides in the query.</summary>
public sealed record Picker(string Param, string Label, params (string Value, string Label)[] Options);

/// <summary>One report as pure data: which endpoint it calls, what it displays, and the optional
/// knobs the core view understands (search box, category chips, or a per-report view).
/// A report is described, not programmed.</summary>
public sealed record ReportSpec(
    string Id,
    string Title,
    string Hint,
    string Path)
{
    /// <summary>
    /// Arrays default to empty, never null, so WithoutCost and Labels can enumerate them unguarded.
    /// </summary>
    public Wid[] Widgets { get; init; } = [];
    public Viz[] Visuals { get; init; } = [];
    public Tab[] Tables { get; init; } = [];
    public Picker[] Choices { get; init; } = [];
    public string? Plugin { get; init; }
    public bool Search { get; init; }
    public bool Categories { get; init; }
    public string StoreParam { get; init; } = "store";
    public string CategoryParam { get; init; } = "category";
    /// <summary>
    /// Range and store default on; a report must opt out of them explicitly.
    /// </summary>
    public bool Ranged { get; init; } = true;
    public bool Stored { get; init; } = true;
    /// <summary>
    /// Identity by default, so rows reach the view unchanged unless a report supplies its own
    /// reshaping.
    /// </summary>
    public Func<JsonObject, JsonObject> Prep { get; init; } = row => row;

    /// <summary>The query string this report sends: whichever of range, store, pickers, search and
    /// category the report uses, in that order.</summary>
    public string Query(DateSpan span, string store,
        IReadOnlyDictionary<string, string> picks, string search, string category)
    {
        var parts = new List<string>();
        if (Ranged) parts.Add(span.Query);
        // An empty store means "no store filter", so the parameter is omitted rather than sent
        // blank.
        if (Stored && store.Length > 0) parts.Add($"{StoreParam}={Uri.EscapeDataString(store)}");
        foreach (var pick in Choices)
        {
            // A missing pick falls back to the picker's first option, so every picker needs at
            // least one option, or indexing Options[0] throws even when a pick is supplied. An
            // option whose value is empty leaves the parameter out entirely.
            var value = picks.GetValueOrDefault(pick.Param, pick.Options[0].Value);
            if (value.Length > 0)
                parts.Add($"{pick.Param}={Uri.EscapeDataString(value)}");
        }
        // Whitespace-only search text sends nothing; otherwise the trimmed text is sent.
        if (Search && search.Trim().Length > 0) parts.Add($"search={Uri.EscapeDataString(search.Trim())}");
        if (Categories && category.Length > 0) parts.Add($"{CategoryParam}={Uri.EscapeDataString(category)}");
        // No leading "?" is added; a report using none of the parts yields an empty string.
        return string.Join("&", parts);
    }

    /// <summary>Labels of the figures that reveal purchase cost: cost itself, and margin, profit and
    /// stock valued at cost.</summary>
    public static readonly HashSet<string> CostLabels =
    [
        "ins.col_cost", "ins.col_unit_cost", "ins.col_cogs", "ins.w_cogs", "ins.col_profit", "ins.col_margin",
        "ins.w_avg_margin", "ins.w_gross_profit", "ins.w_net_profit", "ins.col_stock_value", "ins.w_valuation",
        "ins.col_avg_inventory",
    ];

    /// <summary>This report for a role that may not see costs: its cost widgets, series and columns
    /// dropped, and a chart left with no series dropped with them.</summary>
    public ReportSpec WithoutCost() => this with
    {
        Widgets = Widgets.Where(w => !CostLabels.Contains(w.Label)).ToArray(),
        Visuals = Visuals.Select(v => v switch
            {
                Bars b => b with { Series = b.Series.Where(x => !CostLabels.Contains(x.Label)).ToArray() },
                Lines l => l with { Series = l.Series.Where(x => !CostLabels.Contains(x.Label)).ToArray() },
                _ => v,
            })
            .Where(v => v is not (Bars { Series.Length: 0 } or Lines { Series.Length: 0 }) && !CostLabels.Contains(v.Title))
            .ToArray(),
        Tables = Tables.Select(t => t with { Cols = t.Cols.Where(c => !CostLabels.Contains(c.Label)).ToArray() }).ToArray(),
    };

    /// <summary>Every user-facing string a tab passes through, so each one can be run through the
    /// translator once.</summary>
    public IEnumerable<string> Labels() =>
        new[] { Title, Hint }
            .Concat(Widgets.Select(w => w.Label))
            .Concat(Visuals.Select(v => v.Title))
            .Concat(Visuals.OfType<Bars>().SelectMany(b => b.Series.Select(s => s.Label)))
            .Concat(Visuals.OfType<Lines>().SelectMany(l => l.Series.Select(s => s.Label)))
            .Concat(Tables.SelectMany(t => t.Cols.Select(c => c.Label).Concat(t.Title is null ? [] : [t.Title])))
            .Concat(Choices.SelectMany(c => c.Options.Select(o => o.Label).Append(c.Label)));
}
