/*
 * Edits a sale's discount and loyalty-point redemption as text, seeded from the PosViewModel's
 * current values and handed back through its SetDiscount. Save parses both fields, with blank
 * meaning zero, and shows an error message on bad input; Reset clears both.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using static Lorbenia.Desktop.Infrastructure.Services;
using Lorbenia.Core.Text;

namespace Lorbenia.Desktop.ViewModels;

/// <summary>Discount + points, dialed off the shared keypad.</summary>
public sealed partial class DiscountSheet : ObservableObject
{
    readonly PosViewModel pos;

    [ObservableProperty] string amount;
    [ObservableProperty] string redeem;
    [ObservableProperty] string error = "";

    public bool CanRedeem { get; }
    public string Points { get; }

    public bool CanDiscount => pos.CanDiscount;
    public bool DiscountDenied => !pos.CanDiscount;
    public string DiscountHint => pos.DiscountHint;

    public DiscountSheet(PosViewModel pos)
    {
        this.pos = pos;
        // The stored discount is in minor units, so 250 becomes 2.50 before Settings.Number
        // formats it.
        amount = pos.Discount > 0 ? Settings.Number(pos.Discount / 100m) : "";
        redeem = pos.RedeemPoints > 0 ? pos.RedeemPoints.ToString(System.Globalization.CultureInfo.InvariantCulture) : "";
        // A null catalog or customer makes this false.
        CanRedeem = (pos.Catalog?.Loyalty.Enabled ?? false) && pos.Customer is { Member: true, Points: > 0 };
        Points = L.T("pos.points", pos.Customer?.Points ?? 0);
    }

    [RelayCommand]
    void Save()
    {
        try
        {
            // Whitespace-only counts as blank, so it means no discount rather than a parse error.
            long discount = Amount.Trim().Length == 0 ? 0 : Settings.ParseMinor(Amount);
            long redeem = Redeem.Trim().Length == 0 ? 0 : long.Parse(Redeem.Trim(), System.Globalization.CultureInfo.InvariantCulture);
            // This is reached only when both fields parse, so one bad field leaves the sale
            // unchanged.
            pos.SetDiscount(discount, redeem);
        }
        catch (Exception e) when (e is FormatException or OverflowException)
        {
            Error = L.T("pos.err.amount");
        }
    }

    [RelayCommand]
    void Reset() => pos.SetDiscount(0, 0);
}
