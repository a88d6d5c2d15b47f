using System.Text.Json.Nodes;

namespace Lorbenia.Core.Purchasing;

/// <summary>
/// Cashier-entered supplier fields shaped as a JSON body. The number reader is
/// supplied by the caller, so an empty money field reads as 0 and a bad one lands
/// on the shared money error key. Pure: no store, dialog, or transport reference.
/// </summary>
public static class SupplierPayload
{
    /// <summary>
    /// Blank or whitespace-only money text reads as "0". Other text reaches the reader untrimmed.
    /// </summary>
    private static string Zero(string text) => text.Trim().Length == 0 ? "0" : text;

    /// <summary>Done-button disable gate and server payload; null means valid.</summary>
    public static string? Validate(SupplierInput s, Func<string, long> read)
    {
        // A whitespace-only name counts as missing.
        if (s.Name.Trim().Length == 0) return "buy.err.supplier_name";
        try
        {
            // Negative opening balance or credit limit is rejected.
            return read(Zero(s.Opening)) < 0 || read(Zero(s.Credit)) < 0
                ? "buy.err.money" : null;
        }
        catch (FormatException)
        {
            // Only a FormatException from the reader maps to the money key; any other exception
            // propagates.
            return "buy.err.money";
        }
    }

    /// <summary>Text fields are trimmed; money fields go through the reader.</summary>
    public static JsonObject Build(SupplierInput s, Func<string, long> read) => new()
    {
        ["name"] = s.Name.Trim(),
        ["email"] = s.Email.Trim(),
        ["phone"] = s.Phone.Trim(),
        ["country"] = s.Country.Trim(),
        ["city"] = s.City.Trim(),
        ["address"] = s.Address.Trim(),
        ["tax_no"] = s.TaxNo.Trim(),
        ["opening_balance"] = read(Zero(s.Opening)),
        ["credit_limit"] = read(Zero(s.Credit)),
        ["status"] = s.Active,
    };
}
