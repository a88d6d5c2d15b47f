namespace Lorbenia.Core.Pos;

// Qty is decimal in storage (loose goods); every money step still rounds to
// whole minor units with Go's math.Round.
public sealed class PricingError(string message) : System.Exception(message);

// tax applied (or not) to a line
public sealed record TaxRule(
    bool Collect = false,
    double Rate = 0,       // percent
    bool Inclusive = false,
    string Rounding = "")
{
    // a product's own VAT setting over this rule's: its rate and type apply
    // when it's set, a zero or negative rate keeps this rule
    public TaxRule ForProduct(double taxRate, string taxType)
        => taxRate <= 0 ? this : this with { Rate = taxRate, Inclusive = taxType == "inclusive" };

    // what a line comes to: qty × price, less its own discount — before
    // tax, before the sale discount
    public long Gross(long unitPrice, double qty, long discount)
    {
        if (discount < 0) throw new PricingError("line discount cannot be negative");
        // Qty goes to millionths first; anything that rounds to zero or below, e.g. 0.0000004, is
        // rejected.
        var qtyMicro = Pricing.GoRound(qty * 1e6);
        if (qtyMicro <= 0) throw new PricingError("qty must be greater than zero");
        var gross = Pricing.DivRound(unitPrice * qtyMicro, Pricing.QtyScale, Rounding) - discount;
        if (gross < 0) throw new PricingError($"line discount {discount} exceeds the line amount");
        return gross;
    }

    // base, tax, gross for a line whose `share` of `gross` goes to the sale
    // discount: the tax — and VAT-inclusive back-out — is taken on the rest,
    // the discounted share stays tax-free. Returns gross unchanged when tax
    // is off, so the caller never has to branch on it.
    public (long Base, long Tax, long Gross) Taxed(long gross, long share)
    {
        // Percent to basis points: 7.5% becomes 750.
        var rate = Pricing.GoRound(Rate * 100); // 0..10000
        // A share larger than the gross clamps the taxable part to zero rather than letting it go
        // negative.
        var taxable = Math.Max(gross - share, 0);
        if (!Collect || rate <= 0) return (gross, 0, gross);

        if (!Inclusive)
        {
            // E.g. taxable 10000 at 750 adds 750 on top.
            var tax = Pricing.DivRound(taxable * rate, 10000, Rounding);
            return (gross, tax, gross + tax);
        }
        // inclusive: the gross already carries the tax, so back the taxable
        // part's tax out of it
        var taxIn = taxable - Pricing.DivRound(taxable * 10000, 10000 + rate, Rounding);
        return (gross - taxIn, taxIn, gross);
    }

    // useful when tax sits at the line level
    public (long Base, long Tax, long Gross) Line(long unitPrice, double qty, long discount)
        => Taxed(Gross(unitPrice, qty, discount), 0);
}
