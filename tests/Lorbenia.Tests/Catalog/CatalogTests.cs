using Avalonia.Headless.XUnit;
using Lorbenia.Core.Catalog;
using Lorbenia.Core.Text;
using Lorbenia.Desktop.Infrastructure;
using Lorbenia.Desktop.ViewModels;
using Xunit;
using SignedIn = Lorbenia.Tests.Chat.Till;
using State = Lorbenia.Api.State;

namespace Lorbenia.Tests.Products;

/// <summary>The catalog tile's jobs through the view models as the workspace creates them (CatalogViewModel, its
/// product form and its manage page), signed in as the manager Andi against the API stand-in.</summary>
[Collection("services")]
public class CatalogTests
{
    /// <summary>
    /// Signs in and returns the shared server state with a catalog whose load has been awaited, so
    /// tests read rows that have settled.
    /// </summary>
    static async Task<(State, CatalogViewModel)> Open()
    {
        var api = await SignedIn.SignedIn();
        var catalog = new CatalogViewModel();
        await catalog.LoadCommand.ExecuteAsync(null); // the last load wins over the one the page started
        return (api, catalog);
    }

    /// <summary>The catalog's new-product form, loaded.</summary>
    static async Task<ProductFormViewModel> NewForm(CatalogViewModel catalog)
    {
        // Form is read right after Execute, so the command sets it without waiting.
        catalog.NewProductCommand.Execute(null);
        var form = catalog.Form!;
        // The draft is edited only after the form reports Ready, so its own loading has finished.
        await SignedIn.Until(() => form.Ready);
        return form;
    }

    /// <summary>Drops what a test made in the stand-in: products with their stock, serials and pictures.</summary>
    static void Forget(State api, Func<Lorbenia.Api.Product, bool> made)
    {
        // Every change to the shared state is made under api.Gate, as elsewhere in these tests.
        lock (api.Gate)
        {
            // The ids are collected first because moves and serial units are matched by ProductId
            // after the products themselves are gone.
            var ids = api.Products.Where(made).Select(p => p.Id).ToHashSet();
            api.Products.RemoveAll(p => ids.Contains(p.Id));
            api.Moves.RemoveAll(m => ids.Contains(m.ProductId));
            api.SerialUnits.RemoveAll(u => ids.Contains(u.ProductId));
        }
    }

    [AvaloniaFact]
    public async Task Products_are_searched_by_text_and_category_and_more_are_loaded()
    {
        var api = await SignedIn.SignedIn();
        // Adds 25 products on top of the seeded ones, so the first load fills 25 rows and leaves
        // more. The "zz" ids let the finally block drop exactly these.
        lock (api.Gate) api.Products.AddRange(Enumerable.Range(0, 25).Select(i => new Lorbenia.Api.Product { Id = "zz" + i, Name = "Zz " + i }));
        try
        {
            var catalog = new CatalogViewModel();
            await catalog.LoadCommand.ExecuteAsync(null);
            Assert.Equal(25, catalog.Rows.Count);
            Assert.True(catalog.HasMore);
            await catalog.MoreCommand.ExecuteAsync(null);
            // After one More, every row counted in Total is loaded.
            Assert.Equal(catalog.Total, catalog.Rows.Count);
            Assert.False(catalog.HasMore);

            // Setting Query reloads by itself, so the test polls until the rows narrow instead of
            // running a command.
            catalog.Query = "kopi";
            await SignedIn.Until(() => catalog.Rows.Count == 1);
            Assert.Equal("Kopi Susu Gula Aren", catalog.Rows[0].Name);
            // Query is cleared first so that only the category filter applies.
            catalog.Query = "";
            catalog.Category = catalog.Categories.Single(c => c.Label == "Elektronik");
            await SignedIn.Until(() => catalog.Rows.Count == 1 && catalog.Rows[0].Code == "NOKIA105");
        }
        finally { Forget(api, p => p.Id.StartsWith("zz")); }
    }

    [AvaloniaFact]
    public async Task A_scanned_barcode_opens_the_product_with_its_prices_codes_packs_tiers_variants_and_stock()
    {
        var (api, catalog) = await Open();
        // AIR600DUS is a pack barcode. Scan must still open the product it belongs to.
        catalog.Query = "AIR600DUS";
        await catalog.ScanCommand.ExecuteAsync(null);
        Assert.True(catalog.IsDetail);
        var air = catalog.Detail!;
        Assert.Equal("Air Mineral 600ml", air.Name);
        Assert.True(air.HasCost); // a manager sees the cost
        Assert.Equal(["AIR600DUS · Dus"], air.Barcodes);
        Assert.Equal("Dus × 24", Assert.Single(air.Packs).Label);
        Assert.Single(air.Tiers);
        Assert.Equal(["Sinar Jaya Pusat", "Sinar Jaya Cabang Timur"], air.Stocks.Select(s => s.Store));
        // The detail total is the quantity the state reports for p3 with no store given, formatted
        // the same way.
        Assert.Equal(Fmt.Qty(api.Qty("", "p3")), air.Total);
        // The picture arrives after the detail opens, so it is polled.
        await SignedIn.Until(() => air.Image is not null);

        await catalog.OpenId("p4");
        Assert.Equal(3, catalog.Detail!.Variants.Count);
    }

    [AvaloniaFact]
    public async Task A_product_is_deactivated_listed_as_inactive_and_activated_again()
    {
        var (api, catalog) = await Open();
        await catalog.OpenId("p3");
        await catalog.ToggleActiveCommand.ExecuteAsync(null);
        Assert.False(api.Product("p3")!.Status);
        Assert.True(catalog.Detail!.Inactive);
        // With the status filter on "inactive", only the product just switched off is listed.
        // AIR600 is p3's code.
        await catalog.SetStatusCommand.ExecuteAsync("inactive");
        Assert.Equal(["AIR600"], catalog.Rows.Select(r => r.Code));

        // The second toggle puts p3 back to active for the other tests, since there is no finally
        // here.
        await catalog.ToggleActiveCommand.ExecuteAsync(null);
        Assert.True(api.Product("p3")!.Status);
        Assert.Equal(1, api.Product("p3")!.Units.Count); // the round trip keeps its packing
    }

    [AvaloniaFact]
    public async Task A_product_without_a_name_is_refused_and_one_of_each_kind_is_created()
    {
        var (api, catalog) = await Open();
        try
        {
            var form = await NewForm(catalog);
            // With no name the save is refused, and the form stays open.
            await form.SaveCommand.ExecuteAsync(null);
            Assert.Equal(L.T("catalog.err.name"), form.Error);
            Assert.True(catalog.IsForm);

            // Creates one product of each type. A price of "15000" is stored in minor units as
            // 15_000_00, which is 1,500,000.
            foreach (var kind in ProductDraft.Types)
            {
                form = await NewForm(catalog);
                (form.Draft.Type, form.Draft.Name, form.Draft.Price) = (kind, "Test " + kind, "15000");
                // A variant product needs at least one variant, or validation refuses it.
                if (kind == "variant")
                {
                    form.AddVariantCommand.Execute(null);
                    (form.Draft.Variants[0].Name, form.Draft.Variants[0].Code, form.Draft.Variants[0].Opening) = ("Pedas", "TV-P", "6");
                }
                await form.SaveCommand.ExecuteAsync(null);
                Assert.True(catalog.IsDetail);
                var made = api.Products.Single(p => p.Name == "Test " + kind);
                Assert.Equal((kind, 15_000_00), (made.Type, made.Price));
            }
            var variant = api.Products.Single(p => p.Name == "Test variant").Variants.Single();
            // The variant's opening quantity of 6 is booked in store s1.
            Assert.Equal(6, api.Qty("s1", api.Products.Single(p => p.Name == "Test variant").Id, variant.Id));
        }
        finally { Forget(api, p => p.Name.StartsWith("Test ")); }
    }

    [AvaloniaFact]
    public async Task A_new_product_with_pack_barcode_and_serial_opening_stock_is_sold_at_the_till()
    {
        var (api, catalog) = await Open();
        try
        {
            var form = await NewForm(catalog);
            var d = form.Draft;
            (d.Name, d.Code, d.Barcode, d.Price, d.Cost, d.Opening, d.HasSerial, d.Serials) =
                ("Radio Mini", "RADIO", "8997000000011", "120000", "90000", "2", true, "RM-001\nRM-002");
            form.AddPackCommand.Execute(null);
            (d.Packs[0].Name, d.Packs[0].Factor) = ("Box", "2");
            // This extra barcode is tied to the Box pack just added.
            form.AddCodeCommand.Execute(null);
            (d.Codes[0].Code, d.Codes[0].Unit) = ("8997000000028", "Box");
            await form.SaveCommand.ExecuteAsync(null);
            var radio = api.Products.Single(p => p.Code == "RADIO");
            Assert.Equal(["RM-001", "RM-002"], api.SerialUnits.Where(u => u.ProductId == radio.Id).Select(u => u.Number));
            // The main barcode is listed bare, and a pack barcode is listed with " · Box" after
            // it.
            Assert.Equal(["8997000000011", "8997000000028 · Box"], catalog.Detail!.Barcodes);

            // Selling serial RM-002 at the till for 120000 in cash must succeed (Pay returns null)
            // and bring the stock from 2 to 1.
            await using var till = await Lorbenia.Tests.Pos.Till.Open();
            Assert.True(till.Pos.Scan("RM-002"));
            Assert.Null(await till.Pos.Pay("cash", 120_000_00, [], "", ""));
            Assert.Equal(1, till.Stock(radio.Id));
        }
        finally { Forget(api, p => p.Code == "RADIO"); }
    }

    [AvaloniaFact]
    public async Task An_edit_saves_the_changed_price_and_keeps_the_rest()
    {
        var (api, catalog) = await Open();
        await catalog.OpenId("p2");
        catalog.EditProductCommand.Execute(null);
        var form = catalog.Form!;
        await SignedIn.Until(() => form.Ready);
        Assert.Equal("Roti Bakar Cokelat", form.Draft.Name);
        form.Draft.Price = "19000";
        try
        {
            await form.SaveCommand.ExecuteAsync(null);
            Assert.Equal(19_000_00, api.Product("p2")!.Price);
            // Only the price changes; the category and code are kept.
            Assert.Equal(("c2", "8990000000017"), (api.Product("p2")!.CategoryId, api.Product("p2")!.Code));
            Assert.Equal(Fmt.Money(19_000_00), catalog.Detail!.Price);
        }
        finally { lock (api.Gate) api.Product("p2")!.Price = 18_000_00; }
    }

    [AvaloniaFact]
    public async Task Photo_and_gallery_pictures_are_added_replaced_refused_when_too_large_and_removed()
    {
        var (api, catalog) = await Open();
        await catalog.OpenId("p2");
        catalog.EditProductCommand.Execute(null);
        var form = catalog.Form!;
        await SignedIn.Until(() => form.Ready);
        // The same bytes serve every upload. Only the name, the declared size and the gallery flag
        // differ.
        var png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR4nGP4z8DwHwAFAAH/iZk9HQAAAABJRU5ErkJggg==");
        try
        {
            // The uploaded photo sets ImageUrl, and that address serves the same bytes back.
            await form.Upload("a.png", png.Length, new MemoryStream(png), gallery: false);
            var first = form.Draft.ImageUrl;
            Assert.Equal(png, await new HttpClient().GetByteArrayAsync(first));
            // A second photo replaces the first one rather than adding to it.
            await form.Upload("b.png", png.Length, new MemoryStream(png), gallery: false);
            await form.Upload("c.png", png.Length, new MemoryStream(png), gallery: true);
            Assert.Single(form.Pictures);
            // Refused on the declared length alone. The gallery keeps its single picture.
            await form.Upload("big.png", MediaKeys.MaxBytes + 1, new MemoryStream(png), gallery: true);
            Assert.Equal(L.T("catalog.err.image_size"), form.Error);
            Assert.Single(form.Draft.Gallery);

            form.RemoveGalleryCommand.Execute(form.Draft.Gallery[0]);
            await form.SaveCommand.ExecuteAsync(null);
            Assert.Equal((form.Draft.ImageUrl, 0), (api.Product("p2")!.ImageUrl, api.Product("p2")!.Gallery.Count));
            Assert.Equal([MediaKeys.Of(form.Draft.ImageUrl)], api.Media.Keys); // the replaced and removed ones are deleted
            Assert.NotEqual(first, form.Draft.ImageUrl);
        }
        finally
        {
            // Puts back the seed picture and clears stored media, so the next test starts with no
            // keys.
            lock (api.Gate) { api.Product("p2")!.ImageUrl = "/seed/roti.png"; api.Media.Clear(); }
        }
    }

    [AvaloniaFact]
    public async Task A_category_sub_category_brand_and_unit_are_added_from_the_form()
    {
        var (api, catalog) = await Open();
        var form = await NewForm(catalog);
        try
        {
            // Each quick add closes the panel and selects the new entry on the draft. The
            // subcategory lands under the category added just before it.
            foreach (var (kind, name) in new[] { ("category", "Snack"), ("subcategory", "Keripik"), ("brand", "Chitato"), ("unit", "Bungkus") })
            {
                form.BeginQuickCommand.Execute(kind);
                (form.QuickName, form.QuickShort) = (name, "bks");
                await form.SaveQuickCommand.ExecuteAsync(null);
                Assert.False(form.Quick);
            }
            var snack = api.Categories.Single(c => c.Name == "Snack");
            Assert.Equal(snack.Id, form.Draft.CategoryId);
            Assert.Equal(api.Categories.Single(c => c.Name == "Keripik" && c.ParentId == snack.Id).Id, form.Draft.SubCategoryId);
            Assert.Equal(api.Brands.Single(b => b.Name == "Chitato").Id, form.Draft.BrandId);
            // For a unit, the draft takes the short name.
            Assert.Equal("bks", form.Draft.Unit);
            Assert.Contains("bks", form.UnitChoices);
            form.Draft.Name = "Test quick";
            await form.SaveCommand.ExecuteAsync(null);
            Assert.Contains("Snack", catalog.Detail!.Meta); // the catalog knows the new category
        }
        finally
        {
            Forget(api, p => p.Name == "Test quick");
            lock (api.Gate)
            {
                // Created entries are removed by name because their ids are made by the server.
                api.Categories.RemoveAll(c => c.Name is "Snack" or "Keripik");
                api.Brands.RemoveAll(b => b.Name == "Chitato");
                api.UnitNames.RemoveAll(u => u.Short == "bks");
            }
        }
    }

    [AvaloniaFact]
    public async Task Categories_brands_and_units_are_added_renamed_and_deleted()
    {
        var (api, catalog) = await Open();
        await catalog.ShowManageCommand.ExecuteAsync(null);
        var manage = catalog.Manage;
        (manage.Name, manage.ParentId) = ("Es Krim", "c1");
        await manage.SaveCommand.ExecuteAsync(null);
        var ice = manage.Rows.Single(r => r.Name == "Es Krim");
        Assert.Equal(L.T("catalog.manage.under", "Minuman"), ice.Sub);
        await manage.RemoveCommand.ExecuteAsync(ice);
        Assert.DoesNotContain(api.Categories, c => c.Name == "Es Krim");

        // Each brand and unit is added, renamed and deleted in turn, so nothing is left behind.
        foreach (var kind in new[] { "brand", "unit" })
        {
            await manage.PickCommand.ExecuteAsync(kind);
            (manage.Name, manage.ShortName) = ("Baru", "br");
            await manage.SaveCommand.ExecuteAsync(null);
            manage.EditCommand.Execute(manage.Rows.Single(r => r.Name == "Baru"));
            manage.Name = "Ganti";
            await manage.SaveCommand.ExecuteAsync(null);
            var row = manage.Rows.Single(r => r.Name == "Ganti");
            Assert.Contains(kind == "brand" ? api.Brands.Select(b => b.Name) : api.UnitNames.Select(u => u.Name), n => n == "Ganti");
            await manage.RemoveCommand.ExecuteAsync(row);
            Assert.DoesNotContain(manage.Rows, r => r.Name == "Ganti");
        }
    }
}
