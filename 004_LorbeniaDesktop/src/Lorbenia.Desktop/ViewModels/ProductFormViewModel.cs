/*
 * Drives a modal form that creates or edits one catalog product. The constructor hooks change
 * handlers onto a blank draft and starts Load in the background. Load fetches the categories,
 * brands, units, stores and entitlements, plus the product, packing and tiers when editing. It
 * then builds a ProductDraft, hooks it, swaps it in, rebuilds every pick list and sets Ready.
 * Change events on the current draft keep sub-categories, unit choices, weight labels and pictures
 * in step. Save validates, then posts or patches, puts quantity tiers where allowed, deletes
 * uploaded media that are no longer referenced and finally calls the saved callback.
 */
using Avalonia.Media.Imaging;
using Lorbenia.Core.Catalog;
using Lorbenia.Core.Net;
using Lorbenia.Core.Pos;
using Lorbenia.Core.Text;
using Lorbenia.Desktop.Infrastructure;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.Json.Nodes;

namespace Lorbenia.Desktop.ViewModels;

/// <summary>
/// One modal for every product kind, used alike for a new product and an edit.
/// </summary>
public sealed partial class ProductFormViewModel : OnlineViewModel
{
    /// <summary>Weight units offered when the store defines none of its own.</summary>
    private static readonly string[] WeightUnits = ["Kg", "Gram"];

    /// <summary>
    /// CanGallery turns false once Draft.Gallery holds this many pictures.
    /// </summary>
    public const int GalleryMax = 8;

    /// <summary>
    /// Awaited as the last step of a successful Save, with the product id; a new product gets the
    /// id from the server reply.
    /// </summary>
    private readonly Func<string, Task> saved;
    private readonly Action cancelled;
    /// <summary>
    /// An empty id means a new product; otherwise it is escaped into every product path.
    /// </summary>
    private readonly string id;
    /// <summary>
    /// Media URLs removed or replaced in this session; after a successful save, those no longer
    /// referenced by the draft are deleted.
    /// </summary>
    private readonly List<string> dropped = [];
    /// <summary>
    /// Set when the loaded product had tiers, so Save still sends the tiers PUT after the user
    /// switches tiers off.
    /// </summary>
    private bool hadTiers;
    /// <summary>
    /// Raw category rows from the last LoadMeta, read by RebuildSubs and CategoryOf.
    /// </summary>
    private List<JsonObject> categoryRows = [];
    /// <summary>
    /// The unit that Weigh replaced with Kg; empty when there is nothing to restore.
    /// </summary>
    private string priorUnit = "";

    public bool IsNew => id.Length == 0;
    public string Title => IsNew ? L.T("catalog.form.new") : L.T("catalog.form.edit");

    /// <summary>A category, brand or unit is made without leaving the form.</summary>
    public bool Quick => QuickKind.Length > 0;
    public bool QuickIsUnit => QuickKind == "unit";
    public string QuickTitle => QuickKind.Length > 0 ? L.T($"catalog.quick.{QuickKind}") : "";

    public ObservableCollection<PictureRow> Pictures { get; } = [];
    public ObservableCollection<Opt> Categories { get; } = [];
    public ObservableCollection<Opt> SubCategories { get; } = [];
    public ObservableCollection<Opt> Brands { get; } = [];
    public ObservableCollection<string> Units { get; } = [];
    public ObservableCollection<string> UnitChoices { get; } = [];
    public ObservableCollection<Opt> PackUnits { get; } = [];
    public ObservableCollection<Opt> VariantCodes { get; } = [];

    public Opt[] Types { get; } = ProductDraft.Types
        .Select(t => new Opt(t, L.T($"catalog.type.{t}"))).ToArray();
    public Opt[] TaxTypes { get; } =
    [
        new("exclusive", L.T("catalog.tax.exclusive")),
        new("inclusive", L.T("catalog.tax.inclusive"))
    ];
    public Opt[] Stations { get; } =
    [
        new("", L.T("catalog.station.follow")),
        new("kitchen", L.T("catalog.station.kitchen")),
        new("bar", L.T("catalog.station.bar"))
    ];

    /// <summary>Sold by weight is only meaningful with stock.</summary>
    public bool Weighed => Draft.SoldByWeight && Draft.Stocked;
    public string PriceLabel => Per("catalog.f.price");

    public bool ShowCost => Services.ShowCost;
    public string CostLabel => Per("catalog.f.cost");
    public string WholesaleLabel => Per("catalog.f.wholesale");

    public bool CanGallery => Draft.Gallery.Count < GalleryMax;
    public bool HasImage => Draft.ImageUrl.Length > 0;
    public bool HasCategory => Draft.CategoryId.Length > 0;
    /// <summary>
    /// SubCategories always starts with the "-" placeholder, so a count above one means at least
    /// one real child.
    /// </summary>
    public bool HasSubs => SubCategories.Count > 1;
    public string OfflineNote => L.T("catalog.offline.save");

    public ProductFormViewModel(string id, Func<string, Task> saved, Action cancelled)
    {
        this.id = id;
        this.saved = saved;
        this.cancelled = cancelled;
        Hook(Draft);
        // Load runs without being awaited; this continuation runs only on fault, and it logs and
        // queues the exception.
        _ = Load().ContinueWith(t =>
        {
            // Flatten unwraps nested AggregateExceptions so the first real exception is logged.
            var fault = t.Exception?.Flatten().InnerException;
            if (fault == null) return;
            Log.Write("task", fault.ToString());
            Crashes.Queue("error", fault);
        }, TaskContinuationOptions.OnlyOnFaulted);
    }

    /// <summary>Labels name the unit only where the product is weighed.</summary>
    private string Per(string key) => Weighed ? L.T("catalog.per", L.T(key), Draft.Unit) : L.T(key);

    /// <summary>Money as the owner reads it, never the engine's integers, whatever the store chose.</summary>
    private static string Show(long minor) => Services.Settings.Number(minor / 100m);
    /// <summary>
    /// The inverse of Show: parses typed text into minor units; passed to Validate, ToPayload and
    /// TiersPayload.
    /// </summary>
    private static long Read(string text) => Services.Settings.ParseMinor(text);

    private void Hook(ProductDraft d)
    {
        d.PropertyChanged += OnDraft;
        // Each draft's gallery handler passes that draft, so Pics can ignore drafts that are no
        // longer current.
        d.Gallery.CollectionChanged += (_, _) => Pics(d);
        d.Packs.CollectionChanged += (_, _) => RebuildCodeChoices();
        d.Variants.CollectionChanged += (_, _) => RebuildCodeChoices();
    }

    private void OnDraft(object? _, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(ProductDraft.CategoryId):
                RebuildSubs();
                OnPropertyChanged(nameof(HasCategory));
                break;
            case nameof(ProductDraft.SoldByWeight):
                Weigh();
                break;
            case nameof(ProductDraft.Unit):
                Labels();
                break;
            case nameof(ProductDraft.ImageUrl):
                OnPropertyChanged(nameof(HasImage));
                // The preview load is not awaited, so the handler returns at once.
                _ = Picture();
                break;
            case nameof(ProductDraft.Type):
                Labels();
                break;
        }
    }

    /// <summary>
    /// Loads the main image at size 400 into Preview.
    /// </summary>
    private async Task Picture() => Preview = await ImageCache.Load(Draft.ImageUrl, 400);

    private void Pics(ProductDraft d)
    {
        // The initial blank draft stays hooked after Load swaps in the real one; its gallery
        // events are dropped here.
        if (!ReferenceEquals(d, Draft)) return;
        Pictures.Clear();
        foreach (var key in d.Gallery)
        {
            var row = new PictureRow(key);
            row.Load();
            Pictures.Add(row);
        }
        OnPropertyChanged(nameof(CanGallery));
    }

    private void Labels()
    {
        OnPropertyChanged(nameof(Weighed));
        OnPropertyChanged(nameof(PriceLabel));
        OnPropertyChanged(nameof(CostLabel));
        OnPropertyChanged(nameof(WholesaleLabel));
    }

    /// <summary>Switching to sale by weight swaps the unit to Kg; switching back restores the unit it replaced.</summary>
    private void Weigh()
    {
        var d = Draft;
        // E.g. with unit "Pcs", turning weight on stores "Pcs" and sets "Kg". Turning it off while
        // still on "Kg" restores "Pcs". If the user picked "Gram" meanwhile, Gram stays and
        // priorUnit is cleared.
        if (d.SoldByWeight && !Weighing.IsWeight(d.Unit))
        {
            priorUnit = d.Unit;
            d.Unit = "Kg";
        }
        else if (!d.SoldByWeight && priorUnit.Length > 0)
        {
            if (d.Unit == "Kg") d.Unit = priorUnit;
            priorUnit = "";
        }
        // Weighed depends on SoldByWeight as well as the unit, so labels refresh here even when
        // the unit is unchanged.
        RebuildUnits();
        Labels();
    }

    private void RebuildUnits()
    {
        // The current unit is always kept so the selection stays in the list. When sold by weight,
        // the other units are limited to weight units.
        var offered = Units.Append(Draft.Unit).Where(u => !string.IsNullOrEmpty(u))
            .Distinct().Where(u => !Draft.SoldByWeight || Weighing.IsWeight(u) || u == Draft.Unit);
        UnitChoices.Clear();
        // E.g. store units Pcs and Box, sold by weight with unit Kg: offered is Kg alone, and
        // since the store has no weight unit, the built-in list makes it Kg, Gram.
        var list = Draft.SoldByWeight && !Units.Any(Weighing.IsWeight)
            ? offered.Concat(WeightUnits).Distinct()
            : offered;
        foreach (var u in list) UnitChoices.Add(u);
    }

    /// <summary>Offering sub-categories of the chosen parent is what keeps the hierarchy sane.</summary>
    private void RebuildSubs()
    {
        // The "-" entry with an empty value lets the user clear the sub-category; with no parent
        // chosen it is the only entry.
        SubCategories.Clear();
        SubCategories.Add(new("", "-"));
        var parent = Draft?.CategoryId ?? "";
        foreach (var c in categoryRows.Where(c => c != null && parent.Length > 0
            && Json.Str(c, "parent_id") == parent))
            SubCategories.Add(new(Json.Str(c, "id"), Json.Str(c, "name")));
        OnPropertyChanged(nameof(HasSubs));
    }

    /// <summary>Codes are typed by what you already sell, so assigning one can never name a thing that does not exist.</summary>
    private void RebuildCodeChoices()
    {
        // The empty value stands for the base unit, and for no variant below. Names are trimmed
        // and blank rows skipped, but duplicates are kept.
        PackUnits.Clear();
        PackUnits.Add(new("", L.T("catalog.code.base")));
        foreach (var p in Draft.Packs.Where(p => p.Name.Trim().Length > 0))
            PackUnits.Add(new(p.Name.Trim(), p.Name.Trim()));
        VariantCodes.Clear();
        VariantCodes.Add(new("", "-"));
        foreach (var v in Draft.Variants.Where(v => v.Code.Trim().Length > 0))
            VariantCodes.Add(new(v.Code.Trim(), v.Code.Trim()));
    }

    private async Task LoadMeta()
    {
        // The three lists are fetched one after another.
        var categories = await Soft(() => Services.Api.Get("/catalog/categories"));
        var brands = await Soft(() => Services.Api.Get("/catalog/brands"));
        var units = await Soft(() => Services.Api.Get("/catalog/units"));
        categoryRows = [.. Json.List(categories, "categories").Where(c => c != null)];
        Categories.Clear();
        Categories.Add(new("", "-"));
        // Only rows without a parent_id are top-level choices; children are offered through
        // RebuildSubs.
        foreach (var c in categoryRows.Where(c => c != null && Json.Str(c, "parent_id").Length == 0))
            Categories.Add(new(Json.Str(c, "id"), Json.Str(c, "name")));
        Brands.Clear();
        Brands.Add(new("", "-"));
        foreach (var b in Json.List(brands, "brands"))
            Brands.Add(new(Json.Str(b, "id"), Json.Str(b, "name")));
        Units.Clear();
        foreach (var u in Json.List(units, "units"))
            Units.Add(Json.Str(u, "short"));
        // Re-run so the lists reflect freshly loaded metadata, as after SaveQuick.
        RebuildSubs();
        RebuildUnits();
    }

    private async Task Load()
    {
        // Empty objects stand in for whatever is not fetched, so parsing below works for a new
        // product.
        JsonObject product = new(), stores = new(), entitlements = new(), packing = new(), tiers = new();
        // When Run reports failure, Load stops here and Ready stays false.
        if (!await Run(async () =>
        {
            await LoadMeta();
            stores = await Soft(() => Services.Api.Get("/stores"));
            entitlements = await Soft(() => Services.Api.Get("/entitlements"));
            if (!IsNew)
            {
                // Product and packing are fetched without Soft, unlike the other requests.
                product = await Services.Api.Get($"/catalog/products/{Uri.EscapeDataString(id)}");
                packing = await Services.Api.Get($"/catalog/products/{Uri.EscapeDataString(id)}/packing");
                tiers = await Soft(() => Services.Api.Get($"/catalog/products/{Uri.EscapeDataString(id)}/qty-tiers"));
            }
        })) return;

        var all = Json.List(stores, "stores").Select(s => (Json.Str(s, "id"), Json.Str(s, "name"))).ToList();
        // Per-store settings apply only when more than one store exists.
        MultiStore = all.Count > 1;
        // Quantity pricing is enabled by the qty_pricing flag inside the entitlements object.
        Entitled = Json.Bool(Json.Obj(entitlements, "entitlements"), "qty_pricing");
        ProductDraft d;
        if (IsNew)
        {
            d = ProductDraft.Blank("standard");
            d.StoreId = Services.Session.Binding?.StoreId ?? "";
            // Sale and purchase unit both take the first non-empty store unit, else "Pcs".
            d.Unit = d.PurchaseUnit = Units.FirstOrDefault() is { Length: > 0 } u ? u : "Pcs";
        }
        else
        {
            // Money values are converted to display text with the same divide-by-100 rule as Show.
            d = ProductDraft.From(Json.Obj(product, "product"), packing,
                Json.List(product, "store_settings"), all.ToDictionary(s => s.Item1, s => s.Item2),
                v => Services.Settings.Number(v / 100m));
            d.ApplyTiers(Json.List(tiers, "tiers"), v => Services.Settings.Number(v / 100m));
            hadTiers = d.Tiers.Count > 0 || d.KeptTiers.Count > 0;
        }
        if (MultiStore) d.ApplyStores(all);
        // Hooked before assignment, so the draft's handlers are attached by the time it becomes
        // current.
        Hook(d);
        Draft = d;
        // Pack and code sections start open only when the product already has rows in them.
        ShowPacks = d.Packs.Count > 0;
        ShowCodes = d.Codes.Count > 0;
        RebuildSubs();
        RebuildUnits();
        RebuildCodeChoices();
        Labels();
        OnPropertyChanged(nameof(HasImage));
        OnPropertyChanged(nameof(HasCategory));
        Pics(d);
        _ = Picture();
        // Set last, once the draft and every list are in place.
        Ready = true;
    }

    /// <summary>
    /// A blank draft gives bindings an object before Load finishes; the constructor hooks it as
    /// well.
    /// </summary>
    [ObservableProperty] private ProductDraft draft = ProductDraft.Blank("standard");
    [ObservableProperty] private Bitmap? preview;
    [ObservableProperty] private bool ready;
    [ObservableProperty] private bool showPacks;
    [ObservableProperty] private bool showCodes;
    [ObservableProperty] private bool multiStore;
    [ObservableProperty] private bool entitled;
    [ObservableProperty] private bool imageBusy;

    [RelayCommand] private void AddPack() => Draft.Packs.Add(new PackRow { Factor = "1" });
    [RelayCommand] private void RemovePack(PackRow row) => Draft.Packs.Remove(row);
    [RelayCommand] private void AddCode() => Draft.Codes.Add(new CodeRow());
    [RelayCommand] private void RemoveCode(CodeRow row) => Draft.Codes.Remove(row);

    [RelayCommand]
    private void AddVariant() => Draft.Variants.Add(new VariantRow
    { Price = Draft.Price, Cost = Draft.Cost, Wholesale = Draft.Wholesale });
    [RelayCommand]
    private void RemoveVariant(VariantRow row) => Draft.Variants.Remove(row);

    [RelayCommand] private void AddTier() => Draft.Tiers.Add(new TierRow());
    [RelayCommand] private void RemoveTier(TierRow row) => Draft.Tiers.Remove(row);
    [RelayCommand] private void TogglePacks() => ShowPacks = !ShowPacks;
    [RelayCommand] private void ToggleCodes() => ShowCodes = !ShowCodes;

    [RelayCommand]
    private void RemoveImage()
    {
        // The old URL is kept for cleanup and deleted only after a save, and only if nothing still
        // references it.
        dropped.Add(Draft.ImageUrl);
        Draft.ImageUrl = "";
    }

    [RelayCommand]
    private void RemoveGallery(string url)
    {
        dropped.Add(url);
        Draft.Gallery.Remove(url);
    }

    public async Task Upload(string name, long length, Stream file, bool gallery)
    {
        // Name and size are checked before any upload; a refusal is a key shown as a localized
        // error.
        var refusal = MediaKeys.Check(name, length);
        if (refusal != null) { Error = L.T(refusal); return; }
        ImageBusy = true;
        try
        {
            var reply = await Services.Api.Upload("/catalog/media", new Dictionary<string, string>(), name, file);
            var url = Json.Str(reply, "url");
            // An empty URL in the reply ends the upload silently; the finally still clears
            // ImageBusy.
            if (url.Length == 0) return;
            Error = "";
            if (gallery) Draft.Gallery.Add(url);
            else
            {
                // The replaced main image joins dropped so a save can delete it.
                dropped.Add(Draft.ImageUrl);
                Draft.ImageUrl = url;
            }
        }
        catch (ApiException fault)
        {
            Offline = fault.Offline;
            Error = fault.Friendly;
        }
        finally
        {
            ImageBusy = false;
        }
    }

    [RelayCommand]
    private void BeginQuick(string kind)
    {
        // Fields are cleared before the kind is set, so the sub-form opens empty.
        QuickName = "";
        QuickShort = "";
        QuickKind = kind;
    }

    [RelayCommand] private void CancelQuick() => QuickKind = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Quick), nameof(QuickIsUnit), nameof(QuickTitle))]
    private string quickKind = "";
    [ObservableProperty] private string quickName = "";
    [ObservableProperty] private string quickShort = "";

    [RelayCommand]
    private async Task SaveQuick()
    {
        var name = QuickName.Trim();
        var kind = QuickKind;
        var made = QuickShort.Trim();
        // A unit needs a short name, and a sub-category needs a chosen parent category.
        if (name.Length == 0 || (kind == "unit" && made.Length == 0)
            || (kind == "subcategory" && Draft.CategoryId.Length == 0)) return;
        if (!await Run(async () =>
        {
            // A null parent_id makes a top-level category; a sub-category hangs under the draft's
            // current category.
            if (kind is "category" or "subcategory")
                await Services.Api.Post("/catalog/categories", new JsonObject
                {
                    ["name"] = name,
                    ["parent_id"] = kind == "subcategory" ? Draft.CategoryId : null
                });
            else if (kind == "brand")
                await Services.Api.Post("/catalog/brands", new JsonObject { ["name"] = name });
            else
                await Services.Api.Post("/catalog/units", new JsonObject
                { ["name"] = name, ["short"] = made });
            // Reloading the lists here makes the new entry available for the selection below.
            await LoadMeta();
        })) return;
        QuickKind = "";
        // New entries are found again by name: a category by its last row with that name, a brand
        // by its first, a unit by its short name.
        if (kind == "category") Draft.CategoryId = CategoryOf(name);
        else if (kind == "subcategory") Draft.SubCategoryId = CategoryOf(name);
        else if (kind == "brand") Draft.BrandId = Brands.FirstOrDefault(b => b.Label == name)?.Value ?? "";
        else Draft.Unit = made;
    }

    /// <summary>
    /// Exact name match; the last such row wins, and "" is returned when none matches.
    /// </summary>
    private string CategoryOf(string name) =>
        categoryRows.LastOrDefault(c => Json.Str(c, "name") == name) is { } row
            ? Json.Str(row, "id") : "";

    [RelayCommand]
    private void Cancel() => cancelled();

    [RelayCommand]
    private async Task Save()
    {
        if (!CanSave) return;
        // Validate returns a text key to show, or null when the draft can be saved.
        var stop = Draft.Validate(Read);
        if (stop != null) { Error = L.T(stop); return; }
        var d = Draft;
        // Starts as the edited id; a new product takes its id from the server reply.
        string savedId = id;
        if (!await Run(async () =>
        {
            // The store count is the draft's store list when MultiStore is set, otherwise one.
            var payload = d.ToPayload(Read, MultiStore ? d.Stores.Count : 1, ShowCost);
            var reply = IsNew
                ? await Services.Api.Post("/catalog/products", payload)
                : await Services.Api.Patch($"/catalog/products/{Uri.EscapeDataString(id)}", payload);
            if (IsNew) savedId = Json.Str(Json.Obj(reply, "product"), "id");
            // Tiers are sent only when quantity pricing is entitled, an id is known, tiers are on
            // or were there before, and the product is not a service.
            if (Entitled && savedId.Length > 0 && (d.TiersOn || hadTiers) && d.Type != "service")
                await Services.Api.Put($"/catalog/products/{Uri.EscapeDataString(savedId)}/qty-tiers", d.TiersPayload(Read));
        }))
        {
            // On failure the toast shows the current Error text, and no media is deleted.
            Services.Toasts.Error(L.T("catalog.save.failed"), Error);
            return;
        }
        // Everything still referenced: the gallery plus the main image.
        var kept = d.Gallery.Append(d.ImageUrl).ToList();
        // E.g. replacing main image A with B puts A in dropped while kept holds B, so only A's key
        // is deleted. Entries whose key comes out empty are skipped.
        foreach (var refKey in MediaKeys.Orphans(dropped, kept).Select(MediaKeys.Of).Where(k => k.Length > 0))
        {
            // Each delete failure is swallowed so cleanup cannot turn a saved product into an
            // error.
            try { await Services.Api.Delete($"/catalog/media?key={Uri.EscapeDataString(refKey)}"); }
            catch (ApiException) { }
        }
        Services.Toasts.Success(L.T("catalog.saved", d.Name.Trim()), "");
        await saved(savedId);
    }
}
