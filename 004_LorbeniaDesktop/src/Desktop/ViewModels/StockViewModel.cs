using System.Collections.ObjectModel;
using System.Text.Json.Nodes;
using Lorbenia.Core.Net;
using Lorbenia.Core.Stock;
using Lorbenia.Core.Text;
using Lorbenia.Desktop.Infrastructure;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Lorbenia.Desktop.ViewModels;

/// <summary>
/// One row of the balances screen.
/// </summary>
public sealed class StockItem
{
    public StockItem(JsonObject r)
    {
        ProductId = Json.Str(r, "product_id");
        Name = Json.Str(r, "name");
        Code = Json.Str(r, "code");
        // This is the name up to the first " · ", or the whole name when it has none. It is the
        // movement search term, and only movements whose product equals it exactly are kept.
        Base = Json.Str(r, "name").Split(" · ")[0];
        StoreId = Json.Str(r, "store_id");
        Store = Json.Str(r, "store");
        Meta = string.Join(" · ",
            new[] { Json.Str(r, "code"), Json.Str(r, "store") }.Where(x => x.Length > 0));
        Qty = Fmt.Qty(Json.Num(r, "qty")) + (Json.Str(r, "unit").Length > 0 ? " " + Json.Str(r, "unit") : "");
        // Out wins over low: a qty of 0 or below is out whatever the alert is. An alert of 0 means
        // there is no threshold. For example, qty 3 with alert 5 is low, and qty 6 is untagged.
        Tag = Json.Num(r, "qty") <= 0
            ? new Tag(L.T("stock.tag.out"), "danger")
            : Json.Num(r, "stock_alert") > 0 && Json.Num(r, "qty") <= Json.Num(r, "stock_alert")
                ? new Tag(L.T("stock.tag.low"), "warning")
                : new Tag("", "");
        Alert = Json.Num(r, "stock_alert") > 0
            ? L.T("stock.alert.line", Fmt.Qty(Json.Num(r, "stock_alert")))
            : "";
        ShowValue = Services.ShowCost;
        Value = Services.ShowCost
            ? Fmt.Money((long)(Json.Num(r, "qty") * Json.Long(r, "avg_cost")))
            : "";
    }

    public string ProductId { get; }
    public string Name { get; }
    public string Code { get; }
    public string Base { get; }
    public string StoreId { get; }
    public string Store { get; }
    public string Meta { get; }
    public string Qty { get; }
    public Tag Tag { get; }
    public string Alert { get; }
    public bool ShowValue { get; }
    public string Value { get; }
}

/// <summary>One line in the movement history.</summary>
public sealed class StockMove
{
    private readonly double delta;

    public StockMove(JsonObject m)
    {
        delta = Json.Num(m, "qty_delta");
        When = Fmt.Stamp(Json.Str(m, "created_at"));
        string kind = L.T("stock.kind." + Json.Str(m, "kind"));
        // A result equal to the key itself is treated as untranslated, and the raw kind is shown.
        Kind = kind != "stock.kind." + Json.Str(m, "kind") ? kind : Json.Str(m, "kind");
        Ref = Json.Str(m, "ref");
        Delta = (Json.Num(m, "qty_delta") > 0 ? "+" : "") + Counting.Plain(Json.Num(m, "qty_delta"));
    }

    public string When { get; }
    public string Kind { get; }
    public string Ref { get; }
    public string Delta { get; }

    /// <summary>Gains and losses get different tints.</summary>
    public bool Gain => delta > 0;
    public bool Loss => delta < 0;
}

/// <summary>
/// The stock list plus the history swap — one screen, two modes, so the back button
/// has somewhere to go that isn't the dashboard.
/// </summary>
public sealed partial class StockViewModel : PagedViewModel<StockItem>
{
    /// <summary>
    /// The outlet picker. Reloads on change.
    /// </summary>
    public ObservableCollection<Opt> Outlets { get; } = [];

    /// <summary>The movements shown in the history pane.</summary>
    public ObservableCollection<StockMove> Moves { get; } = [];

    /// <summary>
    /// Setting this reloads.
    /// </summary>
    [ObservableProperty] private Opt? outlet;

    /// <summary>
    /// `"list"` or `"history"` — which pane is showing.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsList), nameof(IsHistory))] private string mode = "list";
    [ObservableProperty] private StockItem? history;
    [ObservableProperty] private bool movesMore;
    [ObservableProperty] private bool noMoves;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasWarning))] private string warning = "";
    [ObservableProperty] private string valuation = "";
    [ObservableProperty] private bool multiOutlet;
    private int movesRaw;

    /// <summary>The pane swaps on this one property.</summary>
    public bool IsList => Mode == "list";

    /// <summary>See <see cref="IsList"/>.</summary>
    public bool IsHistory => Mode == "history";

    /// <summary>The summary line's own visibility — avoids a string→bool converter.</summary>
    public bool HasWarning => Warning.Length > 0;

    /// <summary>The `Rp …` column's own visibility.</summary>
    public bool ShowValuation => Services.ShowCost;

    /// <summary>Drives the whole screen's visibility.</summary>
    public bool CanView => Services.Can("inventory", "view");

    /// <inheritdoc/>
    protected override string Path => "/inventory/stock";

    /// <inheritdoc/>
    protected override string Key => "stock";

    /// <inheritdoc/>
    protected override StockItem Map(JsonObject row) => new(row);

    /// <inheritdoc/>
    protected override string Filters() => "&sort=name"
                                           + (Outlet?.Value is { Length: > 0 } o ? "&store=" + MoneyIn.Esc(o) : "");

    /// <inheritdoc/>
    protected override void Summarize(JsonObject body)
    {
        JsonObject w = Json.Obj(body, "widgets");
        Warning = Json.Long(w, "low") + Json.Long(w, "out") > 0
            ? L.T("stock.warning", Json.Long(w, "low"), Json.Long(w, "out"))
            : "";
        Valuation = Services.ShowCost
            ? L.T("stock.valuation", Fmt.Money(Json.Long(w, "valuation")))
            : "";
    }

    /// <summary>The warning's own button — filters to the low rows.</summary>
    [RelayCommand]
    private void ShowLow() => Status = Statuses.FirstOrDefault(s => s.Value == "low");

    /// <summary>One row's history button.</summary>
    [RelayCommand]
    private async Task OpenHistory(StockItem item)
    {
        History = item;
        Moves.Clear();
        // This is the offset into the raw, unfiltered movement feed. It is reset for each product
        // so paging starts at zero for the newly opened row.
        movesRaw = 0;
        NoMoves = false;
        Mode = "history";
        await LoadMoves();
    }

    /// <summary>Leaves the history pane.</summary>
    [RelayCommand]
    private void Back() { Mode = "list"; History = null; }

    /// <summary>Fetches the next fifty movements — over-fetch then filter, because this
    /// endpoint filters by outlet but not by product, so one outlet's page one may hold
    /// nothing for the product they opened.</summary>
    [RelayCommand]
    private async Task LoadMoves()
    {
        if (History is not { } item)
        {
            return;
        }

        JsonObject body = new();
        // When Run reports failure nothing changes, movesRaw included, so pressing again retries
        // the same offset.
        if (!await Run(async () => body = await Services.Api.Get(
                "/inventory/movements?limit=50&offset=" + movesRaw + "&sort=recent&search="
                + MoneyIn.Esc(item.Base) + (item.StoreId.Length > 0 ? "&store=" + MoneyIn.Esc(item.StoreId) : ""))))
        {
            return;
        }

        List<JsonObject> rows = Json.List(body, "movements").ToList();
        // Advance by every row received, matched or not. Advancing by matches alone would refetch
        // rows already skipped. For example, 50 rows with 3 matches move the offset from 0 to 50.
        movesRaw += rows.Count;
        foreach (JsonObject row in rows.Where(m => Json.Str(m, "product") == item.Base))
        {
            Moves.Add(new StockMove(row));
        }

        // The rows.Count check ends paging if a page comes back empty while total still claims
        // there are more.
        MovesMore = movesRaw < Json.Long(body, "total") && rows.Count > 0;
        NoMoves = Moves.Count == 0;
    }

    partial void OnOutletChanged(Opt? value)
    {
        // This is suppressed while Start rebuilds the picker, so setting Outlet there does not
        // trigger a second Fetch besides the one Start makes.
        if (!quietOutlet)
        {
            _ = Fetch(false);
        }
    }

    private bool quietOutlet;

    /// <summary>Builds the picker from the register's own branches.</summary>
    private async Task Start()
    {
        List<Opt> stores = await MoneyIn.Outlets();
        quietOutlet = true;
        Outlets.Clear();
        Outlets.Add(new Opt("", L.T("stock.outlet.all"), false));
        foreach (Opt o in stores)
        {
            Outlets.Add(o);
        }

        // This falls back to "all" when the register's store is not among the branches.
        Outlet = Outlets.FirstOrDefault(o => o.Value == MoneyIn.Store) ?? Outlets[0];
        // The check is more than two because entry 0 is the "all" option, so one real branch gives
        // a count of two.
        MultiOutlet = Outlets.Count > 2;
        quietOutlet = false;
        await Fetch(false);
    }

    /// <summary>Statuses that make sense against a stock query.</summary>
    public StockViewModel()
    {
        SetStatuses([
            new Opt("", L.T("stock.status.all")), new Opt("low", L.T("stock.status.low")),
            new Opt("out", L.T("stock.status.out")), new Opt("in", L.T("stock.status.in"))]);
        // Start is not awaited, so the constructor returns before the outlets are loaded and the
        // first fetch runs.
        _ = Start();
    }
}
