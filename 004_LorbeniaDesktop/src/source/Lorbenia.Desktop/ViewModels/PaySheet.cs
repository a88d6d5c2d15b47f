/*
 * Drives the payment sheet of a point-of-sale checkout on top of a PosViewModel, whose total,
 * voucher and approval state it reads and re-exposes for binding. It listens to the PosViewModel's
 * PropertyChanged from construction until Leave, and reports the current tender kind back through
 * pos.Tender whenever the method or the split tenders change. Confirm runs the flow: it can first
 * swap a PIN for an approval id, then either starts a QRIS code and polls it or goes straight to
 * Pay, which hands everything to pos.Pay. Remote-approval polling and QRIS polling share one timer
 * field, so starting either one stops the other.
 */
using System.Collections.ObjectModel;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Lorbenia.Desktop.Infrastructure;
using static Lorbenia.Desktop.Infrastructure.Services;
using Lorbenia.Core.Pos;
using Lorbenia.Core.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Lorbenia.Desktop.ViewModels;

/// <summary>
/// How the sale is paid: cash / card / bank_transfer / qris / digital_wallet /
/// cheque / gift_card, vouchers, split bill, and the approval PIN
/// for anything over the cashier's limit.
/// </summary>
public sealed partial class PaySheet : ObservableObject
{
    readonly PosViewModel pos;

    public IReadOnlyList<PayMethod> Methods { get; }
    public IReadOnlyList<string> Quick { get; }
    public bool Split { get; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsCash), nameof(IsGift), nameof(CanPay))]
    PayMethod method;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanPay))] bool busy;

    public ObservableCollection<Tender> Tenders { get; } = new();
    public string Total => Fmt.Money(pos.Total);
    public bool NeedsApproval => pos.NeedsApproval;
    public bool IsCash => Method.Id == "cash";
    public bool IsGift => Method.Id == "gift_card";

    public bool VoucherOn => pos.VoucherOn;
    public string VoucherStatus => pos.VoucherStatus;
    public bool HasVoucherStatus => pos.VoucherStatus.Length > 0;
    public bool HasVoucher => pos.VoucherCode.Length > 0;

    [ObservableProperty] string voucherInput = "";
    [ObservableProperty] string giftCode = "";
    /// <summary>
    /// -1 means no balance has been looked up. It blocks CanPay for a single gift-card payment, and
    /// it makes AddTender's Math.Min produce -1 so no gift tender is added.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanPay))] long giftBalance = -1;
    [ObservableProperty] string giftInfo = "";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ChangeText), nameof(Short), nameof(CanPay))]
    string cash = "";
    [ObservableProperty] string tender = "";
    [ObservableProperty] string pin = "";
    [ObservableProperty] string error = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Waiting))]
    string approvalState = "";
    [ObservableProperty] string approvalId = "";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasQr))] Bitmap? qr;
    [ObservableProperty] string qrStatus = "";

    /// <summary>
    /// The one polling timer shared by Every and Stop. It is null when nothing is polling.
    /// </summary>
    DispatcherTimer? poll;
    /// <summary>
    /// Id of the QRIS charge currently shown. It is empty when no charge is open, and Leave,
    /// Release and Confirm test that emptiness.
    /// </summary>
    string qrisId = "";

    public bool HasTenders => Tenders.Count > 0;
    public bool Waiting => ApprovalState == "pending";
    public bool HasQr => Qr is not null;
    public long TenderSum => Tenders.Sum(t => t.Amount);
    /// <summary>
    /// Clamped at zero. For example, a total of 10000 with 12000 tendered shows 0, not a negative
    /// amount.
    /// </summary>
    public string Remaining => Fmt.Money(Math.Max(0, pos.Total - TenderSum));

    /// <summary>What is on the table: the tendered amount, or the full total when eligible to skip entry.</summary>
    public long Paid => HasTenders ? TenderSum : IsCash ? Parse(Cash) ?? pos.Total : pos.Total;

    /// <summary>Change to give back (cash only — electronic tenders never overpay).</summary>
    public string ChangeText => Fmt.Money(Math.Max(0, Paid - pos.Total));
    /// <summary>
    /// Blank cash input makes Paid fall back to the total, so the sheet is not short. If the cash
    /// input parses to 8000 against a total of 10000, Short is true and CanPay turns false.
    /// </summary>
    public bool Short => Paid < pos.Total;

    /// <summary>
    /// The gift-balance test applies only to a single gift-card payment. Once split tenders exist,
    /// each gift tender was already capped at its balance in AddTender.
    /// </summary>
    public bool CanPay => !Busy && !Short && (!IsGift || HasTenders || GiftBalance >= pos.Total);

    /// <summary>
    /// With split tenders this reports the first non-cash method, so cash plus card gives "card".
    /// Pay picks its kind the opposite way.
    /// </summary>
    string TenderKind() => HasTenders
        ? Tenders.FirstOrDefault(t => t.Method != "cash")?.Method ?? "cash"
        : Method.Id;

    /// <summary>
    /// Blank input gives null, which callers replace with the total or the remaining amount.
    /// Unparseable or overflowing input gives 0, which makes cash Paid 0 and leaves AddTender with
    /// nothing to add.
    /// </summary>
    static long? Parse(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        try { return Settings.ParseMinor(text); }
        catch (Exception e) when (e is FormatException or OverflowException) { return 0; }
    }

    public PaySheet(PosViewModel pos)
    {
        this.pos = pos;
        List<PayMethod> all =
        [
            new("cash", L.T("pay.cash"), "CircleDollar"),
            new("card", L.T("pay.card"), "CreditCard"),
            new("bank_transfer", L.T("pay.transfer"), "Bank"),
            new("qris", L.T("pay.qris"), "QrCode"),
            new("digital_wallet", L.T("pay.digital_wallet"), "Wallet"),
            new("cheque", L.T("pay.cheque"), "Receipt"),
            // Gift cards are sold to customers and redeemed here, so the tender only
            // exists when the cashier can actually scan one. Hidden otherwise rather
            // than offering a method that cannot be completed.
            .. pos.VoucherOn ? new[] { new PayMethod("gift_card", L.T("pay.gift"), "Gift") } : Array.Empty<PayMethod>()
        ];
        Methods = new System.Collections.ObjectModel.ReadOnlyCollection<PayMethod>(all);
        Split = pos.Catalog?.SplitBill == true;
        // Falls back to the first entry, cash, when the configured default payment id matches no
        // listed method.
        method = all.FirstOrDefault(m => m.Id == pos.Cfg.DefaultPayment)
                 ?? all[0];
        List<string> quick = new();
        // Quick amounts are computed once from the total at construction and divided by 100 before
        // formatting. For example, 5000 becomes "50". They do not follow later changes to the
        // total.
        quick.AddRange(CartEngine.QuickCash(pos.Total).Select(v => Settings.Number((decimal)v / 100, 0)));
        Quick = new System.Collections.ObjectModel.ReadOnlyCollection<string>(quick);
        // Leave removes this handler. The sheet must be left that way, or it keeps receiving total
        // and voucher updates.
        pos.PropertyChanged += OnPos;
        // Prime so the provider arms the moment the sheet opens.
        pos.Tender(method.Id);
    }

    private void OnPos(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(PosViewModel.Total)) Refresh(nameof(Total));
        if (e.PropertyName is nameof(PosViewModel.VoucherStatus) or nameof(PosViewModel.VoucherCode))
            Refresh(nameof(VoucherStatus), nameof(HasVoucherStatus), nameof(HasVoucher));
    }

    public void Leave()
    {
        pos.PropertyChanged -= OnPos;
        Stop();
        // While a payment is in flight, the open QRIS is neither cancelled nor cleared and the
        // cart display is not restored.
        if (Busy) return;
        // Runs without waiting for the result. Abandon reports the charge only when CancelQris
        // returns true, which Release treats as already paid.
        if (qrisId.Length > 0) _ = Abandon(qrisId);
        qrisId = "";
        Devices.ShowCart(pos);
    }

    async Task Abandon(string id)
    {
        if (await pos.CancelQris(id))
            Services.Toasts.Error(L.T("pos.qris.orphan.title"), L.T("pos.qris.orphan.body", id));
    }

    /// <summary>
    /// False means the sheet must stay: a payment is in flight or the QRIS
    /// turned out to be paid already and is being recorded.
    /// </summary>
    public async Task<bool> Release()
    {
        Stop();
        ApprovalState = "";
        if (Busy) return false;
        if (qrisId.Length == 0) return true;
        var id = qrisId;
        // A true result means the charge was paid before it could be cancelled. The sale is then
        // recorded against that id, and the sheet stays open.
        if (await pos.CancelQris(id))
        {
            QrStatus = L.T("pos.qris.paid");
            Method = Methods.First(m => m.Id == "qris");
            await Pay(id);
            return false;
        }
        qrisId = "";
        Qr = null;
        Devices.ShowCart(pos);
        return true;
    }

    partial void OnMethodChanged(PayMethod value)
    {
        // Moving away from QRIS with an open charge starts Release without awaiting it. The
        // cancel, and a possible Pay, can still finish after the method has changed.
        if (value.Id != "qris" && qrisId.Length > 0) Release();
        pos.Tender(TenderKind());
        // The Method attribute does not raise these properties, so they are raised here because
        // they depend on IsCash and on the tender kind.
        OnPropertyChanged(nameof(Paid));
        OnPropertyChanged(nameof(ChangeText));
        OnPropertyChanged(nameof(Short));
        OnPropertyChanged(nameof(CanPay));
    }

    [RelayCommand]
    void Pick(PayMethod m) => Method = m;

    [RelayCommand]
    void UseQuick(string value) => Cash = value;

    [RelayCommand]
    async Task ApplyVoucher()
    {
        // An empty error string means the voucher was accepted, so the input is cleared only then.
        Error = await pos.ApplyVoucher(VoucherInput);
        if (Error.Length == 0) VoucherInput = "";
        Refresh(nameof(VoucherStatus), nameof(HasVoucherStatus), nameof(HasVoucher));
    }

    [RelayCommand]
    void RemoveVoucher()
    {
        pos.RemoveVoucher();
        Error = "";
        Refresh(nameof(VoucherStatus), nameof(HasVoucherStatus), nameof(HasVoucher));
    }

    [RelayCommand]
    async Task CheckGift()
    {
        // Reset before the lookup so that CanPay stays false while it runs and after a failed
        // lookup.
        GiftBalance = -1;
        GiftInfo = "";
        var (balance, code, err) = await pos.LookupGiftCardAsync(GiftCode);
        if (err.Length > 0)
        {
            GiftInfo = err;
            return;
        }
        // Takes the code as returned by the lookup in place of the typed text. That returned code
        // is what later goes into the gift tender.
        GiftCode = code;
        GiftBalance = balance;
        // The "short" note appears only without split bill, because with split bill the rest can
        // come from another tender.
        GiftInfo = L.T("pos.gift.balance", Fmt.Money(balance))
                   + (balance < pos.Total && !Split ? " - " + L.T("pos.gift.short") : "");
    }

    [RelayCommand]
    void AddTender()
    {
        // A blank amount takes what is still owed. For example, with a total of 10000 and 3000
        // tendered it adds 7000, or only 5000 for a gift card whose balance is 5000.
        var amount = Parse(Tender) ?? Math.Max(0, pos.Total - TenderSum);
        if (IsGift) amount = Math.Min(amount, GiftBalance);
        if (amount <= 0) return;
        Tenders.Add(new Tender(Method.Id, Method.Label, amount, Fmt.Money(amount), IsGift ? GiftCode : ""));
        // Gift state is cleared so that the next gift tender needs a fresh lookup and cannot reuse
        // a balance already spent.
        if (IsGift)
        {
            GiftBalance = -1;
            GiftCode = "";
            GiftInfo = "";
        }
        Tender = "";
        pos.Tender(TenderKind());
        Refresh(nameof(Total));
    }

    [RelayCommand]
    void RemoveTender(Tender t)
    {
        Tenders.Remove(t);
        pos.Tender(TenderKind());
        Refresh(nameof(Total));
    }

    void Refresh(params string[] extra)
    {
        // These derived properties all depend on Tenders, the total or the cash input, so each
        // refresh raises all of them plus any extra names.
        foreach (var name in new[] { nameof(HasTenders), nameof(TenderSum), nameof(Remaining), nameof(Paid), nameof(ChangeText), nameof(Short), nameof(CanPay) }.Concat(extra))
            OnPropertyChanged(name);
    }

    void Stop()
    {
        poll?.Stop();
        poll = null;
    }

    /// <summary>Runs <paramref name="tick"/> every few seconds for as long as it returns true.</summary>
    void Every(double seconds, Func<Task<bool>> tick)
    {
        // Stops the timer of any earlier poll first, so at most one poll runs at a time.
        Stop();
        poll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
        poll.Tick += async (_, _) =>
        {
            // Stop nulls the field, so a tick already queued after a stop does nothing.
            if (poll is null) return;
            // The timer is paused while the async tick runs, so slow status calls never overlap.
            // It restarts only when the tick asks to continue and the timer has not been stopped
            // meanwhile.
            poll.Stop();
            if (await tick()) poll?.Start();
        };
        poll.Start();
    }

    [RelayCommand]
    async Task RequestRemote()
    {
        Error = "";
        var (id, err) = await pos.RequestApproval();
        if (id is null)
        {
            Error = err ?? "";
            return;
        }
        ApprovalId = id;
        ApprovalState = "pending";
        // Polling stops after five minutes. A state still pending at that point falls into the
        // expired branch below.
        var until = DateTime.UtcNow.AddMinutes(5);
        Every(2, async () =>
        {
            var state = await pos.ApprovalStatus(id);
            if (state == "pending" && DateTime.UtcNow < until) return true;
            ApprovalState = state;
            // Confirm re-checks CanPay and pays, carrying the ApprovalId set above.
            if (state == "approved") await Confirm();
            else Error = L.T("pos.approval." + (state is "rejected" or "expired" ? state : "expired"));
            return false;
        });
    }

    [RelayCommand]
    Task CancelQr() => Release();

    /// <summary>False when QRIS is not offered here, so the sale is recorded without it.</summary>
    async Task<bool> StartQris()
    {
        var (id, text, image, err) = await pos.CreateQris();
        // Returning false lets Confirm record the sale with an empty QRIS reference. Other errors
        // return true, so Confirm stops and shows the error.
        if (err == "qris_unavailable") return false;
        if (id is null)
        {
            Error = err ?? "";
            return true;
        }
        qrisId = id;
        // An image from the server is preferred, otherwise the code is rendered from its text.
        // Null means neither produced a bitmap.
        Qr = image.Length > 0 ? await ImageCache.Load(image, 480) : QrImage.From(text);
        QrStatus = L.T("pos.qris.waiting");
        if (Qr is null) Error = L.T("pos.qris.image_unsupported");
        if (text.Length > 0) Devices.ShowQris(text, pos.Total);
        Every(2.5, async () =>
        {
            var state = await pos.QrisStatus(id);
            // Each status other than pending or paid clears the charge and shows a message keyed
            // by that status.
            if (state == "pending") return true;
            if (state == "paid")
            {
                QrStatus = L.T("pos.qris.paid");
                await Pay(id);
            }
            else
            {
                Error = L.T("pos.qris." + state);
                Qr = null;
                qrisId = "";
            }
            return false;
        });
        return true;
    }

    [RelayCommand]
    async Task Confirm()
    {
        if (!CanPay) return;
        // A PIN is exchanged only when approval is needed, none has been obtained yet, and
        // something was typed.
        if (NeedsApproval && ApprovalId.Length == 0 && Pin.Trim().Length > 0)
        {
            var (id, err) = await pos.ExchangePin(Pin.Trim());
            if (id is null)
            {
                Error = err ?? "";
                return;
            }
            ApprovalId = id;
            Pin = "";
        }
        // QRIS with no split tenders and no open charge first creates a charge, and the sale is
        // recorded later by the poll.
        var awaitingQr = !HasTenders && Method.Id == "qris" && qrisId.Length == 0;
        if (awaitingQr) awaitingQr = await StartQris();
        if (awaitingQr) return;
        await Pay(qrisId);
    }

    async Task Pay(string qrisRef)
    {
        // The hold is disposed when Pay returns, so it covers the whole pos.Pay call.
        using var hold = Services.Updater.Hold();
        Busy = true;
        Error = "";
        // Without split tenders, a gift card is sent as one tender for the full total with its
        // code, and other methods send an empty list.
        List<Tender> tenders = HasTenders
            ? Tenders.ToList()
            : IsGift
                ? new List<Tender>(1) { new Tender("gift_card", Method.Label, pos.Total, "", GiftCode) }
                : new List<Tender>();
        // Unlike TenderKind, this prefers cash whenever any cash tender is present. For example,
        // card plus cash gives "cash".
        var kind = HasTenders
            ? tenders.Any(t => t.Method == "cash") ? "cash" : tenders[0].Method
            : Method.Id;
        var err = await pos.Pay(kind, Paid, tenders, ApprovalId, qrisRef);
        Busy = false;
        if (err is null)
        {
            Stop();
            return;
        }
        Error = err;
        // After a failed payment, the approval id and state are dropped, so the next attempt must
        // obtain approval again.
        ApprovalId = "";
        ApprovalState = "";
        OnPropertyChanged(nameof(NeedsApproval));
    }
}
