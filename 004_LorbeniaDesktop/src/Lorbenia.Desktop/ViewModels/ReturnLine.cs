using System.Collections.Generic;
using System.Linq;
using Lorbenia.Core.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Lorbenia.Desktop.ViewModels;

/// <summary>
/// One serial of a returned line, and whether the cashier takes it back.
/// </summary>
public sealed partial class ReturnSerial : ObservableObject
{
    private readonly ReturnLine line;

    /// <summary>
    /// The serial of a line sold by serial.
    /// </summary>
    public ReturnSerial(ReturnLine line, string number)
    {
        this.line = line;
        Number = number;
    }

    /// <summary>
    /// The serial.
    /// </summary>
    public string Number { get; }

    /// <summary>
    /// Whether this serial is being taken back.
    /// </summary>
    [ObservableProperty]
    private bool on;

    partial void OnOnChanged(bool value)
    {
        // Ticking or unticking a serial resets the line's quantity to the count of ticked serials.
        line.Recount();
    }
}

/// <summary>
/// One line of a sale being returned: what was sold, what is still left
/// to hand back, and the quantity being handed back now.
/// </summary>
public sealed partial class ReturnLine : ObservableObject
{
    private readonly SalesViewModel owner;
    private readonly double sold;

    /// <summary>
    /// A line of a sale, with what it was sold for and what of it is
    /// still left to hand back.
    /// </summary>
    public ReturnLine(
        SalesViewModel owner,
        string id,
        string name,
        double sold,
        double remaining,
        IReadOnlyList<string>? numbers = null)
    {
        this.owner = owner;
        this.sold = sold;
        Id = id;
        Name = name;
        Remaining = remaining;
        // Each serial keeps this line so that a toggle can recount it. All serials start unticked,
        // which matches the starting quantity of zero.
        Serials = [.. (numbers ?? []).Select(n => new ReturnSerial(this, n))];
    }

    /// <summary>
    /// The serials sold with the line, empty when it was not sold by
    /// serial.
    /// </summary>
    public IReadOnlyList<ReturnSerial> Serials { get; }

    /// <summary>
    /// Whether the line was sold by serial: its quantity is the number of
    /// serials ticked, not a number typed in.
    /// </summary>
    public bool Numbered => Serials.Count > 0;

    /// <summary>
    /// Whether the quantity on the line may be changed by hand.
    /// </summary>
    public bool Free => Serials.Count == 0;

    /// <summary>
    /// The serials being taken back.
    /// </summary>
    public IEnumerable<string> Chosen =>
        Serials.Where(s => s.On).Select(s => s.Number);

    internal void Recount()
    {
        Qty = Serials.Count(s => s.On);
    }

    /// <summary>
    /// The catalog item.
    /// </summary>
    public string Id { get; }

    /// <summary>
    /// The item's name when the line was sold.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// How much of the line can still be returned.
    /// </summary>
    public double Remaining { get; }

    /// <summary>
    /// "3 left of 5": what can still be handed back and what was sold.
    /// </summary>
    public string Caption =>
        L.T("sales.return.left", Text(Remaining), Text(sold));

    /// <summary>
    /// The quantity to hand back, as text.
    /// </summary>
    public string QtyText => Text(Qty);

    /// <summary>
    /// Whether anything of the line is being returned.
    /// </summary>
    public bool Picked => Qty > 0;

    /// <summary>
    /// Shows up to three decimals with trailing zeros dropped and the current culture's separator:
    /// 2.5 shows as "2.5", 3 as "3".
    /// </summary>
    private static string Text(double value) =>
        value.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// How much of the line is being handed back.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(QtyText), nameof(Picked))]
    private double qty;

    [RelayCommand]
    private void More() => Qty = System.Math.Min(Remaining, System.Math.Round(Qty + 1, 3));

    [RelayCommand]
    private void Less() => Qty = System.Math.Max(0, System.Math.Round(Qty - 1, 3));

    /// <summary>
    /// Every change, whether stepped or recounted from serials, tells the owning sale.
    /// </summary>
    partial void OnQtyChanged(double value) => owner.ReturnChanged();
}
