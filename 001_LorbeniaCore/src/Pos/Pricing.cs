/*
 * Integer money arithmetic for a point-of-sale cart: rounding helpers, promotion scoping and
 * evaluation, splitting an order-wide discount, quantity tiers and the final cart total. BestPromo
 * works out the cart's gross, keeps only promotions that LiveAt accepts, runs each through
 * Evaluate (which uses Matches for scope) and keeps the largest. PriceCart takes that result and
 * subtracts its per-line amounts inside each line's gross. It splits the order-level discounts
 * with OrderShares, adds service charge and its tax through DivRound and GoRound, then checks the
 * totals with SaleTotals. The class holds no state; every method works only on its arguments.
 */
using System.Globalization;

namespace Lorbenia.Core.Pos;

/// <summary>The money rules around a cart.</summary>
public static class Pricing
{
    internal const long QtyScale = 1_000_000L;

    /// <summary>Round half away from zero.</summary>
    public static long GoRound(double v) =>
        v < 0 ? -(long)Math.Floor(Math.Abs(v) + 0.5) : (long)Math.Floor(v + 0.5);

    /// <summary>Divide exactly, rounding up ("top"), down ("bottom") or half away from zero.</summary>
    public static long DivRound(long num, long den, string mode)
    {
        // A zero divisor yields 0 instead of throwing, so callers get no error for it.
        if (den == 0)
            return 0;
        // C# integer division truncates toward zero, so q is already the "bottom" answer for
        // positive results and the "top" answer for negative ones.
        var q = num / den;
        var rem = Math.Abs(num % den);
        if (rem == 0)
            return q;
        // The sign decides which way truncation went. Example: 7/2 gives q=3, so top 4, bottom 3,
        // half 4. -7/2 gives q=-3, so top -3, bottom -4, half -4.
        var oppositeSigns = (num < 0) != (den < 0);
        return mode switch
        {
            "top" => oppositeSigns ? q : q + 1,
            "bottom" => oppositeSigns ? q - 1 : q,
            _ => 2 * rem >= Math.Abs(den) ? (oppositeSigns ? q - 1 : q + 1) : q,
        };
    }

    /// <summary>The amount due and the change. Throws at a discount above the order.</summary>
    public static (long due, long change) SaleTotals(
        long subtotal,
        long tax,
        long shipping,
        long discount,
        long paid
    )
    {
        // Only the subtotal may be negative; the other inputs must be zero or more.
        if (tax < 0 || shipping < 0 || discount < 0 || paid < 0)
            throw new PricingError("tax, shipping, discount and paid cannot be negative");
        var due = subtotal + tax + shipping - discount;
        if (due < 0)
            throw new PricingError(
                $"discount {discount} exceeds the order amount {subtotal + tax + shipping}"
            );
        // An underpayment gives zero change rather than a negative amount.
        return (due, paid > due ? paid - due : 0);
    }

    /// <summary>A unit price with its modifiers, floored at zero.</summary>
    public static long WithModifiers(long unit, IEnumerable<long> deltas) =>
        Math.Max(unit + deltas.Sum(), 0);

    /// <summary>True when the promotion's scope reaches this line.</summary>
    static bool Matches(Promo promo, PromoLine line) =>
        promo.Scope switch
        {
            "item" => promo.ProductIds?.Contains(line.ProductId) == true,
            "category" => promo.CategoryIds?.Contains(line.CategoryId) == true,
            "brand" => promo.BrandIds?.Contains(line.BrandId) == true,
            _ => false,
        };

    /// <summary>
    /// Work out what a promotion does to a sale.
    /// </summary>
    /// <remarks>
    /// Returns <c>null</c> when it does nothing: below the minimum spend, or worth nothing
    /// on these lines.
    /// </remarks>
    public static PromoResult? Evaluate(Promo promo, IReadOnlyList<PromoLine> lines, long gross)
    {
        // A MinPurchase of zero or less turns off the minimum-spend check.
        if (promo.MinPurchase > 0 && gross < promo.MinPurchase)
            return null;

        long order = 0;
        Dictionary<int, long> perLine = new();

        if (promo.Type == "bxgy")
        {
            // A percentage outside (0, 100] is treated as 100, so the granted units are fully
            // free.
            double pct = promo.Value <= 0 || promo.Value > 100 ? 100 : promo.Value;
            if (promo.BuyQty <= 0 || promo.GetQty <= 0)
                return null;
            // One cycle is the units bought plus the units given, as used by the same-product case
            // below.
            double cycle = promo.BuyQty + promo.GetQty;
            Dictionary<int, double> freeTaken = new();
            for (int i = 0; i < lines.Count; i++)
            {
                var line = lines[i];
                // Order-scoped buy-x-get-y promotions fall outside Matches, so for them a line
                // qualifies through ProductIds.
                if (!Matches(promo, line) && (promo.Scope != "order" || promo.ProductIds?.Contains(line.ProductId) != true))
                    continue;
                // Same-product case: the free units come out of the line itself. Example: buy 2
                // get 1, Qty 7 gives cycle 3 and floor(7/3)=2 cycles, so 2 units are free. Their
                // value is truncated by the long cast.
                if (promo.GetProductId == "" || promo.GetProductId == line.ProductId)
                {
                    double free = Math.Min(Math.Floor(line.Qty / cycle) * promo.GetQty, line.Qty - freeTaken.GetValueOrDefault(i));
                    // freeTaken keeps later grants from making more units of one line free than it
                    // holds.
                    freeTaken[i] = freeTaken.GetValueOrDefault(i) + Math.Max(free, 0);
                    if (free > 0)
                        perLine[i] = perLine.GetValueOrDefault(i) + (long)(free * line.UnitPrice * pct / 100.0);
                    continue;
                }
                // Cross-product case: each full BuyQty on this line earns GetQty units of the gift
                // product.
                double sets = Math.Floor(line.Qty / promo.BuyQty);
                if (sets < 1)
                    continue;
                // The gift is charged against the first line holding GetProductId only, even if
                // several lines hold it.
                int freeIndex = lines.ToList().FindIndex(l => l.ProductId == promo.GetProductId);
                if (freeIndex < 0)
                    continue;
                double freeQty = Math.Min(sets * promo.GetQty, lines[freeIndex].Qty - freeTaken.GetValueOrDefault(freeIndex));
                freeTaken[freeIndex] = freeTaken.GetValueOrDefault(freeIndex) + Math.Max(freeQty, 0);
                if (freeQty > 0)
                    perLine[freeIndex] = perLine.GetValueOrDefault(freeIndex)
                        + (long)(freeQty * lines[freeIndex].UnitPrice * pct / 100.0);
            }
        }
        else if (promo.Scope == "order")
        {
            // An order-wide percentage is truncated toward zero; a fixed amount is capped at the
            // gross.
            order = promo.Type == "percentage"
                ? (long)(gross * promo.Value / 100.0)
                : Math.Min((long)promo.Value, gross);
        }
        else
        {
            for (int i = 0; i < lines.Count; i++)
            {
                if (!Matches(promo, lines[i])) continue;
                // Fractional quantities make lineGross a truncated product.
                long lineGross = (long)(lines[i].UnitPrice * lines[i].Qty);
                // A fixed value counts per unit, so it is multiplied by Qty and capped at the
                // line's gross.
                perLine[i] = promo.Type == "percentage"
                    ? (long)(lineGross * promo.Value / 100.0)
                    : Math.Min((long)(promo.Value * lines[i].Qty), lineGross);
            }
        }

        var result = new PromoResult(promo.Id, promo.Name, order, perLine);
        // A result whose Total is not positive counts as no effect.
        return result.Total <= 0 ? null : result;
    }

    /// <summary>The promotion worth the most among those live at this outlet and time.</summary>
    ///
    /// <remarks>
    /// Only the best one applies and none stacks. Ties go to the first in the list.
    /// </remarks>
    public static PromoResult? BestPromo(
        IEnumerable<Promo> promos,
        string store,
        IReadOnlyList<PromoLine> lines,
        DateTimeOffset now
    )
    {
        // The gross is computed once, each line truncated to a whole amount, and shared by every
        // Evaluate call.
        var gross = lines.Sum(l => (long)(l.UnitPrice * l.Qty));
        PromoResult? best = null;
        foreach (var promo in promos)
        {
            if (!promo.Status || !LiveAt(promo, now, store))
                continue;
            var result = Evaluate(promo, lines, gross);
            // The strict comparison keeps the earlier promotion on a tie.
            if (result is not null && (best is null || result.Total > best.Total))
                best = result;
        }
        return best;
    }

    public static bool LiveAt(Promo promo, DateTimeOffset now, string store)
    {
        if (!promo.Status)
            return false;
        // An empty StoreId makes the promotion valid at every store.
        if (promo.StoreId is { Length: > 0 } && promo.StoreId != store)
            return false;
        // Dates are compared as yyyy-MM-dd strings, which sort in calendar order. The date is
        // taken in now's own offset.
        var today = now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        static string Date(string s) => s.Length >= 10 ? s[..10] : s;
        // A start or end shorter than 10 characters is ignored; longer ones are cut to their date
        // part.
        if (promo.DateStart is { Length: >= 10 } start && string.CompareOrdinal(today, Date(start)) < 0)
            return false;
        if (promo.DateEnd is { Length: >= 10 } end && string.CompareOrdinal(today, Date(end)) > 0)
            return false;
        // Days uses .NET DayOfWeek numbering, where Sunday is 0.
        if (promo.Days is { Count: > 0 } days && !days.Contains((int)now.DayOfWeek))
            return false;
        // Without both times the promotion runs all day.
        if (promo.TimeStart.Length == 0 || promo.TimeEnd.Length == 0)
            return true;
        var time = now.ToString("HH:mm", CultureInfo.InvariantCulture);
        // The window is inclusive and compared as HH:mm text, so the times must be zero-padded. A
        // window that crosses midnight (start later than end) matches no time.
        return string.CompareOrdinal(time, promo.TimeStart) >= 0 && string.CompareOrdinal(time, promo.TimeEnd) <= 0;
    }

    /// <summary>Split an order-wide discount across lines in proportion to their gross.</summary>
    /// <remarks>
    /// The shares always total a positive discount; the units left over after dividing go
    /// one each to the lines with the largest remainders.
    /// </remarks>
    public static long[] OrderShares(IReadOnlyList<long> grosses, long discount)
    {
        var shares = new long[grosses.Count];
        // Nothing to split, or no lines, gives all-zero shares.
        if (discount <= 0 || grosses.Count == 0)
            return shares;

        // When the grosses sum to zero or less, the lines share equally.
        IReadOnlyList<long> weights =
            grosses.Sum() <= 0 ? Enumerable.Repeat(1L, grosses.Count).ToList() : grosses;

        // BigInteger keeps discount times weight from overflowing a long.
        var total = new System.Numerics.BigInteger(weights.Sum());
        var rests = new System.Numerics.BigInteger[weights.Count];
        for (int i = 0; i < weights.Count; i++)
        {
            // Each line first gets the floor of its exact share. Example: grosses [100, 200] with
            // discount 10 give 1000/300=3 rest 100 and 2000/300=6 rest 200. The leftover unit goes
            // to the second line, giving [3, 7].
            shares[i] = (long)System.Numerics.BigInteger.DivRem(
                new System.Numerics.BigInteger(discount) * weights[i],
                total,
                out rests[i]
            );
        }

        // The leftover is handed out by largest remainder, with ties going to the lower index.
        var remainder = discount - shares.Sum();
        foreach (
            var i in Enumerable
                .Range(0, weights.Count)
                .OrderByDescending(i => rests[i])
                .ThenBy(i => i)
                .Take((int)remainder)
        )
            shares[i]++;
        return shares;
    }

    /// <summary>The unit price of the best tier this quantity reaches, preferring the variant's own tiers.</summary>
    public static long? PickTier(IEnumerable<Tier> tiers, string productId, string variantId, double qty)
    {
        // Tiers with an empty VariantId apply to every variant. Tiers for this exact variant sort
        // first, then the highest MinQty the quantity reaches.
        var tier = tiers
            .Where(t => t.ProductId == productId && (t.VariantId == variantId || t.VariantId == "") && t.MinQty <= qty)
            .OrderByDescending(t => t.VariantId == variantId)
            .ThenByDescending(t => t.MinQty)
            .FirstOrDefault();
        // A tier priced at zero or less counts as no tier.
        return tier is null || tier.UnitPrice <= 0 ? null : tier.UnitPrice;
    }

    /// <summary>Price a whole cart: lines, promotion, order discount, service charge, tax and rounding.</summary>
    public static CartPrice PriceCart(
        IReadOnlyList<LineInput> lines,
        PromoResult? promo,
        long orderDiscount,
        long shipping,
        long redeemValue,
        long? taxOverride,
        long paid,
        ServiceCharge? service = null,
        CashRounding? rounding = null
    )
    {
        long PromoOff(int i) =>
            promo is not null && promo.PerLine.TryGetValue(i, out var taken) && taken > 0 ? taken : 0;
        // With a tax override, each line's rule is used with Collect set to false, and the
        // override replaces the summed tax after the loop.
        TaxRule RuleFor(LineInput l) => taxOverride.HasValue ? l.Tax with { Collect = false } : l.Tax;

        long subtotal = 0;
        long tax = 0;
        var priced = new List<LinePrice>();
        var promoOrder = promo?.Order ?? 0;
        // The manual discount, the promotion's order amount and the redeemed value are split
        // together. Each line's weight is its gross after its own discount and promotion amount.
        var orderOff = orderDiscount + promoOrder + redeemValue;
        var grosses = lines
            .Select((l, i) => RuleFor(l).Gross(l.UnitPrice, l.Qty, l.Discount + PromoOff(i)))
            .ToList();
        var shares = OrderShares(grosses, orderOff);
        for (int i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            var off = PromoOff(i);
            var (net, lineTax, lineTotal) = RuleFor(line).Taxed(grosses[i], shares[i]);
            subtotal += net;
            tax += lineTax;
            priced.Add(new LinePrice(line.UnitPrice, off, off > 0 ? promo!.Name : "", net, lineTax, lineTotal));
        }
        if (taxOverride.HasValue)
            tax = taxOverride.Value;

        // Rate times 100 gives basis points. Example: subtotal 50000 with rate 10 gives 1000, and
        // 50000*1000/10000 = 5000, rounded per the service tax mode.
        var serviceCharge = service is null
            ? 0
            : DivRound(Math.Max(subtotal - orderOff, 0) * GoRound(service.Rate * 100), 10000, service.Tax.Rounding);
        // The service charge is taxed only when it is taxable, no override is given and its tax
        // rule collects.
        if (service is not null && service.Taxable && !taxOverride.HasValue && service.Tax.Collect)
        {
            var rate = GoRound(service.Tax.Rate * 100);
            if (rate > 0)
                tax += DivRound(serviceCharge * rate, 10000, service.Tax.Rounding);
        }

        // The service charge is passed as shipping, so SaleTotals throws when orderOff exceeds the
        // whole order.
        var due = SaleTotals(subtotal, tax, shipping + serviceCharge, orderOff, paid).due;
        // This rejects an order discount that would eat into the tax itself.
        if (tax > 0 && due < tax)
            throw new PricingError(
                "the order discount is larger than the amount before tax; apply it as a line discount instead"
            );
        // Cash rounding adjusts the amount due, and change is then computed against the rounded
        // amount.
        var adjust = rounding?.Adjust(due) ?? 0;
        var rounded = due + adjust;
        return new CartPrice(
            priced,
            subtotal,
            tax,
            promo?.Name ?? "",
            promoOrder,
            orderOff,
            rounded,
            Math.Max(paid - rounded, 0),
            serviceCharge,
            adjust
        );
    }
}

/// <summary>A modifier as printed on a receipt.</summary>
public sealed record ReceiptMod(string Name, long Price);
