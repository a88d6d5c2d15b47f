namespace Lorbenia.Core.Pos;

/// <summary>Hasil harga satu baris: dasar (sebelum diskon/pajak), net, tax, total.</summary>
public sealed record LinePrice(long UnitPrice, long PromoDiscount, string PromoName,
    long Net, long Tax, long Total);

/// <summary>Biaya layanan order. Jika Taxable, biaya layanan ikut dikenai pajak.</summary>
public sealed record ServiceCharge(double Rate, bool Taxable, TaxRule Tax);

/// <summary>Pembulatan total ke kelipatan pecahan terkecil.</summary>
public sealed record CashRounding(long Step, string Mode)
{
    /// <summary>Penyesuaian (Rp), positif atau negatif.</summary>
    public long Adjust(long total)
        => Step <= 1 ? 0L : Pricing.DivRound(total, Step, Mode switch
        {
            "up" => "top",
            "down" => "bottom",
            _ => ""
        }) * Step - total;
}

/// <summary>
/// Aturan operator. <see cref="Service"/> memberi nilai pengenaan layanan
/// (atau null), <see cref="Rounding"/> aturan pembulatan (atau null).
/// </summary>
public sealed record CashierRules(bool ServiceOn = false, double ServiceRate = 0,
    string ServiceTypes = "all", bool ServiceTaxable = false, string ServiceLabel = "",
    bool RoundOn = false, long RoundStep = 0, string RoundMode = "nearest", string RoundScope = "cash")
{
    /// <summary><see cref="ServiceCharge"/> untuk hitungan ini, atau null jika tidak berlaku.</summary>
    public ServiceCharge? Service(string orderType, bool waived, TaxRule tax)
    {
        // A waived order, a disabled rule or a rate of zero or less yields no service charge.
        if (!ServiceOn || waived || ServiceRate <= 0) return null;
        // An empty ServiceTypes or "all" applies to every order type; otherwise only an exact
        // match does. An empty orderType counts as "dine_in".
        if (ServiceTypes is not ("" or "all") && ServiceTypes != (orderType.Length == 0 ? "dine_in" : orderType))
            return null;
        return new ServiceCharge(ServiceRate, ServiceTaxable, tax);
    }

    /// <summary>Aturan pembulatan untuk hitungan ini, atau null jika tidak berlaku.</summary>
    public CashRounding? Rounding(bool cash)
    {
        // A step below 1 yields no rounding; step 1 adjusts nothing anyway.
        if (!RoundOn || RoundStep < 1) return null;
        // Any scope other than "all" limits rounding to cash payments.
        return RoundScope != "all" && !cash ? null : new CashRounding(RoundStep, RoundMode);
    }
}

public sealed record CartPrice(IReadOnlyList<LinePrice> Lines, long Subtotal, long Tax,
    string? PromoName, long PromoOrderDiscount, long DiscountTotal, long Total, long Change,
    long ServiceCharge = 0, long RoundingAdjustment = 0);
