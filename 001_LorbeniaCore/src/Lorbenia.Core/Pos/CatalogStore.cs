using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Lorbenia.Core.Net;

namespace Lorbenia.Core.Pos;

/// <summary>
/// The catalog of one store — pull, cache, serve offline. One fetch pulls the WHOLE fine
/// grain the POS works against, then the counter never waits on it.
/// </summary>
public sealed class CatalogStore
{
    private readonly ApiClient api;
    private readonly LocalDb db;
    public CatalogStore(ApiClient api, LocalDb db)
    {
        this.api = api;
        this.db = db;
    }

    public Catalog? Current { get; private set; }   // the in-memory copy the counter reads.

    public async Task<Catalog> Load(string storeId, bool refresh = false, CancellationToken ct = default)
    {
        // A catalog cached in memory for a different store is never returned. It is replaced by a
        // fresh pull.
        if (!refresh && this.Current is { } c && c.StoreId == storeId) return c;   // already warm + asked not to refresh — in-memory hit.
        try
        {
            var cat = await FromApi(storeId, ct);
            this.Current = cat;
            return cat;
        }
        catch (ApiException)
        {
            // A failed pull serves what was cached last time — a counter with no prices would
            // not ring a single sale. With nothing cached, the failure still throws.
            var stale = this.db.Get<Catalog>(Key(storeId));
            if (stale is null) throw;
            var cat = stale with { Source = "cache" };
            this.Current = cat;
            return cat;
        }
    }   // a throw becomes the cached copy flagged Source 'cache'.

    /// <summary>
    /// Load's fallback and the save after a pull share this key, so the fallback reads what the
    /// last pull wrote.
    /// </summary>
    private static string Key(string storeId) => $"catalog:{storeId}";

    /// <summary>
    /// The fault flag decides between keeping the cached slice and clearing it to empty.
    /// </summary>
    private static async Task<(JsonObject? data, bool fault)> Soft(Task<JsonObject> call)
    {
        try { return (await call, false); }
        catch (ApiException e) { return (null, e.Offline || e.Status >= 500 || e.Status is 408 or 429); }
    }   // swallows the failure, flags Fault only when offline/5xx/408/429 — a real auth/validation miss still clears the slice.

    /// <summary>
    /// Decodes a JSON array into a list; a missing node reads as an empty list.
    /// </summary>
    private static List<T> Read<T>(JsonNode? node)
        => (node is null ? null : node.Deserialize<List<T>>(Wire.Options)) ?? [];

    /// <summary>
    /// A missing or unparsable value reads as 0.
    /// </summary>
    private static double Number(JsonObject node, string key)
        => double.TryParse(Json.Str(node, key), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;

    /// <summary>
    /// Missing strings fall back to "all", "nearest" and "cash". A rounding step of 500 becomes
    /// 50000 cents.
    /// </summary>
    public static CashierRules CashierOf(JsonObject pos) => new(
        Json.Str(pos, "service_charge_on") == "true",
        Number(pos, "service_charge_rate"),
        Json.Str(pos, "service_charge_types") is { Length: > 0 } tp ? tp : "all",
        Json.Str(pos, "service_charge_taxable") == "true",
        Json.Str(pos, "service_charge_label"),
        Json.Str(pos, "cashier_rounding_on") == "true",
        // The admin toggle is whole rupiah; every amount here is cents — one conversion at the edge.
        (long)Number(pos, "cashier_rounding_step") * 100L,
        Json.Str(pos, "cashier_rounding_mode") is { Length: > 0 } md ? md : "nearest",
        Json.Str(pos, "cashier_rounding_scope") is { Length: > 0 } sc ? sc : "cash");

    /// <summary>Page size for the fine-grain catalog pull.</summary>
    public const int CatalogPage = 1000;

    /// <summary>
    /// GET /pos/catalog feeds the whole counter, so it pages: one page is at most
    /// <see cref="CatalogPage"/> rows, and a full first page means there may be more.
    /// Keep pulling until a page comes back short; merge each into one response-shaped
    /// tree so the rest of the pull reads it unchanged — one full catalog, no matter how
    /// big the tenant gets.
    /// </summary>
    private async Task<JsonObject> AllPages(string query, CancellationToken ct)
    {
        var all = await this.api.Get($"/pos/catalog{query}", ct);
        // The loop continues only while the merged product count equals the next offset, meaning
        // every page so far came back full. With 2,500 rows: 1000 matches offset 1000, the second
        // page brings 2000 matching offset 2000, and the third brings 2500, which misses 3000, so
        // the loop stops. The first request sends no limit, so paging relies on it returning
        // CatalogPage rows.
        for (var offset = CatalogPage; (all["products"] as JsonArray)?.Count == offset; offset += CatalogPage)
            MergePage(all, await this.api.Get(
                $"/pos/catalog{(query.Length > 0 ? query + "&" : "?")}limit={CatalogPage}&offset={offset}", ct));
        return all;
    }

    public static void MergePage(JsonObject all, JsonObject page)
    {
        // A JsonNode can have only one parent, so rows from the page tree are cloned before being
        // added to the merged tree.
        if (all["products"] is JsonArray ap && page["products"] is JsonArray pp) foreach (var p in pp) ap.Add(p?.DeepClone());
        foreach (var name in new[] { "qty_tiers", "units", "barcodes", "batches", "serials", "product_modifiers" })
            if (page[name] is JsonObject po)
            {
                // A slice missing from the first page is created here. A key repeated on a later
                // page replaces the earlier value.
                var ao = all[name] as JsonObject ?? (JsonObject)(all[name] = new JsonObject());
                foreach (var (k, v) in po) ao[k] = v?.DeepClone();
            }
        if (page["serials_truncated"] is JsonArray pt)
            foreach (var id in pt) (all["serials_truncated"] ??= new JsonArray()).AsArray().Add(id?.DeepClone());
        if (page["modifier_groups"] is not JsonArray pg) return;
        var aag = all["modifier_groups"] as JsonArray;
        if (aag is null) all["modifier_groups"] = aag = new JsonArray();
        // Modifier groups are deduplicated by id across pages, and the first copy seen is kept.
        var seen = aag.Select(g => g?["id"]?.ToString()).ToHashSet();
        foreach (var g in pg) if (seen.Add(g?["id"]?.ToString())) aag.Add(g?.DeepClone());
    }

    private async Task<Catalog> FromApi(string storeId, CancellationToken ct)
    {
        // An empty store id sends no query, and the paging requests then start their own "?".
        var query = storeId.Length > 0 ? $"?store_id={Uri.EscapeDataString(storeId)}" : "";
        // The fine-grain pull is the request that cannot fail for an optional slice. Everything
        // else rides along best-effort: a categories/tables/settings/loyalty hiccup must never
        // eclipse prices, stock and the cached loyalty config. Each soft call swallows its own
        // failure and reports it as a Fault, so the combined task still resolves once the
        // primary arrives.
        var fine = AllPages(query, ct); var cats = Soft(this.api.Get("/catalog/categories", ct)); var brands = Soft(this.api.Get("/catalog/brands", ct)); var pro = Soft(this.api.Get("/pos/promotions", ct)); var tbl = Soft(this.api.Get($"/pos/tables{query}", ct)); var tenant = Soft(this.api.Get("/settings/tenant", ct)); var ent = Soft(this.api.Get("/entitlements", ct));
        // The soft calls never throw, so only a failure of the paged pull escapes here. Load
        // catches it as ApiException and falls back to the cache.
        await Task.WhenAll(fine, cats, brands, pro, tbl, tenant, ent);
        var pull = await fine;
        var (catsArr, catsFault) = await cats;
        var (brandsArr, brandsFault) = await brands;
        var (proArr, proFault) = await pro;
        var (tables, tablesFault) = await tbl;
        // The tenant fault flag is ignored. A missing tenant object alone sends tax, split bill
        // and cashier rules to the cached copy, whatever the failure.
        var (tenantObj, _) = await tenant;
        var (entObj, entFault) = await ent;
        // The cache is read only when some optional slice faulted or tenant settings are missing.
        var cached = tenantObj == null || catsFault || brandsFault || proFault || tablesFault || entFault ? this.db.Get<Catalog>(Key(storeId)) : null;

        var settings = Json.Obj(tenantObj, "settings");
        var sys = Json.Obj(settings, "system");
        // A product with no tiers contributes no rows, and QtyPricing turns on only when some row
        // exists.
        var qtyTiers = Json.Obj(pull, "qty_tiers").SelectMany(e => Read<Tier>(e.Value).Select(t => t with   // tiers nest per-product, productId strung back onto each row.
        {
            ProductId = e.Key
        })).ToList();
        var c = new Catalog
        {
            StoreId = storeId,
            Products = Read<CatalogProduct>(pull["products"]),
            Categories = !catsFault || cached is null ? Read<CatalogCategory>(catsArr?["categories"]) : cached.Categories,   // an offline hiccup keeps the cached categories rather than wiping the rail.
            Brands = !brandsFault || cached is null ? Read<CatalogBrand>(brandsArr?["brands"]) : cached.Brands,
            Tiers = qtyTiers,
            Units = Json.Obj(pull, "units").ToDictionary(e => e.Key, e => (IReadOnlyList<PackUnit>)Read<PackUnit>(e.Value).Select(u => u with { ProductId = e.Key }).ToList()),
            Barcodes = Json.Obj(pull, "barcodes").ToDictionary(e => e.Key, e => (IReadOnlyList<BarcodeRow>)Read<BarcodeRow>(e.Value).Select(b => b with { ProductId = e.Key }).ToList()),
            Batches = Json.Obj(pull, "batches").SelectMany(e => Read<CatalogBatch>(e.Value)).ToList(),
            Serials = Json.Obj(pull, "serials").ToDictionary(e => e.Key, e => (IReadOnlyList<CatalogSerial>)Read<CatalogSerial>(e.Value)),
            SerialsTruncated = Read<string>(pull["serials_truncated"]),
            Promotions = !proFault || cached is null ? Read<Promo>(proArr?["promotions"]) : cached.Promotions,
            Tables = !tablesFault || cached is null ? Read<PosTable>(tables?["tables"]) : cached.Tables,
            ModifierGroups = Read<ModifierGroup>(pull["modifier_groups"]),
            PriceGroups = Read<PriceGroup>(pull["price_groups"]),
            ProductModifiers = (pull["product_modifiers"] is { } pm ? pm.Deserialize<Dictionary<string, IReadOnlyList<string>>>(Wire.Options) : null) ?? new Dictionary<string, IReadOnlyList<string>>(),
            Tax = tenantObj == null && cached is not null ? cached.Tax : new TaxRule(
                Json.Str(sys, "collect_tax") == "true",
                Number(sys, "tax_rate"),
                Json.Str(sys, "tax_mode") == "inclusive",
                Json.Str(sys, "rounding_mode")),
            SplitBill = tenantObj == null && cached is not null ? cached.SplitBill
                : Json.Str(Json.Obj(settings, "pos"), "splitbill") == "true",
            Cashier = tenantObj == null && cached is not null ? cached.Cashier : CashierOf(Json.Obj(settings, "pos")),
            QtyPricing = qtyTiers.Count > 0,
            PromotionsOn = proFault && cached is not null ? cached.PromotionsOn : proArr is not null,
            VouchersOn = entFault && cached is not null ? cached.VouchersOn
                : entObj is not null && Json.Str(Json.Obj(entObj, "entitlements"), "vouchers") == "true",   // entitlement gate — an offline hiccup keeps the cached flag rather than firing a 402 on a valid voucher scan.
            Loyalty = pull["loyalty"].Deserialize<Loyalty>(Wire.Options) ?? new Loyalty(false, 0, 0, 0),
            SnapshotVersion = Json.Str(pull, "snapshot_version"),
            FetchedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        };
        // A pull with no tenant settings and nothing cached is not saved, so its default tax and
        // cashier values never become the cached copy.
        if (tenantObj != null || cached is not null) this.db.Set(Key(storeId), c);
        return c;
    }
}
