/*
 * View models for the point-of-sale sheets: overriding a cart line's price with a reason,
 * searching for and picking a customer, checking, selling or topping up gift cards, and editing
 * the order note. Each sheet keeps the PosViewModel passed to its constructor and writes its
 * result back only through that object's methods. Amounts are entered as text and parsed into
 * minor units through the settings service.
 */
using System.Collections.ObjectModel;
using Lorbenia.Core.Pos;
using Lorbenia.Core.Text;
using Lorbenia.Desktop.Infrastructure;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Lorbenia.Desktop.ViewModels;

public sealed partial class PriceSheet : ObservableObject
{
    /// <summary>
    /// Id of the free-text reason choice; IsOther is true while the selected reason equals it.
    /// </summary>
    private const string Other = "other";
    public static readonly string[] Reasons =
        ["Grosir Khusus", "Permintaan Khusus", "Penjualan Khusus", "Koreksi sementara"];
    private readonly PosViewModel pos;
    private readonly CartLine line;
    private string reason;
    [ObservableProperty] public partial string Amount { get; set; }
    [ObservableProperty] public partial string OtherText { get; set; }
    [ObservableProperty] public partial string Error { get; set; } = "";
    [ObservableProperty] public partial IReadOnlyList<UnitChoice> Choices { get; set; } = [];
    public string Title => line.Name;
    public string Normal => L.T("price.normal", Fmt.Money(Packing.Sell(line.BaseUnit, line.F, line.UnitPrice)));
    public bool IsOther => reason == Other;

    public PriceSheet(PosViewModel pos, CartLine line)
    {
        this.pos = pos;
        this.line = line;
        // A stored reason that is not one of the presets is treated as free text: it goes into
        // OtherText and the Other choice is selected. An empty reason selects nothing.
        var isOther = line.PriceReason.Length > 0 && !Reasons.Contains(line.PriceReason);
        reason = isOther ? Other : line.PriceReason;
        OtherText = isOther ? line.PriceReason : "";
        // Shows the manual price if one is set, otherwise the packing sell price, converted from
        // minor units; for example, 150000 becomes 1500.
        Amount = Services.Settings.Number(
            (line.ManualPrice ?? Packing.Sell(line.BaseUnit, line.F, line.UnitPrice)) / 100m);
        Choices = Pick();
    }

    private IReadOnlyList<UnitChoice> Pick()
    {
        var list = new List<UnitChoice>();
        // Each preset's id is its own text, and its label is looked up by position (price.reason0
        // to price.reason3), so the order of Reasons must match those keys.
        list.AddRange(Reasons.Select((r, i) => new UnitChoice(r, L.T($"price.reason{i}"), r == reason)));
        list.Add(new UnitChoice(Other, L.T("price.other"), reason == Other));
        return list;
    }

    [RelayCommand]
    private void PickReason(string id)
    {
        // Choices is rebuilt so the selected flags follow the new reason. IsOther is raised by
        // hand because reason is a plain field.
        reason = id;
        Choices = Pick();
        OnPropertyChanged(nameof(IsOther));
    }

    [RelayCommand]
    private void Save()
    {
        // The note is the trimmed free text or the preset reason. Saving is blocked while it is
        // empty.
        var note = reason == Other ? OtherText.Trim() : reason;
        if (note.Length == 0)
        {
            Error = L.T("price.err.reason");
            return;
        }

        long minor;
        try
        {
            minor = Services.Settings.ParseMinor(Amount);
        }
        catch (Exception e) when (e is FormatException or OverflowException)
        {
            Error = L.T("pos.err.amount");
            return;
        }

        // Zero is accepted as a price; only negative values are rejected.
        if (minor < 0) { Error = L.T("pos.err.amount"); return; }
        // Replaces the line identified by its original Key and cuts the reason to at most 120
        // characters.
        pos.Update(line with
        {
            ManualPrice = minor,
            PriceReason = note.Length > 120 ? note[..120] : note
        }, line.Key);
    }

    /// <summary>
    /// Drops the override so the line falls back to its computed sell price.
    /// </summary>
    [RelayCommand]
    private void Reset() =>
        pos.Update(line with { ManualPrice = null, PriceReason = "" }, line.Key);
}

public sealed partial class CustomerSheet : ObservableObject
{
    private readonly PosViewModel pos;
    private CancellationTokenSource? pending;
    public ObservableCollection<CustomerRow> Results { get; } = [];
    [ObservableProperty] public partial string Search { get; set; } = "";
    [ObservableProperty] public partial bool Busy { get; set; }

    public CustomerSheet(PosViewModel pos)
    {
        this.pos = pos;
        // Starts an unfiltered search so the list is filled when the sheet opens.
        _ = Find("");
    }

    partial void OnSearchChanged(string value) => _ = Find(value);

    private async Task Find(string value)
    {
        // Debounce: each keystroke cancels the previous search's token and waits 250 ms, so only
        // the latest text runs a query.
        pending?.Cancel();
        var gate = pending = new();
        await Task.Delay(250);
        if (gate.IsCancellationRequested) return;
        Busy = true;
        var rows = await pos.Customers(value.Trim());
        // Checked again after the query, so a slower, older search cannot replace newer results.
        if (gate.IsCancellationRequested) return;
        Results.Clear();
        foreach (var row in rows) Results.Add(row);
        Busy = false;
    }

    [RelayCommand]
    private void Pick(CustomerRow row) => pos.SetCustomer(row);

    /// <summary>
    /// A null customer means a walk-in sale.
    /// </summary>
    [RelayCommand]
    private void WalkIn() => pos.SetCustomer(null);
}

public sealed partial class GiftSheet : ObservableObject
{
    private readonly PosViewModel pos;
    /// <summary>
    /// The button reads as a top-up when a card code has been entered, and as a sale when it is
    /// blank.
    /// </summary>
    public string SellText => L.T(Code.Trim().Length > 0 ? "pos.gift.topup" : "pos.gift.sell");
    public IReadOnlyList<PayMethod> Methods { get; } =
    [
        new PayMethod("cash", L.T("pay.cash"), "CircleDollar"),
        new PayMethod("card", L.T("pay.card"), "CreditCard"),
        new PayMethod("bank_transfer", L.T("pay.transfer"), "Bank"),
        new PayMethod("qris", L.T("pay.qris"), "QrCode"),
        new PayMethod("digital_wallet", L.T("pay.digital_wallet"), "Wallet"),
        new PayMethod("cheque", L.T("pay.cheque"), "Receipt")
    ];
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SellText))]
    public partial string Code { get; set; } = "";
    [ObservableProperty] public partial string Amount { get; set; } = "";
    [ObservableProperty] public partial PayMethod Method { get; set; }
    [ObservableProperty] public partial string Info { get; set; } = "";
    [ObservableProperty] public partial string Error { get; set; } = "";
    [ObservableProperty] public partial bool Busy { get; set; }

    public GiftSheet(PosViewModel pos)
    {
        this.pos = pos;
        Method = Methods[0];
    }

    [RelayCommand]
    private async Task Check()
    {
        Error = ""; Info = "";
        var (balance, resolved, err) = await pos.LookupGiftCardAsync(Code);
        if (err.Length > 0) { Error = err; return; }
        // Replaces the typed code with the number the lookup resolved.
        Code = resolved;
        Info = L.T("pos.gift.balance", Fmt.Money(balance));
    }

    [RelayCommand]
    private async Task Sell()
    {
        Error = ""; Info = "";
        long amount;
        try { amount = Services.Settings.ParseMinor(Amount); }
        catch (Exception e) when (e is FormatException or OverflowException) { amount = 0; }
        // Amounts that fail to parse, and amounts of zero or less, end the command without showing
        // an error.
        if (amount <= 0) return;
        Busy = true;
        var (number, balance, sold, err) = await pos.LoadGiftCardAsync(Code.Trim(), amount, Method.Id);
        Busy = false;
        if (err.Length > 0) { Error = err; return; }
        // Shows the card number that was issued or loaded and clears the amount. The sold flag
        // chooses between the sale and top-up messages.
        Code = number;
        Amount = "";
        Info = L.T(sold ? "pos.gift.sold" : "pos.gift.toppedup", number, Fmt.Money(balance));
    }
}

public sealed partial class NoteSheet : ObservableObject
{
    private PosViewModel pos;

    public NoteSheet(PosViewModel pos)
    {
        this.pos = pos;
        // Starts from the order's current note.
        Text = this.pos.Note;
    }

    [ObservableProperty] public partial string Text { get; set; }

    [RelayCommand]
    private void Save() =>
        pos.SetNote(Text);
}
