using System.Text.Json.Nodes;

using Lorbenia.Core.Net;
using Lorbenia.Desktop.Infrastructure;

namespace Lorbenia.Desktop.ViewModels;

/// <summary>One purchase in the list. Numbers are the server's integers.</summary>
public sealed class PurchaseRow
{
    public PurchaseRow(JsonObject p)
    {
        Id = Json.Str(p, "id");
        NoRef = Json.Str(p, "no_ref");
        // An empty supplier shows the localized placeholder instead of a blank name.
        Supplier = Json.Str(p, "supplier").Length > 0 ? Json.Str(p, "supplier") : Core.Text.L.T("buy.no_supplier");
        string due = Json.Str(p, "due_date");
        // The due part is added only when due_date is non-empty; otherwise Meta is just the date.
        Meta = MoneyIn.Day(Json.Str(p, "date")) +
               (due.Length > 0 ? " · " + Core.Text.L.T("buy.due", MoneyIn.Day(due)) : "");
        Total = Fmt.Money(Json.Long(p, "total"));
        long owed = Core.Purchasing.PurchaseMath.Owed(
            Json.Str(p, "status"), Json.Long(p, "total"),
            Json.Long(p, "returned_total"), Json.Long(p, "paid"));
        // Owed stays empty when nothing is owed (zero or below), which turns HasOwed false and
        // hides the line.
        Owed = owed > 0 ? Core.Text.L.T("buy.owed.line", Fmt.Money(owed)) : "";
        // The badge is worked out from total and paid only; returned_total feeds Owed but not the
        // tag.
        Tag = TagFor(Json.Str(p, "status"), Json.Long(p, "total"), Json.Long(p, "paid"));
    }

    public string Id { get; }
    public string NoRef { get; }
    public string Supplier { get; }
    public string Meta { get; }
    public string Total { get; }
    public string Owed { get; }
    public bool HasOwed => Owed.Length > 0;
    public Tag Tag { get; }

    /// <summary>The status to show: draft and canceled keep their own; a received purchase is
    /// paid, part-paid or returned, so the badge shows what actually happened.</summary>
    public static Tag TagFor(string status, long total, long paid)
    {
        string result = Core.Purchasing.PurchaseMath.Badge(status, total, paid);
        // Any badge missing from Tones gets an empty tone rather than failing.
        return Tag.Of("buy.status.", result, Tones.GetValueOrDefault(result, ""));
    }

    /// <summary>
    /// Keys must match the strings PurchaseMath.Badge returns, or those badges lose their tone.
    /// </summary>
    private static readonly Dictionary<string, string> Tones = new()
    {
        ["received"] = "success", ["paid"] = "accent", ["returned"] = "warning", ["canceled"] = "danger",
    };
}

/// <summary>One purchased line, laid out for the detail page.</summary>
public sealed record PurchaseItemRow(
    string Name, string Qty, string Cost, string Subtotal, string Meta, string Serials)
{
    public bool HasMeta => Meta.Length > 0;
    public bool HasSerials => Serials.Length > 0;
}

/// <summary>One purchase, laid out for showing.</summary>
public sealed class PurchaseDetail
{
    public string Id { get; init; } = "";
    public string NoRef { get; init; } = "";
    public string Status { get; init; } = "";
    public Tag Tag { get; init; } = new("", "");
    public string Supplier { get; init; } = "";
    public string Meta { get; init; } = "";
    public string Note { get; init; } = "";
    public bool HasNote => Note.Length > 0;
    public string Subtotal { get; init; } = "";
    public string OrderTax { get; init; } = "";
    public string Shipping { get; init; } = "";
    public string Discount { get; init; } = "";
    public string Total { get; init; } = "";
    public string Paid { get; init; } = "";
    public string Returned { get; init; } = "";
    public string Owed { get; init; } = "";

    /// <summary>What the supplier is still owed, as an integer, so Pay can default to it and
    /// tell an overpayment apart.</summary>
    public long OwedMinor { get; init; }
    public bool IsDraft => Status == "draft";
    public bool IsReceived => Status == "received";
    /// <summary>
    /// Only a received purchase with something still owed can be paid; drafts and settled purchases
    /// cannot.
    /// </summary>
    public bool CanPay => IsReceived && OwedMinor > 0;
    public bool HasPayments => Payments.Count > 0;
    public IReadOnlyList<CatalogLine> Payments { get; init; } = [];
    public bool HasReturns => Returns.Count > 0;
    public IReadOnlyList<CatalogLine> Returns { get; init; } = [];
    public IReadOnlyList<PurchaseItemRow> Items { get; init; } = [];
}
