using System.Globalization;

namespace Lorbenia.Driver.Services;

/// <summary>
/// How the tenant writes money: amounts arrive in minor units (hundredths, whatever the currency),
/// and are shown with <paramref name="Decimals"/> places, the symbol before or after.
/// </summary>
public sealed record MoneyFormat(string Currency, string Symbol, int Decimals, string Thousands, string Decimal,
    string Position, string Suffix)
{
    public string Format(long minor)
    {
        var major = Math.Round(minor / 100m, Math.Clamp(Decimals, 0, 2), MidpointRounding.AwayFromZero);
        var number = new NumberFormatInfo { NumberGroupSeparator = Thousands, NumberDecimalSeparator = Decimal };
        var value = Math.Abs(major).ToString("N" + Math.Clamp(Decimals, 0, 2), number);
        var amount = Position == "after" ? value + " " + Symbol : Symbol + " " + value;
        return (major < 0 ? "-" : "") + amount + Suffix;
    }
}
