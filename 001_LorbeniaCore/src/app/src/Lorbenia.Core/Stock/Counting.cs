using System.Globalization;
using System.Text.Json.Nodes;
using CommunityToolkit.Mvvm.ComponentModel;
using Lorbenia.Core.Net;
using Lorbenia.Core.Pos;
using Lorbenia.Core.Text;

namespace Lorbenia.Core.Stock;

/// <summary>
/// One line of a count sheet. <see cref="Recorded"/> is what the book
/// held when the sheet was taken.
/// </summary>
public sealed partial class DocLine : ObservableObject
{
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Variance), nameof(VarianceText), nameof(RecordedText), nameof(Matches))]
    private double recorded;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Count), nameof(SerialsOk), nameof(SerialsText), nameof(Variance), nameof(VarianceText), nameof(Matches))]
    private string qty = "1";

    [ObservableProperty] private string cost = "0";
    [ObservableProperty] private string discount = "0";
    [ObservableProperty] private string tax = "0";
    [ObservableProperty] private string batch = "";
    [ObservableProperty] private DateTime? expires;

    [ObservableProperty] private bool subtract;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(SerialsOk), nameof(SerialsText))]
    private IReadOnlyList<string> serials = [];

    public bool HasSerial { get; init; }

    public string ItemId { get; init; } = "";
    public string ProductId { get; init; } = "";
    public string VariantId { get; init; } = "";
    public string Name { get; init; } = "";
    public string Code { get; init; } = "";
    public string Unit { get; init; } = "";
    public string BuyUnit { get; init; } = "";

    public string Key => ProductId + ":" + VariantId;
    /// <summary>
    /// Unparseable text counts as 0, which ValidateLines rejects but ValidateTake accepts.
    /// </summary>
    public double Count => CartEngine.ParseQty(Qty) ?? 0d;

    public static DocLine From(ProductHit hit, string qty = "1") => new()
    {
        ProductId = hit.ProductId, VariantId = hit.VariantId, Name = hit.Name,
        Code = hit.Code, Unit = hit.Unit, HasSerial = hit.HasSerial, Qty = qty,
    };

    /// <summary>
    /// Goes through Count, so "1.5" becomes "2.5" and unparseable text becomes "1".
    /// </summary>
    public void Bump() => Qty = Counting.Plain(Count + 1);

    /// <summary>
    /// Switching between adding and subtracting clears the serials typed
    /// for the other direction.
    /// </summary>
    partial void OnSubtractChanged(bool value) => Serials = [];

    public double Variance => Count - Recorded;
    /// <summary>
    /// Tolerance absorbs floating error, so 0.1 + 0.2 counted against 0.3 recorded still matches.
    /// </summary>
    public bool Matches => Math.Abs(Variance) < 1e-9;
    public string VarianceText => (Variance > 0 ? "+" : "") + Counting.Plain(Variance);
    public string RecordedText => Counting.Plain(Recorded);

    // Whole units only: a tracked product sells by 1 and its numbers are
    // a statement about that unit, a fraction of one cannot name a phone.
    public bool SerialsOk => !HasSerial || (Counting.Whole(Count) && Serials.Count == (int)Count);

    /// <summary>
    /// A non-whole count shows 0 serials expected.
    /// </summary>
    public string SerialsText => HasSerial ? L.T("stock.serial.state", Serials.Count, Counting.Whole(Count) ? (int)Count : 0) : "";
}

/// <summary>
/// The small arithmetic of stock counting that is not about the
/// transport: find a line by product and variant, add one for a scan,
/// and net up what the sheet says is missing against what it says is
/// extra.
/// </summary>
public static class Counting
{
    /// <summary>
    /// Rounds to four places in invariant culture, so 1.23456 shows as "1.2346" and 2.0 as "2" on
    /// any locale.
    /// </summary>
    public static string Plain(double value) => Math.Round(value, 4).ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>
    /// Zero and fractions below one are never whole. A tracked line counted 0 therefore fails
    /// SerialsOk even with no serials.
    /// </summary>
    public static bool Whole(double value) => value >= 1 && Math.Abs(value - Math.Round(value)) < 1e-9;

    public static DocLine? Scan(IList<DocLine> lines, ProductHit hit)
    {
        // Returns null when the product and variant are not on the sheet, and only the first
        // matching line is bumped.
        var line = lines.FirstOrDefault(l => l.Key == hit.Key);
        line?.Bump();
        return line;
    }

    public static IReadOnlyList<DocLine> Differences(IEnumerable<DocLine> lines)
    {
        var diffs = new List<DocLine>();
        diffs.AddRange(lines.Where(l => !l.Matches));
        return diffs.AsReadOnly();
    }

    public static (double added, double removed) Net(IEnumerable<DocLine> lines)
    {
        double added = 0, removed = 0;
        foreach (var line in lines)
        {
            // Removed is kept as a positive amount. Variances +2, -3 and 0 give (2, 3); zero lines
            // fall through harmlessly.
            if (line.Variance > 0) added += line.Variance;
            else removed -= line.Variance;
        }
        return (added, removed);
    }
}

/// <summary>
/// The stock APIs' request shapes, and the minimum validation the
/// counting view needs to know whether pressing the button can succeed.
/// None of it touches the network.
/// </summary>
public static class StockPayload
{
    public static readonly string[] Reasons = ["correction", "damage", "theft", "expiry", "other"];

    private static JsonArray Numbers(DocLine l) => new(l.Serials.Select(s => (JsonNode)s).ToArray());

    public static string? ValidateLines(IReadOnlyList<DocLine> lines)
    {
        if (lines.Count == 0) return "stock.err.lines";
        // Adjustments and transfers need a positive quantity on every line; a count may record
        // zero.
        if (lines.Any(l => l.Count <= 0)) return "stock.err.qty";
        return lines.Any(l => !l.SerialsOk) ? "stock.err.serials" : null;
    }

    public static JsonObject Adjustment(string storeId, string date, string reason, string note, string status, IReadOnlyList<DocLine> lines) =>
        new()
        {
            ["store_id"] = storeId,
            ["date"] = date,
            ["reason"] = reason,
            ["status"] = status,
            ["note"] = note.Trim(),
            ["items"] = new JsonArray(lines.Select(l =>
            {
                var item = new JsonObject
                {
                    ["product_id"] = l.ProductId,
                    ["variant_id"] = l.VariantId,
                    ["name"] = l.Name,
                    ["qty"] = l.Count,
                    ["type"] = l.Subtract ? "subtraction" : "addition",
                };
                // The serials key is omitted entirely for untracked products.
                if (l.HasSerial) item["serials"] = Numbers(l);
                return item;
            }).ToArray()),
        };

    public static string? ValidateTransfer(string from, string to, IReadOnlyList<DocLine> lines)
    {
        if (string.IsNullOrEmpty(from) || string.IsNullOrEmpty(to)) return "stock.err.stores";
        // Store checks come first, so a same-store transfer reports that before any line error.
        return from == to ? "stock.err.same_store" : ValidateLines(lines);
    }

    public static JsonObject Transfer(string from, string to, string date, string expected,
        string note, IReadOnlyList<DocLine> lines, Func<string, long> read, bool withCost = true) => new()
    {
        ["from_store_id"] = from,
        ["to_store_id"] = to,
        ["transfer_date"] = date,
        ["expected_arrival"] = expected.Length > 0 ? expected : null,
        ["shipping"] = 0,
        ["note"] = note.Trim(),
        ["items"] = new JsonArray(lines.Select(l =>
        {
            var item = new JsonObject
            {
                ["product_id"] = l.ProductId,
                ["variant_id"] = l.VariantId,
                ["name"] = l.Name,
                ["qty"] = l.Count,
                ["shipping"] = 0,
            };
            // Cost text is converted by the caller's reader only when costs are sent.
            if (withCost) item["unit_cost"] = read(l.Cost);
            if (l.HasSerial) item["serials"] = Numbers(l);
            return item;
        }).ToArray()),
    };

    public static string? ValidateTake(string storeId, IReadOnlyList<DocLine> lines)
    {
        if (storeId.Length == 0) return "stock.err.stores";
        if (lines.Count == 0) return "stock.err.lines";
        // Zero is allowed here: a take can record a product found absent.
        return lines.Any(l => l.Count < 0) ? "stock.err.qty" : null;
    }

    public static JsonObject Take(string storeId, string name, string date, string note, IReadOnlyList<DocLine> lines) =>
        new()
        {
            ["store_id"] = storeId,
            ["name"] = name.Trim(),
            ["date"] = date,
            ["note"] = note.Trim(),
            ["items"] = new JsonArray(lines.Select(l => new JsonObject
            {
                ["product_id"] = l.ProductId,
                ["variant_id"] = l.VariantId,
                ["name"] = l.Name,
                ["counted_qty"] = l.Count,
            }).ToArray()),
        };

    public static JsonObject Counts(IEnumerable<DocLine> lines) => new()
    {
        ["items"] = new JsonArray(lines.Select(l => new JsonObject { ["id"] = l.ItemId, ["counted_qty"] = l.Count }).ToArray()),
    };

    /// <summary>One item of a stock count with its counted quantity,
    /// and what the book held when the count was taken.</summary>
    public static DocLine TakeItem(JsonObject i) => new()
    {
        ItemId = Json.Str(i, "id"),
        ProductId = Json.Str(i, "product_id"),
        VariantId = Json.Str(i, "variant_id"),
        Name = Json.Str(i, "name"),
        HasSerial = Json.Bool(i, "has_serial"),
        Recorded = Json.Num(i, "on_hand"),
        Qty = Counting.Plain(Json.Num(i, "counted_qty")),
    };

    /// <summary>One row of current stock with its catalogue columns,
    /// counted so far as "0".</summary>
    public static DocLine StockLine(JsonObject s) => new()
    {
        ProductId = Json.Str(s, "product_id"),
        VariantId = Json.Str(s, "variant_id"),
        Name = Json.Str(s, "name"),
        Code = Json.Str(s, "code"),
        Unit = Json.Str(s, "unit"),
        Recorded = Json.Num(s, "qty"),
        Qty = "0",
    };
}
