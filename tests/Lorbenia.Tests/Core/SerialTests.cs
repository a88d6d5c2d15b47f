using Lorbenia.Core.Pos;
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
        Assert.Equal(["AB1", "CD-2"], Serials.Split(" ab1, cd-2;ab1 "));
        var pool = new HashSet<string> { "AB1" };
        var taken = new HashSet<string> { "CD-2" };
        Assert.Equal(SerialCheck.Invalid, Serials.Check("-x", pool, taken, true));
        Assert.Equal(SerialCheck.Known, Serials.Check("AB1", pool, taken, false));
        Assert.Equal(SerialCheck.Taken, Serials.Check("CD-2", pool, taken, true));
        Assert.Equal(SerialCheck.Missing, Serials.Check("ZZ9", pool, taken, false));
        Assert.Equal(SerialCheck.Open, Serials.Check("ZZ9", pool, taken, true));
    }

    [Fact]
    public void The_picker_says_why_it_is_empty_and_a_scan_finds_its_product()
    {
        var cat = With("AB1", "AB2");
        var taken = new HashSet<string> { "AB1" };
        Assert.Equal(["AB2"], Serials.Available(cat, "ph", "", taken));
        Assert.Equal(SerialWhy.None, Serials.Why(cat, Phone, null, taken));
        Assert.Equal(SerialWhy.AllTaken, Serials.Why(cat, Phone, null, new HashSet<string> { "AB1", "AB2" }));
        Assert.Equal(SerialWhy.Unnumbered, Serials.Why(With(), Phone, null, taken));
        Assert.True(Serials.NeedsNumbers(With(), Phone));

        var hit = Serials.Find(cat, " ab2 ", taken);
        Assert.Equal(("ph", "AB2", false), (hit!.Product.Id, hit.Number, hit.Taken));
        Assert.True(Serials.Find(cat, "AB1", taken)!.Taken);
    }
}
