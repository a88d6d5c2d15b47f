using System.Collections.ObjectModel;
using System.Text.Json.Nodes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lorbenia.Core.Insight;
using Lorbenia.Core.Net;
using Lorbenia.Core.Text;
using Lorbenia.Desktop.Infrastructure;

namespace Lorbenia.Desktop.ViewModels;

/// <summary>
/// Reports and Analytics share one screen: a report is made of tabs, and the tab is the
/// only part of it that changes on screen. The same view model serves both roots because
/// the two modules differ in data, never in how a report is read.
///
/// A report whose module is not active is shown as a plan upgrade lock — the spec's
/// Plugin key is checked against /entitlements before the first fetch, so a blocked
/// report is never requested.
/// </summary>
public sealed partial class ReportsViewModel : ViewModelBase
{
    public FilterViewModel Filter { get; }
    public ObservableCollection<ReportTab> Tabs { get; } = new();

    [ObservableProperty] private ReportSpec spec;
    [ObservableProperty] private string hint = "";
    [ObservableProperty] private bool loading = true;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasError))] private string error = "";
    [ObservableProperty] private bool locked;
    [ObservableProperty] private string lockedBody = "";
    [ObservableProperty] private bool hasContent;
    [ObservableProperty] private bool isInsights;

    public ObservableCollection<StatInfo> Widgets { get; } = new();
    public ObservableCollection<ViewModelBase> Visuals { get; } = new();
    public ObservableCollection<TableViewModel> Tables { get; } = new();
    public ObservableCollection<InsightRow> Insights { get; } = new();

    readonly ReportSpec[] specs;
    HashSet<string>? plugins;
    readonly ApiClient api = Services.Api;
    CancellationTokenSource? cts;

    /// <summary>True while the shown report carries at least one stat card.</summary>
    public bool HasWidgets => Widgets.Count > 0;

    public bool HasError => Error.Length > 0;

    public ReportsViewModel(bool analytics)
    {
        // Cost data is stripped from every spec once, here, when ShowCost is off.
        specs = (analytics ? Specs.Analytics : Specs.Reports).Select(s => Services.ShowCost ? s : s.WithoutCost()).ToArray();
        spec = specs[0];
        // Filter changes reload the report. The returned task is discarded.
        Filter = new FilterViewModel(Preset.Last30, () => _ = Load());
        // Fire and forget: Load returns at once until Start has filled plugins.
        _ = Start();
    }

    async Task Start()
    {
        // Stores and categories are requested before entitlements are awaited, so all three
        // requests run concurrently.
        var stores = Soft(() => api.Get("/stores"));
        var categories = Soft(() => api.Get("/catalog/categories"));

        var entitlements = await Soft(() => api.Get("/entitlements"));
        var active = entitlements is null ? null : Json.Obj(entitlements, "entitlements");
        // Only keys whose value is a JSON true count. A failed or missing answer leaves an empty
        // set, which blocks every spec that names a Plugin.
        plugins = active is null
            ? new HashSet<string>()
            : active.Where(e => e.Value is JsonValue v && v.TryGetValue<bool>(out var on) && on).Select(e => e.Key).ToHashSet();

        Filter.Fill(
            (await stores is { } st ? Json.List(st, "stores") : Array.Empty<JsonObject>()).Select(Opt.Outlet),
            (await categories is { } cat ? Json.List(cat, "categories") : Array.Empty<JsonObject>()).Select(c => new Opt(Json.Str(c, "id"), Json.Str(c, "name"))));

        // With no tabs yet, same: true still passes the guard, so this first call builds the tabs
        // and loads.
        Select(Spec, same: true);
    }

    static async Task<System.Text.Json.Nodes.JsonObject?> Soft(Func<Task<System.Text.Json.Nodes.JsonObject>> call)
    {
        // Only ApiException becomes null. Other exceptions, including cancellation, propagate.
        try { return await call(); }
        catch (ApiException) { return null; }
    }

    /// <summary>
    /// A spec without a Plugin is never blocked. While plugins is null, nothing counts as blocked.
    /// </summary>
    bool Blocked(ReportSpec s) => s.Plugin is { } p && plugins is not null && !plugins.Contains(p);

    void Mark()
    {
        Tabs.Clear();
        foreach (var s in specs)
            Tabs.Add(new ReportTab(s.Id, L.T(s.Title) + (Blocked(s) ? "  " + L.T("ins.rep_lock_mark") : ""), s.Id == Spec.Id));
    }

    [RelayCommand]
    void Pick(string id) => Select(specs.First(s => s.Id == id), same: id == Spec.Id);

    void Select(ReportSpec next, bool same)
    {
        // Picking the current tab again does nothing once the tabs exist.
        if (same && Tabs.Count > 0) return;
        Spec = next;
        Hint = L.T(next.Hint);
        Filter.Use(next);
        Clear();
        Mark();
        Load();
    }

    void Clear()
    {
        Widgets.Clear(); Visuals.Clear(); Tables.Clear(); Insights.Clear();
        HasContent = false;
        Locked = false;
        IsInsights = false;
        OnPropertyChanged(nameof(HasWidgets));
    }

    /// <summary>
    /// Fetches the selected report. An error here keeps the last report up and only says
    /// the new one failed. A 403 for an inactive plugin is shown as the lock.
    /// </summary>
    [RelayCommand]
    public async Task Load()
    {
        // Nothing is fetched until Start has read the entitlements.
        if (plugins is null) return;
        cts?.Cancel();
        // Each load cancels the previous one and keeps its own source. Older responses are
        // recognised by comparing against it.
        var mine = cts = new CancellationTokenSource();
        var current = Spec;
        Error = "";

        if (Blocked(current))
        {
            Clear();
            Lock(current);
            Loading = false;
            return;
        }

        // The spinner shows only when nothing is on screen. A refresh keeps the previous report
        // visible.
        Loading = !HasContent;
        try
        {
            var data = await api.Get($"{current.Path}?{current.Query(Filter.Span, Filter.StoreId, Filter.Picks, Filter.Search, Filter.CategoryId)}", mine.Token);
            // A response that arrives after a newer load or a tab switch is dropped.
            if (mine.IsCancellationRequested || current.Id != Spec.Id) return;
            Build(current, data);
            if (current.Id == "insights") await Extras(current, mine.Token);
        }
        catch (OperationCanceledException) { return; }
        catch (ApiException e) when (current.Id == Spec.Id)
        {
            // Only a 403 whose detail starts with "plugin not active" turns into the lock. Any
            // other error keeps the last report and sets Error.
            if (e.Status == 403 && e.Detail.StartsWith("plugin not active", StringComparison.Ordinal))
            {
                Clear();
                Lock(current);
            }
            else Error = e.Message;
        }
        // Only the newest load clears Loading. A superseded load leaves that to the newer one.
        if (ReferenceEquals(cts, mine)) Loading = false;
    }

    void Lock(ReportSpec s)
    {
        Locked = true;
        LockedBody = L.T("ins.rep_locked_body", L.T(s.Title));
    }

    /// <summary>
    /// Renders the three report blocks: a widget is a stat card, a visual is a chart or
    /// ranked list, a table is a table view. The insights report renders insight rows.
    /// </summary>
    void Build(ReportSpec s, System.Text.Json.Nodes.JsonObject d)
    {
        Clear();
        if (s.Id == "insights")
        {
            // Cost-related insight kinds are hidden when ShowCost is off.
            foreach (var row in Json.List(d, "insights").Where(r => Services.ShowCost || !Specs.CostInsight(Json.Str(r, "kind"))))
                Insights.Add(Describe(row));
            IsInsights = true;
            HasContent = true;
            return;
        }

        foreach (var w in s.Widgets)
            Widgets.Add(new StatInfo(L.T(w.Label), InsightFormat.Cell(w.Kind, Json.At(d, w.Path))));

        foreach (var v in s.Visuals) Visuals.Add(Visual(v, d));
        foreach (var t in s.Tables) Tables.Add(new TableViewModel(t, s.Prep, d));
        OnPropertyChanged(nameof(HasWidgets));
        HasContent = true;
    }

    /// <summary>
    /// Pulls the AI summary and the 30-day forecast for the insights report. A failed
    /// request counts as no result (Soft); without a summary a generic row is shown.
    /// </summary>
    async Task Extras(ReportSpec current, CancellationToken token)
    {
        // Both requests start before either is awaited.
        var ai = Soft(() => api.Get("/insights/ai/summary?period=7d", token));
        var forecast = Soft(() => api.Get("/insights/forecast?horizon=30", token));
        var doc = await ai is { } a ? Json.Obj(a, "summary") : null;
        var fc = await forecast;
        // The selection may have changed during the awaits, so it is checked again before adding
        // rows.
        if (token.IsCancellationRequested || current.Id != Spec.Id) return;
        // The forecast card follows the insight rows and comes before the AI rows.
        if (fc is not null) Insights.Add(Projection(fc));
        if (doc is { Count: > 0 })
        {
            Insights.Add(new InsightRow(L.T("ins.ai_title"), Json.Str(doc, "summary"), 0));
            foreach (var rec in (doc["recommendations"] as JsonArray)?.Select(r => r?.ToString() ?? "").Where(r => r.Length > 0) ?? [])
                Insights.Add(new InsightRow(L.T("ins.ai_reco"), rec, 0));
            if (Json.Str(doc, "forecast_note").Length > 0)
                Insights.Add(new InsightRow(L.T("ins.fc_title", 30), Json.Str(doc, "forecast_note"), 0));
        }
        else Insights.Add(new InsightRow(L.T("ins.ai_seam_title"), L.T("ins.ai_seam_detail"), 0));
    }

    /// <summary>A forecast card for the next 30 days.</summary>
    static InsightRow Projection(System.Text.Json.Nodes.JsonObject forecast)
    {
        var confidence = Json.Str(forecast, "confidence");
        // Only the 30-day total is used. If it is absent or confidence is "insufficient", a short
        // card reports data_days against min_days.
        var day = Json.List(forecast, "totals").FirstOrDefault(t => Json.Num(t, "days") == 30);
        if (confidence == "insufficient" || day is null)
            return new InsightRow(L.T("ins.fc_title", 30), L.T("ins.fc_short", (int)Json.Num(forecast, "data_days"), (int)Json.Num(forecast, "min_days")), 0);
        var sales = Json.Obj(day, "sales");
        return new InsightRow(L.T("ins.fc_title", 30),
            L.T("ins.fc_detail", InsightFormat.Money(Json.Num(sales, "value")), InsightFormat.Money(Json.Num(sales, "low")), InsightFormat.Money(Json.Num(sales, "high")), InsightFormat.Money(Json.Num(Json.Obj(day, "net"), "value")), L.T("ins.fc_conf_" + confidence)), 0);
    }

    /// <summary>
    /// The chart axis label through the column formatter; moments are shown as short dates.
    /// </summary>
    static string Axis(Kind kind, System.Text.Json.Nodes.JsonNode? node) =>
        kind == Kind.Date ? InsightFormat.ShortDate(Json.Plain(node)) : InsightFormat.Cell(kind, node);

    /// <summary>A visual without rows is shown as an empty list card.</summary>
    static ViewModelBase Visual(Viz v, System.Text.Json.Nodes.JsonObject d)
    {
        var rows = Json.List(d, v.Rows).ToList();
        var title = L.T(v.Title);
        // An empty result becomes an empty list card, whatever kind of visual the spec asks for.
        if (rows.Count == 0) return new BarListCardViewModel(title, [], L.T("ins.rep_empty_desc"), false);

        switch (v)
        {
        case Bars bars:
            return new ChartCardViewModel(title, Series(rows, bars.Label, bars.LabelKind, bars.Kind, bars.Series), Controls.ChartKind.Bars);
        case Lines lines:
            // A single series is drawn as an area, and several series as lines.
            return new ChartCardViewModel(title, Series(rows, lines.Label, lines.LabelKind, lines.Kind, lines.Series), lines.Series.Length == 1 ? Controls.ChartKind.Area : Controls.ChartKind.Line);
        case Top top:
            // At most the first 8 rows are taken, in the order the report returned them.
            return Cards.BarList(title,
                rows.Take(8).Select(r => (Json.Text(r, top.Label), Json.Num(r, top.Value))),
                n => InsightFormat.Cell(top.Kind, JsonValue.Create(n)), L.T("ins.rep_empty_desc"), rank: true);
        case Mix mix:
            return Cards.Mix(title,
                rows.Select(r => (InsightFormat.Method(Json.Text(r, mix.Label)), Json.Num(r, mix.Value))),
                InsightFormat.Money, L.T("ins.rep_empty_desc"));
        // A Viz subtype not handled above throws.
        default: throw new InvalidOperationException();
        }
    }

    /// <summary>Charts keep the report's order: a trend stays read oldest to newest.</summary>
    static Controls.ChartData Series(List<System.Text.Json.Nodes.JsonObject> rows, string label, Kind labelKind, Kind kind, Ser[] series)
    {
        var labels = rows.Select(r => Axis(labelKind, Json.At(r, label))).ToArray();
        var names = series.Select(s => L.T(s.Label)).ToArray();
        // Each point text is the axis label followed by one line per series, for example
        // "Mon\nSales: 120\nCost: 80".
        var points = labels.Select((text, i) => text + string.Concat(series.Select((s, n) =>
            "\n" + names[n] + ": " + InsightFormat.Cell(kind, JsonValue.Create(Json.Num(rows[i], s.Key))))));
        return new(labels, series.Select((s, n) => new Controls.ChartSeries(names[n], rows.Select(r => Json.Num(r, s.Key)).ToArray(), n)).ToArray(), [.. points]);
    }

    /// <summary>An insight row renders a localized clause per kind; unknown kinds a single generic clause.</summary>
    static InsightRow Describe(System.Text.Json.Nodes.JsonObject row)
    {
        var p = Json.Obj(row, "params");
        // Severity maps to a level: "good" is 1, "warn" is 2, anything else is 0.
        var level = Json.Str(row, "severity") switch { "good" => 1, "warn" => 2, _ => 0 };
        string Money(string key) => InsightFormat.Money(Json.Num(p, key));
        string Delta(string key) => InsightFormat.Signed(Json.Num(p, key));
        var (title, detail) = Json.Str(row, "kind") switch
        {
            "revenue_trend" => (L.T("ins.revenue_title", Delta("change_pct")), L.T("ins.revenue_detail", Money("current"), Money("previous"))),
            "gross_margin" => (L.T("ins.margin_title", Services.Settings.Number((decimal)Json.Num(p, "margin_pct"), 1)), L.T("ins.margin_detail", Money("revenue"), Money("cogs"))),
            "top_product" => (L.T("ins.top_title", Json.Str(p, "name")), L.T("ins.top_detail", Money("revenue"))),
            "dead_stock_capital" => (L.T("ins.dead_title", (int)Json.Num(p, "products")), L.T("ins.dead_detail", Money("value"))),
            "expense_spike" => (L.T("ins.expense_title", Delta("change_pct")), L.T("ins.expense_detail", Money("current"), Money("previous"))),
            "receivables" => (L.T("ins.receivables_title"), L.T("ins.receivables_detail", Money("outstanding"))),
            _ => (L.T("ins.nodata_title"), L.T("ins.nodata_detail")),
        };
        return new InsightRow(title, detail, level);
    }
}
