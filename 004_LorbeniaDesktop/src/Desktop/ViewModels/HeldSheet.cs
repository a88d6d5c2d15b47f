using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lorbenia.Desktop.Infrastructure;
using Lorbenia.Core.Pos;
using Lorbenia.Core.Text;

namespace Lorbenia.Desktop.ViewModels;

/// <summary>One parked order, as the sheet lists it.</summary>
public sealed record HeldRow(HeldOrder Order, string Title, string Detail, string Total);

/// <summary>
/// Recall a parked order. There are usually few; a list is simpler than a search,
/// and the cashier can tell them apart by who they were for and when.
/// </summary>
public sealed partial class HeldSheet : ObservableObject
{
    PosViewModel pos;
    public IReadOnlyList<HeldRow> Orders { get; }

    public HeldSheet(PosViewModel pos, IReadOnlyList<HeldOrder> orders)
    {
        this.pos = pos;
        List<HeldRow> rows = new();
        // The title falls back to walk-in. At is Unix milliseconds, shown as local hours and
        // minutes. The total is each line's rounded base price times quantity, less its discount.
        rows.AddRange(orders.Select(o => new HeldRow(
            o,
            o.Customer?.Name ?? L.T("pos.walkin"),
            DateTimeOffset.FromUnixTimeMilliseconds(o.At).ToLocalTime().ToString("HH:mm", Fmt.Culture)
                + " · " + L.T("pos.count", Fmt.Qty(o.Lines.Sum(l => l.Qty))),
            Fmt.Money(o.Lines.Sum(l => Pricing.GoRound(l.BaseUnit * l.Qty) - l.Discount)))));
        // Rows are built once, so later changes to held orders show only when the sheet is
        // rebuilt.
        Orders = [.. rows];
    }

    [RelayCommand] void Recall(HeldRow row) => pos.Recall(row.Order);
    [RelayCommand] void Drop(HeldRow row) => pos.Drop(row.Order);
}
