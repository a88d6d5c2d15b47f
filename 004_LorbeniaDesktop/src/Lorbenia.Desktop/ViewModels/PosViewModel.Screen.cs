using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using Avalonia.Threading;
using Lorbenia.Core.Auth;
using Lorbenia.Core.Net;
using Lorbenia.Core.Notify;
using Lorbenia.Core.Pos;
using Lorbenia.Core.Text;
using Lorbenia.Desktop.Infrastructure;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Lorbenia.Desktop.ViewModels;

// The point-of-sale. Tiles filter by search and category, picking a product either adds it
// (simple ones) or opens the variant / customize sheet (done inline, over this screen). When
// online the backend prices the cart; when offline it's priced here.
public sealed partial class PosViewModel : ViewModelBase, IDisposable
{
    private readonly DispatcherTimer watch = new() { Interval = TimeSpan.FromSeconds(15) };
    private readonly CancellationTokenSource lifetime = new();
    private readonly Session session = Services.Session;
    private readonly ApiClient api = Services.Api;
    /// <summary>
    /// Each tick runs Quote, which asks the backend for prices.
    /// </summary>
    private readonly DispatcherTimer quoteTimer = new() { Interval = TimeSpan.FromMilliseconds(300) };
    private List<CartLine> lines = [];
    private List<HeldOrder> held = [];
    private string quoteSig = "";

    public ObservableCollection<ProductTile> Products { get; } = [];
    public ObservableCollection<CategoryChip> Categories { get; } = [];
    public ObservableCollection<CartRow> Rows { get; } = [];
    private IReadOnlyList<CatalogProduct> matched = [];
    public ObservableCollection<PageChip> Pages { get; } = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPaged))]
    private bool infinite = Services.Settings.Flag("pos_page_mode") == "infinite";

    [ObservableProperty] private bool loading = true;
    [ObservableProperty] private string error = "";
    [ObservableProperty] private bool online = true;
    // The open register, held for this run; Charge opens one on the spot when asked.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasRegister))]
    [NotifyPropertyChangedFor(nameof(NoRegister))]
    private string registerId = "";

    /// <summary>
    /// Sums read from the local price; with no price yet they show zero.
    /// </summary>
    public string ServiceText => Fmt.Money(Priced.Price?.ServiceCharge ?? 0);
    public bool HasService => (Priced.Price?.ServiceCharge ?? 0) > 0;
    public string ServiceLabel => Catalog?.Cashier.ServiceLabel is { Length: > 0 } l ? l : L.T("pos.service");
    /// <summary>
    /// Stays true while waived so the charge can be restored, even when no service rule applies.
    /// </summary>
    public bool CanWaiveService => ServiceWaived || Catalog?.Cashier.Service(OrderType, false, Catalog.Tax) is not null;
    public string WaiveText => L.T(ServiceWaived ? "pos.service.restore" : "pos.service.remove");

    /// <summary>
    /// A negative adjustment is shown as a leading minus on its absolute value. For example, -5
    /// becomes "-" + Fmt.Money(5).
    /// </summary>
    public string RoundingText => (Priced.Price?.RoundingAdjustment ?? 0) >= 0
        ? Fmt.Money(Priced.Price?.RoundingAdjustment ?? 0)
        : "-" + Fmt.Money(-(Priced.Price?.RoundingAdjustment ?? 0));
    public bool HasRounding => (Priced.Price?.RoundingAdjustment ?? 0) != 0;
    public string PromoName => Priced.Price?.PromoName ?? "";
    public bool HasPromo => PromoName.Length > 0;

    public string PriceError => Priced.Error ?? "";
    /// <summary>
    /// Set only when the backend quote and the local price both exist and disagree.
    /// </summary>
    public bool Mismatch => QuoteTotal is { } backend && Priced.Price is { } price && backend != price.Total;

    [ObservableProperty] private string query = "";
    [ObservableProperty] private Priced priced = new([], [], null, null);

    public string Count => L.T("pos.count", Fmt.Qty(lines.Sum(l => l.Qty)));
    public string CustomerName => Customer?.Name ?? L.T("pos.walkin");

    [ObservableProperty] private string orderType = "";
    [ObservableProperty] private string note = "";
    [ObservableProperty] private PosCfg cfg = new("RCP", false, "cash", "", "", "", false);

    public ObservableCollection<string> ChannelNames { get; } = [];
    private readonly Dictionary<string, string> channelIds = [];
    private string tenderMethod = "cash";
    [ObservableProperty] private string voucherCode = "";
    [ObservableProperty] private string voucherStatus = "";
    private string quotaShown = "";

    public bool HasHeld => held.Count > 0;
    public string HeldCount => held.Count.ToString(CultureInfo.InvariantCulture);
    public bool Dining => Mode is PosMode.Restaurant or PosMode.Coffee;
    public bool DineIn => OrderType == "dine_in";
    public bool TakeAway => OrderType == "take_away";
    public string ModeLabel => L.T("pos.mode." + Mode.ToString().ToLowerInvariant());
    public string Source => Catalog is { Source: not "api" } ? L.T("pos.cached") : "";
    public IReadOnlyList<CartLine> Lines => lines;
    public bool IsGeneral => Mode == PosMode.General;
    public bool IsCoffee => Mode == PosMode.Coffee;
    public bool IsMarket => Mode == PosMode.Supermarket;
    public bool IsPharmacy => Mode == PosMode.Pharmacy;
    public bool IsRestaurant => Mode == PosMode.Restaurant;
    public bool ShowResults => IsMarket && Sheet is null && !ResultsHidden && Query.Length > 0 && Products.Count > 0;
    public bool HasUnsent => lines.Any(l => l.Qty > l.Sent);
    public string CustomerHint => Customer is { } c
        ? (c.Member ? L.T("pos.customer.points", Fmt.Qty(c.Points)) : c.Phone)
        : L.T("pos.customer.pick");
    public string Savings => Fmt.Money(Priced.Price?.DiscountTotal ?? 0);
    public string ItemsText => L.T("pos.items.lines", lines.Count);
    public string Operator => session.Current?.Name ?? "";
    public string StoreName => binding.StoreName;
    public string TerminalCode => binding.TerminalCode;
    public string SearchHint => L.T("pos.search." + Mode.ToString().ToLowerInvariant());
    public bool IsCached => Source.Length > 0;
    public string QueueText => L.T("pos.queue", Outbox.Pending);
    public ObservableCollection<TableTile> Tables { get; } = [];
    public ObservableCollection<CategoryChip> Floors { get; } = [];
    [ObservableProperty] private string floorName = "";
    private List<PosTable> tables = [];
    private string tableSig = "";
    [ObservableProperty] private string todayText = "-";

    public PosViewModel(Action home, Action settings, WorkspaceViewModel? shell = null)
    {
        Shell = shell;
        this.home = home;
        this.settings = settings;
        binding = session.Binding;
        zone = Zone(session.Context.Timezone);
        mode = ResolveMode();
        // Assigned to the backing fields, so no change handlers run yet. The saved layout is not
        // rewritten here, and Mode's reload does not fire before the database exists. Supermarket
        // and pharmacy always open as a list.
        list = mode is PosMode.Supermarket or PosMode.Pharmacy || Services.Settings["product_layout"] == "list";
        orderType = mode is PosMode.Coffee or PosMode.Restaurant ? "dine_in" : "";
        db = LocalDb.Open(binding);
        catalogs = new CatalogStore(api, db);
        Outbox = new Outbox(api, db);
        Outbox.Quota += NoteQuota;
        // Baseline taken before the handler is attached, so only failures added after this point
        // raise a toast.
        var failedBefore = Outbox.FailedCount;
        Outbox.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(Outbox.Pending)) OnPropertyChanged(nameof(QueueText));
            if (e.PropertyName != nameof(Outbox.FailedCount)) return;
            OnPropertyChanged(nameof(FailedText));
            if (Outbox.FailedCount > failedBefore)
                Services.Toasts.Error(L.T("pos.failed.new"), L.T("pos.failed.new.hint"));
            failedBefore = Outbox.FailedCount;
        };
        quoteTimer.Tick += async (_, _) => await Quote();
        watch.Tick += async (_, _) => await Watch();
        watch.Start();
        Branding.Changed += OnBranding;
        session.PropertyChanged += OnPermissions;
        // The saved sale is back in place before Load prices it.
        Restore();
        _ = Load();
    }

    public string FailedText => L.T("pos.failed.chip", Outbox.FailedCount);
    [RelayCommand] private void ShowFailed() => Sheet = new FailedQueue(db, Outbox);

    [RelayCommand] private void Home() => home();
    [RelayCommand] private void OpenSettings() => settings();

    // Resolves the operator's business timezone, falling back to local so a bogus value
    // cannot break the screen.
    private static TimeZoneInfo Zone(string id)
    {
        try { return TimeZoneInfo.FindSystemTimeZoneById(id); }
        catch (Exception e) when (e is TimeZoneNotFoundException or InvalidTimeZoneException) { return TimeZoneInfo.Local; }
    }

    // One saved sale per user, so two people sharing the till keep their own. Grandfathers
    // an older install's single "draft" row onto the first person who signs in.
    private string DraftKey => "draft:" + session.Current?.Id;

    private void Restore()
    {
        var draft = db.Get<PosDraft>(DraftKey);
        // Only when this user has no draft of their own is the old shared row moved over. It is
        // removed, so nobody else picks it up.
        if (draft is null && db.Get<PosDraft>("draft") is { } old)
        {
            draft = old;
            db.Remove("draft");
        }
        if (draft is null) return;
        lines = draft.Lines.ToList();
        held = draft.Held.ToList();
        Customer = draft.Customer; Note = draft.Note; Discount = draft.Discount;
        RedeemPoints = draft.RedeemPoints; intent = draft.Intent;
        // An empty saved order type keeps the default chosen from the mode.
        if (draft.OrderType.Length > 0) OrderType = draft.OrderType;
        if (draft.Cfg is not null) Cfg = draft.Cfg;
        RegisterId = draft.RegisterId;
    }

    private void Persist() { if (!disposed) SaveDraft(); }

    private void SaveDraft() => db.Set(DraftKey, new PosDraft
    {
        Lines = lines, Customer = Customer, OrderType = OrderType,
        Note = Note, Discount = Discount, RedeemPoints = RedeemPoints,
        Held = held, Intent = intent, RegisterId = RegisterId, Cfg = Cfg
    });

    [RelayCommand]
    public async Task Load()
    {
        Loading = true; Error = "";
        // Cache first so offline opens instantly; the network refresh updates it.
        var store = binding.StoreId;
        // The catalog loads on the thread pool. Register, settings and channels start at the same
        // time, so the slowest call sets the wait rather than their sum.
        var catalog = Task.Run(() => catalogs.Load(store));
        var reg = Register();
        var set = Settings();
        var channelsLoaded = LoadChannels();
        // Only a catalog failure sets Error here. The other three handle their own exceptions.
        try { Catalog = await catalog; }
        catch (ApiException e) { Error = e.Message; Online = !e.Offline; }
        await reg; await set;
        await channelsLoaded;
        Loading = false;
        OnPropertyChanged(nameof(NoRegister));
        OnPropertyChanged(nameof(Source));
        OnPropertyChanged(nameof(IsCached));
        FillCategories();
        Filter();
        LoadToday();
        if (IsRestaurant)
        {
            ShowFloor = Table is null && lines.Count == 0;
            LoadTables();
        }
        Reprice();
        Outbox.Refresh();
        // Parked sales start sending in the background and stop when the screen is disposed.
        if (Online && Outbox.Pending > 0) _ = Outbox.Drain(lifetime.Token);
    }

    // Opens or resumes the till after the cart is already drawn. Opening a shift can take the
    // server several round-trips (the station's sync state, then the room), so awaiting it
    // here would hold the POS behind a spinner. The tile search, tenders and parked ticket do
    // not need the till, and nothing is sold until it is open. A Charge made before this lands
    // asks the cashier first (see NoRegister).
    private async Task Register()
    {
        try
        {
            var data = await api.Get($"/register/current?register={Uri.EscapeDataString(binding.TerminalCode)}&store={Uri.EscapeDataString(binding.StoreId)}");
            RegisterId = Json.Str(Json.Obj(data, "session"), "id");
            // Overtime is only considered when no session came back.
            overtimeRequired = RegisterId.Length == 0 && Json.Bool(data, "overtime_required");
            Online = true;
        }
        catch (ApiException e)
        {
            Online = !e.Offline;
            // A definite client error drops the till; timeouts, rate limits and server errors
            // keep the one already held.
            var hard = e.Status >= 400 && e.Status < 500 && e.Status != 408 && e.Status != 429;
            if (hard) RegisterId = "";
            if (e.Code == "register_in_use") Error = L.T("home.register.inuse.body");
        }
    }

    // Pulls the till's tax, service charge, rounding and pay style on every entry, so an
    // owner's change in Business shows up the next sale instead of lingering on an old device.
    // A fetch that fails keeps what's already loaded, which also covers offline.
    private async Task Settings()
    {
        try
        {
            var data = await api.Get("/settings/tenant");
            var cfg = Json.Obj(data, "settings");
            var pos = Json.Obj(cfg, "pos");
            var receipt = Json.Obj(cfg, "receipt");
            var profile = Json.Obj(data, "profile");
            var prefix = Json.Str(receipt, "prefix_receipt");
            var all = Json.Obj(cfg, "system");
            Cfg = new PosCfg(
                prefix is { Length: > 0 } ? prefix : "RCP",
                Json.Bool(pos, "dine_in"),
                Json.Str(pos, "default_payment") is { Length: > 0 } p ? p : "cash",
                Json.Str(all, "costing_method"),
                Json.Str(profile, "address"),
                Json.Str(profile, "phone"),
                Json.Bool(pos, "allow_overselling"));
        }
        catch (ApiException)
        {
            // A failed refresh keeps what's already loaded, including offline.
        }
    }

    // The tenant's default layout, "auto" or a mode's key.
    private static string TenantStyle => Json.Str(Json.Obj(Branding.Settings, "pos"), "pos_style");

    /// <summary>The layout this till shows: its own pick while the tenant's default is the one it
    /// was made against, else the tenant's default, else the business type's.</summary>
    public static PosMode ResolveMode() => PosStyle.Resolve(TenantStyle, Services.Session.Binding?.BusinessType ?? "",
        Services.Settings.Flag("pos_style", ""), Services.Settings.Flag("pos_style_seen", "")).Mode;

    // Never under a table or an open sheet: the sale on screen keeps its layout.
    private void ApplyStyle()
    {
        // The setter only runs when the resolved layout differs, so OnModeChanged does not reload
        // for nothing.
        if (Table is null && !Occupied && ResolveMode() is var next && next != Mode) Mode = next;
    }

    /// <summary>Keeps this device's layout (null: the default), noting the tenant default it was picked against.</summary>
    public void PickStyle(PosMode? mode)
    {
        if (Table is not null) return;
        Services.Settings.SetFlag("pos_style", mode is { } m ? PosStyle.Key(m) : "");
        // Records the tenant default at pick time, so a later change of that default can override
        // this device's pick.
        Services.Settings.SetFlag("pos_style_seen", TenantStyle);
        Sheet = null;
        ApplyStyle();
    }

    /// <summary>
    /// Branding can change from outside the UI thread, and Mode drives bindings, so the work is
    /// posted to the UI thread.
    /// </summary>
    private void OnBranding() => Dispatcher.UIThread.Post(ApplyStyle);

    private void FillCategories()
    {
        // A category the catalog no longer has is let go rather than left picked over nothing.
        if (Category is not null && Catalog?.Categories.Any(c => c.Id == Category) != true) Category = null;
        Categories.Clear();
        // The "all" chip carries a null id, matching Category being null for no filter.
        Categories.Add(new CategoryChip(null!, L.T("pos.all"), Category is null));
        foreach (var c in Catalog?.Categories ?? []) Categories.Add(new CategoryChip(c.Id, c.Name, c.Id == Category));
        FillBrands();
    }

    /// <summary>Pulls the catalog and the till's settings again; the cart stays. Asked under an open
    /// sheet it waits for the sheet to close, asked mid-pull it pulls once more after.</summary>
    public async Task Refresh()
    {
        if (disposed) return;
        // A pull under an open sheet is deferred until OnSheetChanged sees the screen free.
        if (Occupied) { refreshDue = true; return; }
        // A second request during a pull only marks the loop to run once more. Any number of such
        // requests become a single extra pass.
        if (fetching) { fetchAgain = true; return; }
        fetching = true;
        try
        {
            do
            {
                fetchAgain = false;
                try { Catalog = await catalogs.Load(binding.StoreId, refresh: true); }
                catch (ApiException e) { Online = !e.Offline; }
                await Settings();
            } while (fetchAgain && !disposed);
        }
        finally { fetching = false; }
        // Disposal may have happened while awaiting, so the UI is not touched after it.
        if (disposed) return;
        OnPropertyChanged(nameof(Source));
        OnPropertyChanged(nameof(IsCached));
        FillCategories();
        Filter();
        Reprice();
        if (IsRestaurant) await LoadTables();
    }

    /// <summary>A change elsewhere (another till, the back office) that this store's screen shows.</summary>
    public async Task Signal(ChangeFrame f)
    {
        if (!f.Applies(binding.StoreId)) return;
        // Catalog, stock and settings share one pull, so a frame carrying several of them
        // refreshes once.
        if (f.Has(ChangeFrame.Catalog) || f.Has(ChangeFrame.Stock) || f.Has(ChangeFrame.Settings))
            await Refresh();
        if (f.Has(ChangeFrame.Register)) await Register();
        if (f.Has(ChangeFrame.Sales)) await LoadToday();
        if (IsRestaurant && f.Has(ChangeFrame.Tables)) await LoadTables();
    }

    private void Filter()
    {
        Products.Clear();
        if (Catalog is null) return;
        matched = CartEngine.Visible(Catalog, Query, Category, IsGeneral ? Brand : null);
        // Moves back to the last page when the new result set is shorter. For example, page 4 with
        // 3 pages becomes page 2.
        if (Page >= PageCount) Page = PageCount - 1;
        AddTiles(Window());
        OnPropertyChanged(nameof(ShowResults));
        OnPropertyChanged(nameof(SearchMissed));
        OnPropertyChanged(nameof(SearchMissedText));
        FillPages();
    }

    private void AddTiles(IEnumerable<CatalogProduct> rows)
    {
        if (Catalog is null) return;
        var promos = CartEngine.PromoLabels(Catalog, zone);
        foreach (var product in rows)
        {
            var tile = new ProductTile(product, promos.GetValueOrDefault(product.Id, ""), BrandName(product.BrandId));
            if (Serials.NeedsNumbers(Catalog, product)) tile.SerialNote = L.T("pos.serial.badge");
            if (IsPharmacy)
            {
                // The oldest batch names the tile's expiry.
                if (CartEngine.Batches(Catalog, product, null, zone).FirstOrDefault() is { } first)
                {
                    var expires = first.Batch.ExpiresAt;
                    // The first ten characters of ExpiresAt are taken as the date. Anything
                    // shorter leaves the expiry blank.
                    tile.Expiry = expires is { Length: >= 10 } ? Fmt.Date(expires[..10]) : "";
                    // A batch with no day count is never flagged as expiring soon.
                    tile.ExpirySoon = first.Days is <= 90;
                }
            }
            if (!IsMarket) tile.Load();
            Products.Add(tile);
        }
    }

    public bool SearchMissed => Category is not null && Query.Trim().Length > 0 && Products.Count == 0;

    public string SearchMissedText => SearchMissed
        ? L.T("pos.search.missed", Query.Trim(), Catalog?.Categories.FirstOrDefault(c => c.Id == Category)?.Name ?? "")
        : "";

    public bool CanDiscount => Services.ModeOf("pos.discount") != Level.Deny;
    public bool DiscountDenied => !CanDiscount;
    public string? DiscountHint => CanDiscount ? null : L.T("perm.discount.denied");
    private void OnPermissions(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(Session.Permissions)) return;
        Dispatcher.UIThread.Post(() =>
        {
            // Every permission-derived property is raised together, because each reads the same
            // mode lookup.
            foreach (var p in new[] { nameof(CanDiscount), nameof(DiscountDenied), nameof(DiscountHint), nameof(CanWaive) }) OnPropertyChanged(p);
        });
    }

    public bool CanWaive => CanDiscount;

    public void Dispose()
    {
        // A second Dispose does nothing.
        if (disposed) return;
        disposed = true;
        Branding.Changed -= OnBranding;
        session.PropertyChanged -= OnPermissions;
        // Timers stop and in-flight work is cancelled before the sheet closes and the database
        // goes, so no tick runs against a closed database.
        watch.Stop();
        quoteTimer.Stop();
        lifetime.Cancel();
        Sheet = null;
        // Disposed last: the shell can keep a reference alive past the nav swap, and a later
        // tap would reach a disposed connection.
        lifetime.Dispose();
        db.Dispose();
    }

    // Retries the parked sales, and re-reads the till once if it was waiting on a shift the
    // cashier has since opened: both are cheap, both were put off on first paint, and neither
    // asks the cashier for anything.
    private async Task Watch()
    {
        // Never overlap a pass with itself or with a teardown: disposing the connection under
        // an in-flight Register faults the tick after the view is gone, and two passes racing
        // publish the same parked sale twice.
        if (watching || disposed || Online && Outbox.Pending == 0 && !KitchenWaiting) return;
        watching = true;
        try
        {
            // Captured before Register, which is what updates Online, so a reconnect can be
            // detected.
            var was = Online;
            await Register();
            if (!Online || disposed) return;
            if (!was)
            {
                // Back online: catalogue, channels and prices all moved while it was out.
                await LoadChannels();
                Reprice();
                Refresh();
            }
            await Outbox.Drain(lifetime.Token);
            await FlushKitchen();
        }
        finally
        {
            watching = false;
        }
    }

    // Cart actions.
    [RelayCommand] private void PickCategory(string id) => Category = id;
    [RelayCommand] private void Tap(ProductTile tile) => Choose(tile.Product, null);

    public void Choose(CatalogProduct product, CatalogVariant? variant, PackUnit? pack = null)
    {
        if (Catalog is null) return;
        // A variant is settled first, then serials, then the batch. Each sheet calls back in with
        // what it resolved.
        if (variant is null && product.Variants.Count > 0) { Sheet = new VariantSheet(this, product); return; }
        if (product.HasSerial) { ChooseSerials(product, variant, pack); return; }
        // Pharmacy sells a batch, named by its expiry, and the oldest stock first. Only this
        // mode asks: a general or grocery product carries batches its cashier never picks.
        if (Mode == PosMode.Pharmacy && CartEngine.Batches(Catalog, product, variant, zone) is { Count: > 0 } batches)
        { Sheet = new BatchSheet(this, product, variant, batches, pack); return; }
        Continue(product, variant, null, "", 1, pack);
    }

    // Carries on down the configuration chain with whichever sheet this product still needs.
    // Weight comes first: a sachet of rice with no options left still needs its kilos, and
    // ringing it at the piece price would sell a kilogram where a sachet was meant.
    public void Continue(CatalogProduct product, CatalogVariant? variant, CatalogBatch? batch,
        string note, double qty, PackUnit? pack = null, bool weighed = false)
    {
        if (product.SoldByWeight && !weighed) { Sheet = new WeighSheet(this, product, variant, batch, note, pack); return; }
        // Packs carry their own options; a bare re-scan of one signals the loose tile.
        var groups = Catalog?.GroupsFor(product.Id);
        // A loose product opens the options sheet whenever it has groups. A pack opens it only
        // when some group requires a pick.
        if (groups is { Count: > 0 } && (pack is null || groups.Any(g => g.Need > 0)))
        { Sheet = new ModsSheet(this, product, variant, batch, groups, note, qty, pack); return; }
        Add(product, variant, batch, [], note, qty, pack);
    }

    public void Add(CatalogProduct product, CatalogVariant? variant, CatalogBatch? batch,
        IReadOnlyList<ModPick> picks, string note, double qty, PackUnit? pack = null)
    {
        // Stock is a fact the server already has, so with overselling off the till refuses a
        // line that could not be filled instead of adding at zero and failing the whole sale
        // afterwards. Bundles carry no stock of their own and stay out of this check.
        if (!Cfg.AllowOverselling && product.Stocked && product.Type != "bundle")
        {
            // A variant's own stock counts when a variant is chosen; otherwise the product's stock
            // does.
            if ((variant?.Qty ?? product.Qty) <= 0)
            { Sheet = null; Services.Toasts.Error(L.T("pos.stock.blocked"), product.Name); return; }
        }
        // The quantity is set on the built line, so a weighed or multi-pick amount overrides the
        // line's own.
        var line = CartEngine.ToLine(product, variant, batch, "", note, picks, pack) with { Qty = qty };
        lines = CartEngine.Add(lines, line).ToList();
        Sheet = null;
        Sounds.Play(Cue.Add);
        Changed();
    }

    public bool Submit()
    {
        // A quiet scan is tried first, then a lone matching tile. The query is cleared only when
        // one of them rang something up.
        if (Scan(Query, loud: false) || (Products.Count == 1 && Pick(Products[0]))) { Query = ""; return true; }
        if (Query.Trim().Length > 0) Services.Toasts.Error(L.T("pos.scan.missing"), Query.Trim());
        return false;
    }

    private bool Pick(ProductTile tile) { Choose(tile.Product, null); return true; }

    // Rings up a scanned code: a pack or product first, then a serial number.
    public bool Scan(string raw, bool loud = true)
    {
        var text = raw.Trim();
        if (Catalog is null || text.Length == 0) return false;
        // Pack and product codes win over serial numbers, so a code matching both adds the
        // product.
        if (Packing.Scan(Catalog, text) is { } packed)
        { Choose(packed.Product, packed.Variant, packed.Unit); return true; }
        if (ScanSerial(text)) return true;
        if (loud) Services.Toasts.Error(L.T("pos.scan.missing"), text);
        return false;
    }
}
