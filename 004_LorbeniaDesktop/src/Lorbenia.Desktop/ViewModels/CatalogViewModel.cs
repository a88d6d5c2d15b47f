/*
 * Drives a product catalog screen: it lists products from a paged API, filters them by search
 * text, category and status, and opens a detail view built from several API calls. Typing in the
 * search box goes through a 300 ms timer before fetching, while category and status changes fetch
 * at once. Each fetch takes a ticket number, so an older response that arrives late does not
 * replace the rows. Categories load before products so rows can show category names. The Mode
 * string switches between the list, detail, form and manage views, and the form reports back
 * through callbacks that reload the list.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;
using Avalonia.Media.Imaging;
using Lorbenia.Core.Net;
using Lorbenia.Core.Text;
using Lorbenia.Desktop.Infrastructure;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Text.Json.Nodes;

namespace Lorbenia.Desktop.ViewModels;

/// <summary>
/// Catalog browser + product detail. Keeps the last result visible while a new
/// search is in flight.
/// </summary>
public sealed partial class CatalogViewModel : OnlineViewModel
{
    /// <summary>
    /// Sent as the limit on every request; loading more uses the current row count as the offset.
    /// </summary>
    const int Page = 25;

    /// <summary>
    /// Restarted on each keystroke, so a search runs only after 300 ms without typing.
    /// </summary>
    readonly DispatcherTimer debounce = new() { Interval = TimeSpan.FromMilliseconds(300) };
    /// <summary>
    /// Maps category id to name for every category, child categories included; a product whose id
    /// is missing gets an empty label.
    /// </summary>
    Dictionary<string, string> names = new();
    /// <summary>
    /// Incremented by each fetch; a response is applied only if no newer fetch has started since.
    /// </summary>
    int ticket;
    /// <summary>
    /// Set while LoadMeta rebuilds Categories, so reassigning Category there does not start its own
    /// fetch.
    /// </summary>
    bool silent;

    public ObservableCollection<ProductRow> Rows { get; } = [];
    /// <summary>
    /// The entry with an empty value means no category filter.
    /// </summary>
    public ObservableCollection<Opt> Categories { get; } = [new("", L.T("catalog.all.categories"))];
    public CatalogManageViewModel Manage { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusAll), nameof(StatusActive), nameof(StatusInactive))]
    public partial string Status { get; set; } = "";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsList), nameof(IsDetail), nameof(IsForm), nameof(IsManage), nameof(CanEditDetail))]
    public partial string Mode { get; set; } = "list";
    [ObservableProperty] public partial string Query { get; set; } = "";
    [ObservableProperty] public partial Opt? Category { get; set; }
    [ObservableProperty] public partial int Total { get; set; }
    [ObservableProperty] public partial bool HasMore { get; set; }
    [ObservableProperty] public partial bool Loaded { get; set; }
    [ObservableProperty] public partial ProductDetail? Detail { get; set; }
    [ObservableProperty] public partial ProductFormViewModel? Form { get; set; }

    public bool IsList => Mode == "list";
    public bool IsDetail => Mode == "detail";
    public bool IsForm => Mode == "form";
    public bool IsManage => Mode == "manage";
    public bool StatusAll => Status.Length == 0;
    public bool StatusActive => Status == "active";
    public bool StatusInactive => Status == "inactive";
    /// <summary>
    /// Requires Loaded so the empty state stays hidden until a response or failure; raised by hand
    /// after each fetch because it depends on Rows.Count.
    /// </summary>
    public bool Empty => Loaded && Rows.Count == 0;
    public bool CanView => Services.Can("catalog", "view");
    public bool CanCreate => Services.Can("catalog", "create");
    public bool CanEdit => Services.Can("catalog", "edit");
    public bool CanEditDetail => CanEdit && IsDetail;
    public string TotalText => L.T("catalog.total", Total);

    public CatalogViewModel()
    {
        Category = Categories[0];
        // Stopping first makes the timer fire once per pause instead of repeating every 300 ms.
        debounce.Tick += async (_, _) => { debounce.Stop(); await Fetch(); };
        // Category edits in the manage view refresh the filter list without awaiting the result.
        Manage.Changed += () => _ = LoadMeta();
        _ = Load();
    }

    partial void OnQueryChanged(string value)
    {
        // Stop followed by Start restarts the full interval.
        debounce.Stop();
        debounce.Start();
    }

    partial void OnCategoryChanged(Opt? value)
    {
        if (!silent) _ = Fetch();
    }

    /// <summary>
    /// TotalText is computed from Total, so it needs its own change notification.
    /// </summary>
    partial void OnTotalChanged(int value) => OnPropertyChanged(nameof(TotalText));

    [RelayCommand]
    public async Task Load()
    {
        // Metadata comes first so names is filled before Fetch labels the rows.
        await LoadMeta();
        await Fetch();
    }

    async Task LoadMeta()
    {
        List<JsonObject> cats = (await Soft(() => Services.Api.Get("/catalog/categories")))
            .List("categories").ToList();
        names = cats.ToDictionary(c => c.Str("id"), c => c.Str("name"));
        // Keeps the selected category across the rebuild; if it no longer exists or is not
        // top-level, selection falls back to all categories.
        string keep = Category?.Value ?? "";
        silent = true;
        Categories.Clear();
        Categories.Add(new Opt("", L.T("catalog.all.categories")));
        // Only categories with no parent become filter options.
        foreach (JsonObject c in cats.Where(c => c.Str("parent_id").Length == 0))
            Categories.Add(new Opt(c.Str("id"), c.Str("name")));
        Category = Categories.FirstOrDefault(c => c.Value == keep) ?? Categories[0];
        silent = false;
    }

    async Task Fetch(bool more = false)
    {
        int mine = ++ticket;
        // For example, with 25 rows shown, "more" requests limit=25&offset=25 and appends; a plain
        // fetch starts at 0 and replaces.
        int offset = more ? Rows.Count : 0;
        // Search text is trimmed before use, and the empty category value and empty status are
        // left out of the query.
        string url = "/catalog/products?limit=" + Page + "&offset=" + offset
            + "&store=" + Uri.EscapeDataString(Services.Session.Binding?.StoreId ?? "")
            + (Query.Trim().Length > 0 ? "&search=" + Uri.EscapeDataString(Query.Trim()) : "")
            + (Category?.Value is { Length: > 0 } v ? "&category_id=" + Uri.EscapeDataString(v) : "")
            + (Status.Length > 0 ? "&status=" + Status : "");
        JsonObject body = new();
        // On failure the existing rows stay, but Loaded is still set so the view leaves its
        // loading state.
        if (!await Run(async () => body = await Services.Api.Get(url)))
        {
            Loaded = true;
            OnPropertyChanged(nameof(Empty));
            return;
        }
        // Checked after the await; a newer fetch started meanwhile owns the rows.
        if (mine != ticket) return;
        if (!more) Rows.Clear();
        foreach (JsonObject p in body.List("products"))
        {
            ProductRow row = new(p, names.GetValueOrDefault(p.Str("category_id"), ""));
            // Each row starts loading its own image as it is added.
            row.Load(p.Str("image_url"));
            Rows.Add(row);
        }
        Total = (int)body.Long("total");
        // For example, 50 rows against a total of 120 leaves HasMore true.
        HasMore = Rows.Count < Total;
        Loaded = true;
        OnPropertyChanged(nameof(Empty));
    }

    [RelayCommand]
    Task More() => Fetch(more: true);

    [RelayCommand]
    async Task SetStatus(string value)
    {
        Status = value;
        await Fetch();
    }

    [RelayCommand]
    async Task Scan()
    {
        // Cancels any pending debounced search so only this fetch runs for the scanned text.
        debounce.Stop();
        await Fetch();
        // keyboard / hand-held scanner: an exact code opens the product directly.
        string code = Query.Trim();
        // A single result opens whatever its code; otherwise an exact code match, ignoring case,
        // is required.
        ProductRow? hit = Rows.Count == 1 ? Rows[0]
            : Rows.FirstOrDefault(r => r.Code.Equals(code, StringComparison.OrdinalIgnoreCase));
        if (hit is not null) await OpenId(hit.Id);
    }

    [RelayCommand]
    Task Open(ProductRow row) => OpenId(row.Id);

    public async Task OpenId(string id)
    {
        JsonObject body = new();
        // Only this request aborts the detail on failure; the later calls go through Soft.
        if (!await Run(async () => body = await Services.Api.Get("/catalog/products/" + Uri.EscapeDataString(id))))
            return;
        JsonObject p = body.Obj("product");
        JsonObject pb = await Soft(() => Services.Api.Get("/catalog/products/" + Uri.EscapeDataString(id) + "/packing"));
        JsonObject tb = await Soft(() => Services.Api.Get("/catalog/products/" + Uri.EscapeDataString(id) + "/qty-tiers"));
        // The stock check searches by code and can return other products, so the items are
        // narrowed to this product id.
        List<JsonObject> items = (await Soft(() => Services.Api.Get(
                "/pos/stock-check?limit=50&q=" + Uri.EscapeDataString(p.Str("code"))
                + "&store_id=" + Uri.EscapeDataString(Services.Session.Binding?.StoreId ?? "")))
            ).List("items").Where(i => i.Str("product_id") == id).ToList();
        List<JsonObject> variants = p.List("variants").ToList();
        // A stock line is prefixed with the item name when the item is a variant, so each
        // variant's stock is labelled by store.
        List<StockRow> stocks = items.SelectMany(i => i.List("stocks").Select(s =>
            new StockRow((i.Str("variant_id").Length > 0 ? i.Str("name") + " · " : "")
                + s.Str("store_name"), s.Str("qty")))).ToList();
        // Meta joins only non-empty parts. Cost shows only for editors when ShowCost is on and the
        // cost is positive. Packs and tiers keep product-level entries without a variant_id.
        ProductDetail detail = new()
        {
            Id = id,
            Name = p.Str("name"),
            Active = p.Bool("status"),
            Meta = string.Join(" · ", new[]
            {
                p.Str("code"), names.GetValueOrDefault(p.Str("category_id"), ""),
                L.T("catalog.type." + p.Str("type")), p.Str("unit"),
            }.Where(x => x.Length > 0)),
            Price = Fmt.Money(p.Long("price")),
            Wholesale = p.Long("wholesale_price") > 0
                ? L.T("catalog.wholesale.line", Fmt.Money(p.Long("wholesale_price"))) : "",
            Cost = CanEdit && Services.ShowCost && p.Long("cost") > 0
                ? L.T("catalog.cost.line", Fmt.Money(p.Long("cost"))) : "",
            Tracks = items.Any(i => i.Bool("tracks_stock")),
            Total = Fmt.Qty(items.Sum(i => i.Num("stock_total"))),
            Stocks = stocks,
            Barcodes = [.. pb.List("barcodes").Select(b =>
                b.Str("code") + (b.Str("unit").Length > 0 ? " · " + b.Str("unit") : "")
                + (b.Str("variant_code").Length > 0 ? " · " + b.Str("variant_code") : ""))],
            Packs = [.. pb.List("units").Where(u => u.Str("variant_id").Length == 0).Select(u =>
                new CatalogLine(u.Str("name") + " × " + Fmt.Qty(u.Num("factor")),
                    u["price"] is null ? "" : Fmt.Money(u.Long("price"))))],
            Tiers = [.. tb.List("tiers").Where(t => t.Str("variant_id").Length == 0).Select(t =>
                new CatalogLine(L.T("catalog.tier.from", Fmt.Qty(t.Num("min_qty"))),
                    Fmt.Money(t.Long("unit_price"))))],
            Variants = [.. variants.Select(v =>
                new CatalogLine(v.Str("name") + (v.Str("code").Length > 0 ? " · " + v.Str("code") : ""),
                    Fmt.Money(v.Long("price"))))],
        };
        // The image is not awaited, so the detail appears at once and the picture is set on it
        // later.
        _ = LoadImage(detail, p.Str("image_url"));
        Detail = detail;
        Mode = "detail";
    }

    /// <summary>
    /// The image is requested at size 480 and assigned to the detail object that was passed in,
    /// even if another detail has been opened since.
    /// </summary>
    static async Task LoadImage(ProductDetail d, string url) => d.Image = await ImageCache.Load(url, 480);

    [RelayCommand]
    void Back()
    {
        Mode = "list";
        // Clearing Detail and Form drops the open product and editor when returning to the list.
        Detail = null;
        Form = null;
    }

    [RelayCommand]
    void NewProduct() { if (CanCreate) OpenForm(""); }

    [RelayCommand]
    void EditProduct()
    {
        // Needs edit permission and an open detail.
        if (!CanEdit || Detail is not { } d) return;
        OpenForm(d.Id);
    }

    [RelayCommand]
    async Task ShowManage()
    {
        // Without edit permission the view stays where it is.
        if (!CanEdit) return;
        Mode = "manage";
        await Manage.Load();
    }

    void OpenForm(string id)
    {
        // the editor remembers where it was opened from, so cancelling returns to
        // the same spot rather than dumping the user back on the list.
        string back = id.Length > 0 && Detail is not null ? "detail" : "list";
        // On save, the list and categories reload, then the saved product opens, or the list shows
        // if no id came back; cancel returns to the recorded view.
        Form = new ProductFormViewModel(id,
            async savedId => { Form = null; await Load(); if (savedId.Length > 0) await OpenId(savedId); else Mode = "list"; },
            () => { Form = null; Mode = back; });
        Mode = "form";
    }

    [RelayCommand]
    async Task ToggleActive()
    {
        if (!CanEdit || Detail is not { } d) return;
        string id = d.Id;
        if (!await Run(async () =>
        {
            // round-trip the whole product so nothing else is lost on save.
            JsonObject raw = (await Services.Api.Get("/catalog/products/" + Uri.EscapeDataString(id))).Obj("product");
            // Variants are dropped from the payload, and the status is flipped from the value the
            // detail showed.
            raw.Remove("variants");
            raw["status"] = !d.Active;
            await Services.Api.Patch("/catalog/products/" + Uri.EscapeDataString(id), raw);
        })) return;
        // Refreshes the list, then reopens the detail so both show the new status.
        await Fetch();
        await OpenId(id);
    }
}
