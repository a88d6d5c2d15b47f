/*
 * Runs a point-of-sale screen: it pages the matched products into grids, opens category, brand,
 * daily-sales and serial-number sheets, and puts serial-tracked items into the basket. Page
 * commands clamp `Page` and call `Filter`, and `FillPages` then rebuilds the numbered chips and
 * refreshes the paging flags. Serial selection goes from `ChooseSerials` through `TakenSerials`
 * and `OpenSerials` to a `SerialSheet`, whose callback reaches `CommitSerials`. That method either
 * adds a new line or swaps the edited one, then clears `Sheet` and calls `Changed`. `Sheet` holds
 * whichever overlay is open, and only one can be open at a time.
 */
using System.Text.Json.Nodes;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lorbenia.Core.Auth;
using Lorbenia.Core.Net;
using Lorbenia.Core.Pos;
using Lorbenia.Core.Text;
using Lorbenia.Desktop.Infrastructure;
using static Lorbenia.Desktop.Infrastructure.Services;

namespace Lorbenia.Desktop.ViewModels;

public sealed partial class PosViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Sets 24 tiles per page and at most 5 numbered page chips in the strip.
    /// </summary>
    const int PerPage = 24, PageButtons = 5;
    [ObservableProperty] string brand = "";
    [ObservableProperty] int page;
    long tableVersion;
    [ObservableProperty] bool showFloor = true;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(OrderTitle))] PosTable? table;
    const string KitchenKey = "kitchen_queue";
    bool watching;
    bool disposed;
    bool overtimeRequired;
    bool fetching, fetchAgain, refreshDue;
    readonly Binding binding;
    readonly LocalDb db;
    readonly CatalogStore catalogs;
    readonly System.TimeZoneInfo zone;
    PayIntent? intent;
    /// <summary>
    /// Many labels and visibility flags depend on the mode, so changing it raises change notices
    /// for all of them.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Dining), nameof(ModeLabel), nameof(IsGeneral), nameof(IsCoffee),
        nameof(IsMarket), nameof(IsPharmacy), nameof(IsRestaurant), nameof(ShowResults), nameof(SearchHint), nameof(OrderTitle))]
    PosMode mode = PosMode.General;
    [ObservableProperty] Catalog? catalog;
    [ObservableProperty] string? category;
    [ObservableProperty] bool list;
    [ObservableProperty] long? quoteTotal;
    [ObservableProperty] CustomerRow? customer;
    [ObservableProperty] long discount;
    [ObservableProperty] long redeemPoints;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowResults))] object? sheet;
    [ObservableProperty] bool needsApproval;
    [ObservableProperty] bool serviceWaived;
    [ObservableProperty] string? channelName;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowResults))] bool resultsHidden;
    readonly Action home, settings;
    [ObservableProperty] bool compact;
    Promo? voucher;

    public WorkspaceViewModel Shell { get; }
    public bool IsPaged => !Infinite;
    /// <summary>
    /// Ceiling division with a floor of one page, so an empty result still has page 0. For example,
    /// 50 matches give (50 + 23) / 24 = 3 pages.
    /// </summary>
    public int PageCount => Math.Max(1, (matched.Count + PerPage - 1) / PerPage);
    public bool CanPrevious => Page > 0;
    public bool CanNext => Page + 1 < PageCount;
    public string PageText => L.T("pos.page.of", Page + 1, matched.Count);
    public bool NoProducts => !Loading && Products.Count == 0 && !SearchMissed;
    // The head buttons name what is picked.
    public string CategoryLabel => Catalog?.Categories.FirstOrDefault(c => c.Id == Category)?.Name ?? L.T("pos.categories");
    public string BrandLabel => Catalog?.Brands.FirstOrDefault(b => b.Id == Brand)?.Name ?? L.T("pos.brands");
    public string HeldLabel => held.Count > 0 ? $"{L.T("pos.held")} ({held.Count})" : L.T("pos.held");
    public string ClearLabel => L.T(IsGeneral ? "pos.reset" : "pos.void");

    // Grids get the current page, or every page so far when scrolling;
    // the result strip gets the first 240 matches.
    IEnumerable<CatalogProduct> Window() => IsGeneral
        ? Infinite ? matched.Take((Page + 1) * PerPage) : matched.Skip(Page * PerPage).Take(PerPage)
        : matched.Take(240);

    /// <summary>
    /// Call this after `Page` or `matched` changes; it rebuilds the chips and raises the notices
    /// that the computed paging properties cannot raise themselves.
    /// </summary>
    void FillPages()
    {
        // Emptying the catalog or narrowing the search can leave the page past the end.
        if (Page >= PageCount) Page = PageCount - 1;
        Pages.Clear();
        // Centres the chips on the current page but keeps them inside the range. With 10 pages and
        // Page 7, first is Clamp(5, 0, 5) = 5, giving chips 6 to 10; with Page 1 it is Clamp(-1,
        // 0, 5) = 0, giving chips 1 to 5.
        var first = Math.Clamp(Page - PageButtons / 2, 0, Math.Max(0, PageCount - PageButtons));
        for (var i = first; i < Math.Min(PageCount, first + PageButtons); i++)
            Pages.Add(new PageChip(i, (i + 1).ToString(Fmt.Culture), i == Page));
        OnPropertyChanged(nameof(CanPrevious));
        OnPropertyChanged(nameof(CanNext));
        OnPropertyChanged(nameof(PageText));
        OnPropertyChanged(nameof(NoProducts));
    }

    void FillBrands()
    {
        // Switching to a shop that has no such brand must not leave the picker
        // showing a brand that is not there.
        if (Brand is not null && !(Catalog?.Brands.Any(b => b.Id == Brand) ?? false)) Brand = null;
        OnPropertyChanged(nameof(BrandLabel));
        OnPropertyChanged(nameof(CategoryLabel));
    }

    public string BrandName(string? id) => id is null ? "" : Catalog?.Brands.FirstOrDefault(b => b.Id == id)?.Name ?? "";

    /// <summary>
    /// Unlike `GoPage`, this does not rerun `Filter`; it only appends the new page's tiles, so the
    /// tiles already shown stay in place.
    /// </summary>
    public void LoadMore()
    {
        // Scroll, not click: the next batch goes on the end of the grid.
        if (!Infinite || !IsGeneral || !CanNext || Catalog is null) return;
        Page++;
        AddTiles(matched.Skip(Page * PerPage).Take(PerPage));
        FillPages();
    }

    /// <summary>
    /// The clamp keeps out-of-range indices from the previous and next buttons on the first or last
    /// page, and `Filter` then redraws the grid for the new page.
    /// </summary>
    [RelayCommand] void GoPage(int index) { Page = Math.Clamp(index, 0, PageCount - 1); Filter(); }
    [RelayCommand] void PreviousPage() => GoPage(Page - 1);
    [RelayCommand] void NextPage() => GoPage(Page + 1);
    [RelayCommand] void SetPageMode(string mode) => Infinite = mode == "infinite";
    [RelayCommand] void SetView(string view) => List = view == "list";

    /// <summary>
    /// The sheet lists every category plus an "all" entry, marks the current one, and writes the
    /// pick back through the callback; with no catalog the list is empty.
    /// </summary>
    [RelayCommand]
    void ShowCategories() => Sheet = new TaxonomySheet(
        this,
        L.T("pos.categories"),
        L.T("pos.all"),
        Catalog?.Categories.Select(static c => (c.Id, c.Name)) ?? [],
        Category,
        id => Category = id);

    [RelayCommand]
    void ShowBrands() => Sheet = new TaxonomySheet(
        this,
        L.T("pos.brands"),
        L.T("pos.all"),
        Catalog?.Brands.Select(static b => (b.Id, b.Name)) ?? [],
        Brand,
        id => Brand = id);

    [RelayCommand] void ShowToday() => Sheet = new TodaySheet(this);

    public async Task<JsonNode> Today()
    {
        // The store id is escaped because it goes into the query string as it is.
        var today = await api.Get($"/sales/today?store={Uri.EscapeDataString(binding.StoreId)}");
        TodayText = Fmt.Money(Json.Long(today, "total"));
        return today;
    }

    /// <summary>
    /// An API failure here leaves `TodayText` as it was instead of surfacing an error.
    /// </summary>
    async Task LoadToday() { try { await Today(); } catch (ApiException) { } }

    // Serials already in the basket or in a held one, so opening the picker a
    // second time does not let the same set be taken twice.
    IReadOnlySet<string> TakenSerials(string? except = null)
    {
        // Starts from serials already queued in the local database, so numbers sold but not yet
        // sent are also held back. Ordinal comparison keeps the match exact.
        var taken = db.QueuedSerials().ToHashSet(StringComparer.Ordinal);
        // `except` leaves out one basket line by key, so a line being edited does not block its
        // own numbers. Held baskets are always counted.
        foreach (var line in lines.Where(l => l.Key != except).Concat(held.SelectMany(h => h.Lines)))
            foreach (var serial in line.Serials ?? [])
                taken.Add(serial);
        return taken;
    }

    void Refuse(SerialWhy why, CatalogProduct product)
        => Services.Toasts.Error(L.T($"pos.serial.why.{why.ToString().ToLowerInvariant()}"), product.Name);

    // Products tracked by serial open a picker; a pack unit cannot carry serials.
    void ChooseSerials(CatalogProduct product, CatalogVariant? variant, PackUnit? pack)
    {
        if (Catalog is null) return;
        // Pack units are refused before any other check.
        if (pack is not null) { Services.Toasts.Error(L.T("pos.serial.pack"), product.Name); return; }
        var taken = TakenSerials();
        // Any reason other than `None` stops the flow with a toast, and no sheet opens.
        var why = Serials.Why(Catalog, product, variant, taken);
        if (why != SerialWhy.None) { Refuse(why, product); return; }
        OpenSerials(product, variant, null, taken);
    }

    // One product, the numbers already chosen first and then the free ones;
    // `edit` carries the line being changed. `taken` goes to the rules, so
    // the hand-type box keeps rejecting them.
    void OpenSerials(CatalogProduct product, CatalogVariant? variant, CartLine? edit, IReadOnlySet<string> taken)
    {
        var color = Catalog!;
        // Without a variant, an empty id is passed as the variant.
        var free = Serials.Available(color, product.Id, variant?.Id ?? "", taken);
        var chosen = edit?.Serials ?? [];
        var item = variant is null ? product.Name : $"{product.Name} · {variant.Name}";
        var rules = new SerialRules(
            null,
            Serials.Truncated(color, product.Id),
            taken,
            L.T(edit is null ? "serial.confirm.add" : "serial.confirm.save"));
        // Puts the chosen numbers first and then the free ones, leaving out free numbers that are
        // already chosen so none appears twice.
        Sheet = new SerialSheet(item, [.. chosen, .. free.Where(n => !chosen.Contains(n))],
            chosen, edit?.Unverified ?? [], rules, choices => Task.FromResult(CommitSerials(product, variant, edit, choices)));
    }

    // What comes back is the choice; numbers accepted by hand are marked unverified.
    string CommitSerials(CatalogProduct product, CatalogVariant? variant, CartLine? edit,
        IReadOnlyList<SerialChoice> picked)
    {
        // All picked numbers go on the line; the hand-entered ones are also kept apart in `loose`.
        var numbers = picked.Select(p => p.Number).ToList();
        var loose = picked.Where(p => p.Unverified).Select(p => p.Number).ToList();
        if (edit is null) AddSerials(product, variant, numbers, loose);
        else
        {
            // Replaces only the line whose key matches the edited one and leaves the rest of the
            // basket as it is.
            lines = [.. lines.Select(l => l.Key == edit.Key
                ? CartEngine.WithSerials(l, numbers, loose) : l)];
            Sheet = null;
            Changed();
        }
        // Both branches return an empty string to the sheet's callback.
        return "";
    }

    // The numbers travel with the line into the sale.
    public void AddSerials(CatalogProduct product, CatalogVariant? variant,
        IReadOnlyList<string> numbers, IReadOnlyList<string> loose)
    {
        // Builds a fresh line with no pack and empty extra fields, then attaches the serials
        // before `CartEngine.Add` merges it into the basket.
        var line = CartEngine.WithSerials(CartEngine.ToLine(product, variant, null, "", ""),
            [.. numbers], [.. loose]);
        lines = [.. CartEngine.Add(lines, line)];
        // Closing the sheet before `Changed` hides the picker once the line is in.
        Sheet = null;
        Sounds.Play(Cue.Add);
        Changed();
    }
}
