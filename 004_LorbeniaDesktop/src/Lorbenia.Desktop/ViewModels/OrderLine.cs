using System.Text.Json.Nodes;
using Lorbenia.Core.Net;
using Lorbenia.Core.Pos;
using Lorbenia.Core.Text;
using Lorbenia.Desktop.Infrastructure;

namespace Lorbenia.Desktop.ViewModels;

/// <summary>One line on an order's "what was ordered" card — what was asked for, and (for serialized) what is still owed on it.</summary>
public sealed record OrderLine(
    string Id,
    string ProductId,
    string VariantId,
    string Name,
    string Qty,
    string Unit,
    string Total,
    IReadOnlyList<string> Mods,
    IReadOnlyList<string> Serials,
    double Pending,
    bool Numbered)
{
    /// <summary>Whether this line is customised.</summary>
    public bool HasMods => Mods.Count > 0;

    /// <summary>Whether this line already carries serial numbers.</summary>
    public bool HasSerials => Serials.Count > 0;

    /// <summary>Whether this line still has units waiting for a serial number.</summary>
    public bool HasPending => Pending > 0;

    /// <summary>The serial numbers on this line, already worded for it. Empty when there are none.</summary>
    public string SerialText => HasSerials ? L.T("pos.serial.line", string.Join(", ", Serials)) : "";

    /// <summary>How many units still wait for a serial, or that none do.</summary>
    public string PendingText => HasPending ? L.T("orders.serial.pending", Fmt.Qty(Pending)) : L.T("orders.serial.done");

    /// <summary>The wording on the button that picks serials for this line.</summary>
    public string PickText => L.T(HasSerials ? "orders.serial.more" : "orders.serial.pick");

    /// <summary>Reads one line of an order as the server sends it.</summary>
    public static OrderLine From(JsonObject l) => new(
        Json.Str(l, "id"),
        Json.Str(l, "product_id"),
        Json.Str(l, "variant_id"),
        Json.Str(l, "name"),
        Json.Str(l, "qty"),
        Fmt.Money(Json.Long(l, "unit_price")),
        Fmt.Money(Json.Long(l, "total")),
        DetailLine.ModsOf(l),
        Lorbenia.Core.Pos.Serials.Read(l, "serials"),
        Json.Num(l, "serials_pending"),
        Json.Bool(l, "has_serial"));
}
