using System.Text.Json.Nodes;

namespace Lorbenia.Core.Pos;

// Receipt template settings. The store configures each field with a flag;
// Default is the unconfigured template.

public sealed record ReceiptLogo(byte[] Bits, int WidthBytes, int Height);

/// <summary>
/// A key missing from Fields, or set to JSON null, takes its value from Defaults.
/// </summary>
public sealed record ReceiptStyle(
    JsonObject Fields,
    string Address = "",
    string City = "",
    string Country = "",
    string Phone = "",
    string Email = "",
    string TaxName = "",
    string Url = "",
    ReceiptLogo? Logo = null,
    bool Watermark = false,
    string TaxRegLabel = "",
    string TaxRegNo = "",
    string TaxTitle = ""
)
{
    /// <summary>
    /// Fields is empty, so every On and Text lookup falls through to Defaults.
    /// </summary>
    public static readonly ReceiptStyle Default = new(new JsonObject(), "", "", "", "", "", "", "");

    // Per tax country: the label of the seller's tax registration number and the
    // title a tax receipt carries there.
    public static readonly IReadOnlyDictionary<string, (string, string)> Countries = new Dictionary<string, (string, string)>
    {
        // Keys are two-letter country codes, matched case-sensitively.
        ["ID"] = ("NPWP", "Faktur Pajak"),
        ["MY"] = ("SST No.", "Tax Invoice"),
        ["SG"] = ("GST Reg. No.", "Tax Invoice"),
        ["AU"] = ("ABN", "Tax Invoice"),
        ["NZ"] = ("GST No.", "Tax Invoice"),
    };

    // Values used for fields the template does not set.
    static readonly Dictionary<string, object?> Defaults = new()
    {
        ["paper_size"] = "",
        ["layout"] = "standard",
        ["h_logo"] = true,
        ["h_name"] = true,
        ["h_address"] = true,
        ["h_city"] = true,
        ["h_country"] = false,
        ["h_email"] = false,
        ["h_phone"] = true,
        ["h_receipt_no"] = true,
        ["h_time"] = true,
        ["h_seq"] = true,
        ["h_cashier"] = true,
        ["h_customer"] = true,
        ["h_order_type"] = false,
        ["b_unit_price"] = true,
        ["f_notes"] = false,
        ["f_notes_text"] = "",
        ["f_custom"] = false,
        ["f_custom_text"] = "",
        ["f_online_qr"] = true,
        ["f_barcode"] = false,
    };

    // The configured template; Defaults decide only while unconfigured.
    public bool On(string key) =>
        Fields[key] is JsonValue v
            ? v.TryGetValue<bool>(out var b) ? b : v.ToString() == "true"
            : Defaults.GetValueOrDefault(key) is true;

    /// <summary>
    /// A set field comes back as its JSON text even when it is not a string. An unset key whose
    /// default is not a string gives "", so Text("h_logo") is "" though On("h_logo") is true.
    /// </summary>
    public string Text(string key) =>
        Fields[key] is JsonValue v ? v.ToString() : (Defaults.GetValueOrDefault(key) as string) ?? "";

    // An unknown layout falls back to standard.
    public string Layout =>
        Text("layout") is "cafe" or "fnb" or "restaurant" or "supermarket"
            or "pharmacy" or "industry"
            ? Text("layout")
            : "standard";

    // Page width in mm; 0 means the store's own paper width.
    public int Paper =>
        Text("paper_size") switch
        {
            "58" or "56" => 58,
            "76" => 76,
            "80" => 80,
            _ => 0,
        };
}
