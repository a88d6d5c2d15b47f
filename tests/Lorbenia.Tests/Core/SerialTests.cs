using System.Text.Json.Nodes;
using Lorbenia.Core.Pos;
using Lorbenia.Desktop.ViewModels;
using Xunit;

namespace Lorbenia.Tests.Core;

public class SerialTests
{
    static readonly CatalogProduct Phone = new() { Id = "ph", Name = "Phone", HasSerial = true, Qty = 2 };

    static Catalog With(params string[] numbers) => new()
    {
        Products = [Phone],
        Serials = new Dictionary<string, IReadOnlyList<CatalogSerial>> { ["ph"] = [.. numbers.Select(n => new CatalogSerial(n, "", n))] },
    };

    [Fact]
    public void Numbers_are_split_normalized_and_checked_against_the_roster()
    {
        // Commas, semicolons and spaces separate numbers. Each number is trimmed and upper-cased,
        // and the repeated AB1 is kept once.
        Assert.Equal(["AB1", "CD-2"], Serials.Split(" ab1, cd-2;ab1 "));
        var pool = new HashSet<string> { "AB1" };
        var taken = new HashSet<string> { "CD-2" };
        // A number starting with a dash is invalid even where numbers outside the roster are
        // allowed.
        Assert.Equal(SerialCheck.Invalid, Serials.Check("-x", pool, taken, true));
        Assert.Equal(SerialCheck.Known, Serials.Check("AB1", pool, taken, false));
        Assert.Equal(SerialCheck.Taken, Serials.Check("CD-2", pool, taken, true));
        // With the last argument false, a number outside the roster is Missing; with it true, the
        // same number is Open.
        Assert.Equal(SerialCheck.Missing, Serials.Check("ZZ9", pool, taken, false));
        Assert.Equal(SerialCheck.Open, Serials.Check("ZZ9", pool, taken, true));
    }

    [Fact]
    public void The_picker_says_why_it_is_empty_and_a_scan_finds_its_product()
    {
        var cat = With("AB1", "AB2");
        var taken = new HashSet<string> { "AB1" };
        // Numbers already taken are left out of the picker.
        Assert.Equal(["AB2"], Serials.Available(cat, "ph", "", taken));
        Assert.Equal(SerialWhy.None, Serials.Why(cat, Phone, null, taken));
        Assert.Equal(SerialWhy.AllTaken, Serials.Why(cat, Phone, null, new HashSet<string> { "AB1", "AB2" }));
        // A product with no numbers on file reads as Unnumbered and still needs numbers.
        Assert.Equal(SerialWhy.Unnumbered, Serials.Why(With(), Phone, null, taken));
        Assert.True(Serials.NeedsNumbers(With(), Phone));

        // A scan is trimmed and upper-cased before it is matched.
        var hit = Serials.Find(cat, " ab2 ", taken);
        Assert.Equal(("ph", "AB2", false), (hit!.Product.Id, hit.Number, hit.Taken));
        Assert.True(Serials.Find(cat, "AB1", taken)!.Taken);
    }

    [Fact]
    public void A_later_catalog_page_brings_its_serials_and_their_cut_off()
    {
        var all = JsonNode.Parse("""{"products":[{"id":"a"}],"serials":{"a":[{"number":"A1"}]},"serials_truncated":[]}""")!.AsObject();
        // The page's serials join those already held, and its cut-off list is carried over.
        CatalogStore.MergePage(all, JsonNode.Parse("""{"products":[{"id":"b"}],"serials":{"b":[{"number":"B1"}]},"serials_truncated":["b"]}""")!.AsObject());
        Assert.Equal(["a", "b"], all["serials"]!.AsObject().Select(e => e.Key));
        Assert.Equal("b", all["serials_truncated"]![0]!.ToString());
    }

    [Fact]
    public void A_scanned_serial_is_looked_up_before_its_search_answers()
    {
        // The lookup knows only SN9. The search would answer SN1 for anything else.
        var sheet = new SerialSheet("Phone", [], [], [], new SerialRules(1, false, new HashSet<string>(), null), _ => Task.FromResult(""),
            (term, _) => Task.FromResult<IReadOnlyList<string>>(term == "SN9" ? ["SN9"] : ["SN1"]));
        sheet.Search = "sn9";
        sheet.ScanCommand.Execute(null);
        // The scan upper-cases the typed term and takes the lookup's SN9 rather than the search's
        // SN1.
        Assert.Equal(("SN9", ""), (Assert.Single(sheet.Picked).Number, sheet.Error));
    }
}
