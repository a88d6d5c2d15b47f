using System.Globalization;
using Lorbenia.Core.Net;
using Lorbenia.Core.Purchasing;
using Lorbenia.Core.Stock;
using Xunit;

namespace Lorbenia.Tests.Purchasing;

/// <summary>What is owed, what may be sent, and the bodies the purchase and supplier forms send.</summary>
public class PurchaseRulesTests
{
    /// <summary>Whole amounts to minor units; unreadable text fails as the money reader does.</summary>
    static long Read(string text) => (long)(decimal.Parse(text, CultureInfo.InvariantCulture) * 100);

    /// <summary>
    /// The padded invoice number and note let the tests show that Build trims them. Shipping "2"
    /// becomes 200 through Read.
    /// </summary>
    static PurchaseHeader Head(string shipping = "0") => new("sp1", "s1", " INV-9 ", "2026-01-02", "2026-02-01", " note ", "0", shipping, "0");

    /// <summary>
    /// 1000 - 200 - 300 = 500. In the second case 1000 - 600 - 600 would be -200, and it stays at
    /// 0. Drafts owe nothing.
    /// </summary>
    [Theory]
    [InlineData("received", 1000, 200, 300, 500)]
    [InlineData("received", 1000, 600, 600, 0)]
    [InlineData("draft", 1000, 0, 0, 0)]
    [InlineData("returned", 1000, 1000, 0, 0)]
    public void Only_a_received_order_owes_what_is_neither_paid_nor_returned(string status, long total, long returned, long paid, long owed) =>
        Assert.Equal(owed, PurchaseMath.Owed(status, total, returned, paid));

    [Fact]
    public void Amounts_badges_and_what_is_left_to_return()
    {
        // 2.5 × 1000 = 2500, less 100, plus 50 = 2450. The next line would go below zero and stays
        // at 0.
        Assert.Equal(2450, PurchaseMath.Line(2.5, 1000, 100, 50));
        Assert.Equal(0, PurchaseMath.Line(1, 100, 500, 0));
        // 1000 + 100 + 300 - 100 = 1300. 100 - 500 stays at 0.
        Assert.Equal(1300, PurchaseMath.Total(1000, 100, 300, 100));
        Assert.Equal(0, PurchaseMath.Total(100, 0, 0, 500));
        // The badge is "paid" only once a received order is fully paid; 999 of 1000 stays
        // "received".
        Assert.Equal("paid", PurchaseMath.Badge("received", 1000, 1000));
        Assert.Equal("received", PurchaseMath.Badge("received", 1000, 999));
        Assert.Equal("draft", PurchaseMath.Badge("draft", 1000, 1000));
        (string, double)[] returns = [("a", 3), ("b", 5), ("a", 2)];
        // a has 3 + 2 = 5 of 10 returned, so 5 are left. b has 5 returned against 4, so none are
        // left.
        Assert.Equal(5, PurchaseMath.Returnable(10, returns, "a"));
        Assert.Equal(0, PurchaseMath.Returnable(4, returns, "b"));
    }

    [Fact]
    public void An_order_is_refused_for_its_first_fault()
    {
        DocLine Line(string qty = "2", string cost = "10", bool numbered = false, params string[] serials) =>
            new() { ProductId = "p1", Qty = qty, Cost = cost, HasSerial = numbered, Serials = serials };
        Assert.Equal("buy.err.lines", PurchasePayload.Validate([], Head(), Read));
        // The second line has a bad quantity and a bad cost; the quantity is reported, as it is
        // checked first.
        Assert.Equal("buy.err.qty", PurchasePayload.Validate([Line(), Line(qty: "0", cost: "x")], Head(), Read));
        // A numbered line of quantity 2 needs two serials.
        Assert.Equal("buy.err.serials", PurchasePayload.Validate([Line("2", "10", true, "A")], Head(), Read));
        Assert.Equal("buy.err.money", PurchasePayload.Validate([Line(cost: "")], Head(), Read));
        Assert.Equal("buy.err.money", PurchasePayload.Validate([Line(cost: "-1")], Head(), Read));
        // A negative shipping amount is refused like a bad line cost.
        Assert.Equal("buy.err.money", PurchasePayload.Validate([Line()], Head("-5"), Read));
        Assert.Null(PurchasePayload.Validate([Line("2", "10", true, "A", "B")], Head(), Read));
    }

    [Fact]
    public void A_payment_is_above_zero_within_what_is_owed_and_has_a_method()
    {
        Assert.Equal("buy.err.money", PurchasePayload.ValidatePayment("abc", "cash", 1000, Read));
        Assert.Equal("buy.err.pay_amount", PurchasePayload.ValidatePayment("0", "cash", 1000, Read));
        // "10.01" reads as 1001, one unit over the 1000 owed.
        Assert.Equal("buy.err.pay_over", PurchasePayload.ValidatePayment("10.01", "cash", 1000, Read));
        Assert.Equal("buy.err.pay_method", PurchasePayload.ValidatePayment("10", "", 1000, Read));
        Assert.Null(PurchasePayload.ValidatePayment("10", "cash", 1000, Read));
        var body = PurchasePayload.Payment("2.5", "qris", " ref ", " n ", Read, "c1");
        Assert.Equal((250L, "ref", "n", "c1"), (body.Long("amount"), body.Str("reference"), body.Str("note"), body.Str("client_ref")));
    }

    [Fact]
    public void The_order_body_carries_batch_expiry_and_serials_only_when_given()
    {
        DocLine[] lines =
        [
            new() { ProductId = "p7", Qty = "3", Cost = "5", Batch = " B1 ", Expires = new DateTime(2027, 5, 6) },
            new() { ProductId = "p6", Qty = "1", Cost = "9", HasSerial = true, Serials = ["SN1"] },
            new() { ProductId = "p2", Qty = "1", Cost = "1" },
        ];
        var body = PurchasePayload.Build(Head("2"), lines, Read, "received", "c9");
        Assert.Equal(("INV-9", "note", "received", 200L, "c9"),
            (body.Str("supplier_invoice_no"), body.Str("note"), body.Str("status"), body.Long("shipping"), body.Str("client_ref")));
        var items = body.List("items").ToList();
        Assert.Equal(("B1", "2027-05-06", 500L, 3.0), (items[0].Str("batch_no"), items[0].Str("expires_at"), items[0].Long("unit_cost"), items[0].Num("qty")));
        Assert.Equal("SN1", items[1]["serials"]![0]!.GetValue<string>());
        Assert.False(items[2].ContainsKey("batch_no") || items[2].ContainsKey("expires_at") || items[2].ContainsKey("serials"));
        // With a null client_ref the key is left out, not sent as null.
        Assert.False(PurchasePayload.Build(Head(), lines, Read, "draft", null!).ContainsKey("client_ref"));

        // The row with quantity 0 is dropped, and a row with no serials carries no "serials" key.
        var back = PurchasePayload.Return([("i1", 2, []), ("i2", 0, []), ("i3", 1, ["SN1"])], " broken ", "r1");
        var rows = back.List("items").ToList();
        Assert.Equal(["i1", "i3"], rows.Select(r => r.Str("purchase_item_id")));
        Assert.False(rows[0].ContainsKey("serials"));
        Assert.Equal("broken", back.Str("reason"));
    }

    [Fact]
    public void A_supplier_needs_a_name_and_no_negative_or_unreadable_money()
    {
        SupplierInput Input(string name = "PT A", string opening = "", string credit = "") =>
            new(name, " a@b.test ", "", "", "", "", "", opening, credit, false);
        Assert.Equal("buy.err.supplier_name", SupplierPayload.Validate(Input(" "), Read));
        Assert.Equal("buy.err.money", SupplierPayload.Validate(Input(opening: "-1"), Read));
        Assert.Equal("buy.err.money", SupplierPayload.Validate(Input(credit: "lots"), Read));
        Assert.Null(SupplierPayload.Validate(Input(), Read));
        // Opening "12" becomes 1200. An empty credit limit becomes 0, and the name and email are
        // trimmed.
        var body = SupplierPayload.Build(Input(" PT A ", "12", ""), Read);
        Assert.Equal(("PT A", "a@b.test", 1200L, 0L, false),
            (body.Str("name"), body.Str("email"), body.Long("opening_balance"), body.Long("credit_limit"), body["status"]!.GetValue<bool>()));
    }
}
