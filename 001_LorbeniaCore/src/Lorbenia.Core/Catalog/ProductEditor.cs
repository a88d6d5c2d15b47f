/*
 * Holds the editable state of one catalog product for both create and edit, with every money and
 * decimal field kept as text. From builds a draft out of the product JSON, its packing JSON and
 * per-store settings, and ApplyStores and ApplyTiers then fill in the store table and quantity
 * tiers. Validate checks the draft and returns a message key. ToPayload, PackingPayload and
 * TiersPayload then turn the draft back into request bodies. The caller supplies show and read
 * delegates to convert between integer money units and display text, so this class never picks a
 * money format itself.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json.Nodes;
using Lorbenia.Core.Net;
using Lorbenia.Core.Pos;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Lorbenia.Core.Catalog;

/// <summary>
/// 品項編輯草稿：新增與修改共用。小數欄位一律存字串。
/// </summary>
public sealed partial class ProductDraft : ObservableObject {
    // ——— 計價 ———
    [ObservableProperty] private bool hideOnline;
    [ObservableProperty] private string name = "", code = "", barcode = "";
    /// <summary>
    /// Changing Type raises change notifications for every derived flag below, so bindings on those
    /// read-only properties refresh.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsService), nameof(IsBundle), nameof(IsVariant), nameof(Stocked), nameof(CanOpen), nameof(ShowSerials))]
    private string type = "standard";
    /// <summary>
    /// The product types this class checks by name are service, bundle, variant and standard.
    /// </summary>
    public static readonly string[] Types = ["standard", "variant", "digital", "service", "bundle"];
    [ObservableProperty] private string categoryId = "", subCategoryId = "", brandId = "";
    [ObservableProperty] private string unit = "Pcs", purchaseUnit = "Pcs", description = "";
    /// <summary>相對路徑（原值送回）或新選的本機檔路徑。</summary>
    [ObservableProperty] private string imageUrl = "";
    public ObservableCollection<string> Gallery { get; } = [];
    [ObservableProperty] private string price = "", cost = "", wholesale = "";
    [ObservableProperty] private string taxRate = "0"; // 字串送後端
    /// <summary>inclusive / exclusive。</summary>
    [ObservableProperty] private string taxType = "exclusive";
    /// <summary>
    /// Numeric fields like these are parsed leniently with Num when the payload is built, so text
    /// that cannot be parsed is sent as 0.
    /// </summary>
    [ObservableProperty] private string stockAlert = "0";
    [ObservableProperty] private bool status = true, displayPos = true;
    [ObservableProperty] private string station = "", weightGrams = "0", duration = "0";
    // ——— 庫存（開帳只在新增可設） ———
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(ShowSerials))] private bool hasSerial;
    [ObservableProperty] private bool soldByWeight;
    [ObservableProperty] private string opening = "", serials = "";
    public ObservableCollection<PackRow> Packs { get; } = [];
    public ObservableCollection<CodeRow> Codes { get; } = [];
    public ObservableCollection<VariantRow> Variants { get; } = [];
    public ObservableCollection<StoreRow> Stores { get; } = [];
    public ObservableCollection<TierRow> Tiers { get; } = [];
    /// <summary>讀來的變體階梯價（面板不編輯），原封送回。</summary>
    public JsonArray KeptTiers { get; private set; } = [];
    /// <summary>階梯價開關。</summary>
    [ObservableProperty] private bool tiersOn;

    /// <summary>
    /// An empty Id marks a new product. IsNew and CanOpen depend on this, and so does whether new
    /// variants carry opening stock.
    /// </summary>
    public string Id { get; set; } = ""; // 空 = 新增
    public string StoreId { get; set; } = ""; // 新增時指定的門店
    /// <summary>
    /// When this is false, ToPayload leaves packing out entirely, so units and barcodes that were
    /// never read are not overwritten.
    /// </summary>
    public bool PackingLoaded { get; set; } = true; // 條碼／單位／變體讀到了（才能照實送出）

    public bool IsNew => Id.Length == 0;
    public bool IsService => Type == "service";
    public bool IsBundle => Type == "bundle";
    public bool IsVariant => Type == "variant";
    /// <summary>
    /// Services and bundles hold no stock, so the serial and sold-by-weight flags sent in the
    /// payload are forced off for them.
    /// </summary>
    public bool Stocked => !IsService && !IsBundle;
    public bool CanOpen => IsNew && Type == "standard"; // 目前只有標準品支援開帳
    /// <summary>
    /// The serial list is shown only for a new standard product that has serials turned on.
    /// </summary>
    public bool ShowSerials => HasSerial && CanOpen;

    /// <summary>寬容解析數字（逗號視為小數點），失敗回 0。</summary>
    public static double Num(string? text) =>
        double.TryParse((text ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 0;

    /// <summary>空白草稿。</summary>
    public static ProductDraft Blank(string type = "standard") => new() { Type = type };

    /// <summary>
    /// 由 product＋packing＋門市設定組草稿；show 把金額轉成顯示字串。
    /// </summary>
    public static ProductDraft From(JsonObject product, JsonObject packing, IEnumerable<JsonObject> settings,
        IReadOnlyDictionary<string, string> storeNames, Func<long, string> show)
    {
        // Money fields go through show, so they hold display text. Tax type falls back to
        // exclusive when it is missing or empty.
        var d = new ProductDraft {
            Id = Json.Str(product, "id"),
            Name = Json.Str(product, "name"), Code = Json.Str(product, "code"), Type = Json.Str(product, "type"),
            CategoryId = Json.Str(product, "category_id"), SubCategoryId = Json.Str(product, "sub_category_id"), BrandId = Json.Str(product, "brand_id"),
            Unit = Json.Str(product, "unit"), PurchaseUnit = Json.Str(product, "purchase_unit"), Description = Json.Str(product, "description"), ImageUrl = Json.Str(product, "image_url"),
            Price = show(Json.Long(product, "price")), Cost = show(Json.Long(product, "cost")), Wholesale = show(Json.Long(product, "wholesale_price")),
            TaxRate = Json.Str(product, "tax_rate"), TaxType = Json.Str(product, "tax_type") is { Length: > 0 } tt ? tt : "exclusive",
            StockAlert = Json.Str(product, "stock_alert"), Status = Json.Bool(product, "status"), DisplayPos = Json.Bool(product, "display_pos"),
            HideOnline = Json.Bool(product, "hide_online"),
            HasSerial = Json.Bool(product, "has_serial"), SoldByWeight = Json.Bool(product, "sold_by_weight"),
            Station = Json.Str(product, "station"), WeightGrams = Json.Str(product, "weight_grams"), Duration = Json.Str(product, "duration_minutes"),
        };
        if (product["gallery"] is JsonArray ga)
            foreach (var g in ga) d.Gallery.Add(g?.ToString() ?? "");
        // Attributes are deep-cloned so the draft does not share nodes with the source JSON, and
        // ToPayload sends them back unchanged.
        foreach (var v in Json.List(product, "variants"))
            d.Variants.Add(new VariantRow {
                Id = Json.Str(v, "id"), Code = Json.Str(v, "code"), Name = Json.Str(v, "name"),
                Cost = show(Json.Long(v, "cost")), Price = show(Json.Long(v, "price")), Wholesale = show(Json.Long(v, "wholesale_price")),
                Attributes = v["attributes"]?.DeepClone(),
            });
        // Only units without a variant_id become editable pack rows. A unit with no price becomes
        // an empty string rather than a shown 0.
        foreach (var u in Json.List(packing, "units").Where(u => Json.Str(u, "variant_id").Length == 0))
            d.Packs.Add(new PackRow { Name = Json.Str(u, "name"), Factor = Json.Str(u, "factor"), Price = u["price"] == null ? "" : show(Json.Long(u, "price")) });
        foreach (var b in Json.List(packing, "barcodes"))
        {
            // The first barcode tied to neither a unit nor a variant becomes the main Barcode.
            // Every later barcode, including further unbound ones, goes into Codes.
            if (Json.Str(b, "unit").Length == 0 && Json.Str(b, "variant_code").Length == 0 && d.Barcode.Length == 0)
                d.Barcode = Json.Str(b, "code");
            else
                d.Codes.Add(new CodeRow { Code = Json.Str(b, "code"), Unit = Json.Str(b, "unit"), VariantCode = Json.Str(b, "variant_code") });
        }
        // A store with no entry in storeNames is labeled with its own id. A missing or non-boolean
        // available value counts as available.
        foreach (var s in settings)
            d.Stores.Add(new StoreRow {
                StoreId = Json.Str(s, "store_id"), Name = storeNames.GetValueOrDefault(Json.Str(s, "store_id"), Json.Str(s, "store_id")),
                Available = s["available"] is System.Text.Json.Nodes.JsonValue v && v.TryGetValue<bool>(out var a) ? a : true,
                Price = s["price"] == null ? "" : show(Json.Long(s, "price")),
                Wholesale = s["wholesale_price"] == null ? "" : show(Json.Long(s, "wholesale_price")),
                Variants = (s["variants"] as JsonArray)?.DeepClone() as JsonArray,
            });
        return d;
    }

    /// <summary>依全部門店重建門店表（沿用已載入的設定）。</summary>
    public void ApplyStores(IEnumerable<(string Id, string Name)> all)
    {
        // Existing rows are keyed by StoreId, so their ids must be unique, or ToDictionary throws.
        var existing = Stores.ToDictionary(s => s.StoreId);
        Stores.Clear();
        // Every store in all gets a row, in the order of all. Stores that already had settings
        // keep them, new stores start at defaults, and stores missing from all are dropped.
        foreach (var (storeId, name) in all)
            Stores.Add(existing.TryGetValue(storeId, out var old)
                ? new StoreRow { StoreId = storeId, Name = name, Available = old.Available, Price = old.Price, Wholesale = old.Wholesale, Variants = old.Variants }
                : new StoreRow { StoreId = storeId, Name = name });
    }

    /// <summary>載入階梯價：無變體的進面板，變體的原封保留。</summary>
    public void ApplyTiers(IEnumerable<JsonObject> tiers, Func<long, string> show)
    {
        Tiers.Clear();
        var all = tiers.ToList();
        // Tiers that have a variant_id are kept as plain objects and are not shown in the panel.
        // TiersPayload appends them unchanged.
        KeptTiers = new JsonArray(all.Where(t => Json.Str(t, "variant_id").Length > 0)
            .Select(t => (System.Text.Json.Nodes.JsonNode?)new JsonObject {
                ["variant_id"] = Json.Str(t, "variant_id"), ["min_qty"] = Json.Long(t, "min_qty"), ["unit_price"] = Json.Long(t, "unit_price"),
            }).ToArray());
        foreach (var t in all.Where(t => Json.Str(t, "variant_id").Length == 0))
            Tiers.Add(new TierRow { MinQty = Json.Str(t, "min_qty"), Price = show(Json.Long(t, "unit_price")) });
        // The tier switch turns on only when at least one tier without a variant was loaded.
        TiersOn = Tiers.Count > 0;
    }

    /// <summary>
    /// 表單錯誤訊息的 catalog 鍵，合法才回 null。read = 金額字串轉為整數單位；
    /// 解析失敗或為負數的金額欄位視為錯誤。
    /// </summary>
    public string? Validate(Func<string, long> read)
    {
        // Checks run in a fixed order, and only the first failure's key is returned.
        if (Name.Trim().Length == 0) return "catalog.err.name";
        bool Bad(string text)
        {
            // A blank money field counts as valid. A field that read rejects with a
            // FormatException or OverflowException, or that reads as negative, counts as bad. Any
            // other exception from read propagates.
            if (text.Trim().Length == 0) return false;
            try { return read(text) < 0; }
            catch (Exception e) when (e is FormatException or OverflowException) { return true; }
        }
        if (Bad(Price) || Bad(Cost) || Bad(Wholesale) || Variants.Any(v => Bad(v.Price) || Bad(v.Cost) || Bad(v.Wholesale))
            || Packs.Any(p => Bad(p.Price)) || Stores.Any(s => Bad(s.Price) || Bad(s.Wholesale)) || Tiers.Any(t => Bad(t.Price)))
            return "catalog.err.money";
        // An unparseable tax rate becomes 0 and passes. Values from 0 to 100 inclusive are
        // accepted.
        var tax = Num(TaxRate); if (tax is < 0 or > 100) return "catalog.err.tax";
        if (IsVariant && (Variants.Count == 0 || Variants.Any(v => v.Name.Trim().Length == 0)))
            return "catalog.err.variants";
        // Each pack needs a name and a factor above 0. For example, a factor of "0,5" parses as
        // 0.5 and passes.
        if (Packs.Any(p => p.Name.Trim().Length == 0 || Num(p.Factor) <= 0)) return "catalog.err.pack";
        var codes = AllCodes().ToList();
        if (codes.Any(c => c.Length > 100)) return "catalog.err.barcode_long";
        // Duplicates are found ignoring case, so "ABC" and "abc" together are rejected.
        if (codes.Count != codes.Distinct(StringComparer.OrdinalIgnoreCase).Count()) return "catalog.err.barcode_dup";
        // For a variant product, each non-blank extra barcode must name a variant code.
        if (IsVariant && Codes.Any(c => c.Code.Trim().Length > 0 && c.VariantCode.Length == 0)) return "catalog.err.barcode_variant";
        if (SoldByWeight && Stocked && !Weighing.IsWeight(Unit)) return "catalog.err.weight_unit";
        // The serial count must equal the opening stock truncated to a whole number. An opening of
        // "2.9" needs exactly 2 serials.
        if (HasSerial && CanOpen && Num(Opening) > 0 && SerialList().Count != (int)Num(Opening)) return "catalog.err.serials";
        return null;
    }
    /// <summary>
    /// A variant product ignores the main Barcode, and blank codes are skipped.
    /// </summary>
    private IEnumerable<string> AllCodes() =>
        (IsVariant ? Codes.Select(c => c.Code) : Codes.Select(c => c.Code).Append(Barcode)).Select(c => c.Trim()).Where(c => c.Length > 0);
    /// <summary>
    /// Newlines, carriage returns and commas all separate serials, and entries are trimmed. "A1,
    /// A2\nA3" gives 3 serials.
    /// </summary>
    public List<string> SerialList() => [.. Serials.Split(['\n', '\r', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)];

    /// <summary>
    /// /api/products 的 body payload。withCost = false 時不送成本。
    /// 門市只在 >1 間送；variants 只在實際為變體送。
    /// </summary>
    public JsonObject ToPayload(Func<string, long> read, int storeCount, bool withCost = true)
    {
        // Int sends a blank money field as 0, while Val sends it as JSON null. Only the store
        // price overrides use Val.
        long Int(string text) => text.Trim().Length == 0 ? 0 : read(text);
        JsonNode? Val(string text) => text.Trim().Length == 0 ? null : JsonValue.Create(read(text));
        JsonNode? Variant(VariantRow v)
        {
            // Variant cost is left out here and added later, only when withCost is true.
            var o = new JsonObject {
                ["code"] = v.Code.Trim(), ["name"] = v.Name.Trim(), ["price"] = Int(v.Price), ["wholesale_price"] = Int(v.Wholesale),
                ["opening_serials"] = new JsonArray(),
            };
            // id 有＝保留該變體的進銷存（不帶 opening_stock）；新變體才帶開帳
            if (v.Id.Length > 0) o["id"] = v.Id;
            else o["opening_stock"] = Num(v.Opening);
            // 屬性有值才原封送回
            if (v.Attributes != null) o["attributes"] = v.Attributes.DeepClone();
            return o;
        }
        // The has_serial flag is sent only for stocked types, and opening serials are sent only
        // when opening is also allowed.
        var serial = HasSerial && Stocked;
        // Sub-category is dropped whenever no category is set. Weight is rounded and clamped at 0,
        // so "12.6" sends 13 and "-5" sends 0.
        var d = new JsonObject {
            ["name"] = Name.Trim(), ["code"] = Code.Trim(), ["type"] = Type,
            ["category_id"] = CategoryId.Length > 0 ? CategoryId : null,
            ["sub_category_id"] = CategoryId.Length > 0 && SubCategoryId.Length > 0 ? SubCategoryId : null,
            ["brand_id"] = BrandId.Length > 0 ? BrandId : null,
            ["unit"] = Unit, ["purchase_unit"] = PurchaseUnit, ["description"] = Description, ["image_url"] = ImageUrl,
            ["gallery"] = new JsonArray(Gallery.Select(g => (JsonNode?)JsonValue.Create(g)).ToArray()),
            ["price"] = Int(Price), ["wholesale_price"] = Int(Wholesale),
            ["tax_rate"] = Num(TaxRate), ["tax_type"] = TaxType,
            ["stock_alert"] = (int)Num(StockAlert), ["status"] = Status, ["display_pos"] = DisplayPos, ["hide_online"] = HideOnline,
            ["has_serial"] = serial, ["duration_minutes"] = (int)Num(Duration),
            ["weight_grams"] = Math.Max(0, (int)Math.Round(Num(WeightGrams))), ["sold_by_weight"] = SoldByWeight && Stocked,
            ["station"] = Station, ["opening_stock"] = CanOpen ? Num(Opening) : 0,
            ["opening_serials"] = new JsonArray((serial && CanOpen ? SerialList() : []).Select(s => (JsonNode?)JsonValue.Create(s)).ToArray()),
            ["variants"] = new JsonArray((IsVariant ? Variants : []).Select(Variant).ToArray()),
        };
        // Variant costs are set by index, which depends on the variants array having been built
        // from Variants in the same order.
        if (withCost)
        {
            d["cost"] = Int(Cost);
            if (IsVariant)
                for (var i = 0; i < Variants.Count; i++) ((JsonObject)d["variants"]![i]!)["cost"] = Int(Variants[i].Cost);
        }
        // Store settings are sent only when more than one store exists.
        if (storeCount > 1)
            d["store_settings"] = new JsonArray(Stores.Select(s => (JsonNode?)new JsonObject {
                ["store_id"] = s.StoreId, ["available"] = s.Available,
                ["price"] = Val(s.Price), ["wholesale_price"] = Val(s.Wholesale),
                // 門市變體價隨門市設定帶回
                ["variants"] = s.Variants == null ? new JsonArray() : s.Variants.DeepClone(),
            }).ToArray());
        // The store id is sent only when creating a product.
        if (IsNew && StoreId.Length > 0) d["store_id"] = StoreId;
        // Packing is always sent on edit when loaded. On create, it is sent only if there are
        // packs or at least one non-blank barcode.
        if (PackingLoaded && (!IsNew || Packs.Count > 0 || AllCodes().Any())) d["packing"] = PackingPayload(read);
        return d;
    }

    /// <summary>packing payload（單位與條碼）。</summary>
    public JsonObject PackingPayload(Func<string, long> read)
    {
        var codes = new List<JsonNode?>();
        // The main barcode goes first with an empty unit and an empty variant code. A variant
        // product never sends it.
        if (!IsVariant && Barcode.Trim().Length > 0)
            codes.Add(new JsonObject { ["code"] = Barcode.Trim(), ["unit"] = "", ["variant_code"] = "" });
        foreach (var c in Codes.Where(c => c.Code.Trim().Length > 0))
            codes.Add(new JsonObject { ["code"] = c.Code.Trim(), ["unit"] = c.Unit, ["variant_code"] = c.VariantCode });
        return new JsonObject {
            ["units"] = new JsonArray(Packs.Select(p => (JsonNode?)new JsonObject {
                // A blank pack price is sent as null. Otherwise read converts it, and a format
                // error there is not caught.
                ["name"] = p.Name.Trim(), ["factor"] = Num(p.Factor), ["price"] = p.Price.Trim().Length == 0 ? null : read(p.Price),
            }).ToArray()),
            ["barcodes"] = new JsonArray(codes.ToArray()),
        };
    }

    /// <summary>階梯 payload：面板階梯＋保留的變體階梯原封。</summary>
    public JsonObject TiersPayload(Func<string, long> read)
    {
        // When tiers are switched off, the panel tiers are dropped, but kept variant tiers are
        // still sent. A panel tier is kept only if its minimum quantity is at least 1 and its
        // price reads above 0. The quantity is truncated, so "2.7" sends 2 and "0.5" is dropped.
        var tiers = new JsonArray([.. (TiersOn ? Tiers : Enumerable.Empty<TierRow>())
            .Where(t => Num(t.MinQty) >= 1 && t.Price.Trim().Length > 0 && read(t.Price) > 0)
            .Select(t => new JsonObject { ["variant_id"] = t.VariantId, ["min_qty"] = (int) Num(t.MinQty), ["unit_price"] = read(t.Price) }),
            .. KeptTiers.Select(t => t!.DeepClone())]);
        return new JsonObject { ["tiers"] = tiers };
    }
}
