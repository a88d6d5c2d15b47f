/*
 * Shows a finished sale while a one-second timer counts down from three and then starts a fresh
 * sale through the owning PosViewModel. The constructor starts both the countdown and the
 * automatic print, and the print is not awaited. Stay stops the countdown. Print also stops it and
 * then reprints. Printing and Printed drive PrintState, and Countdown and Counting drive
 * NextLabel.
 */
using System.Threading.Tasks;
using Avalonia.Threading;
using Lorbenia.Core.Pos;
using Lorbenia.Core.Text;
using Lorbenia.Desktop.Infrastructure;
using static Lorbenia.Desktop.Infrastructure.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Lorbenia.Desktop.ViewModels;

/// <summary>The paid sheet: change, a countdown to the next receipt, Print
/// in reach, and which auto-prints actually fired. Stay to read the change
/// without being rushed.</summary>
public sealed partial class DoneSheet : ObservableObject
{
    public Receipt Receipt { get; }
    public bool Offline { get; }
    private readonly PosViewModel pos;
    private readonly DispatcherTimer timer = new() { Interval = System.TimeSpan.FromSeconds(1) };

    public DoneSheet(PosViewModel pos, Receipt receipt, bool offline, bool cash)
    {
        this.pos = pos;
        Receipt = receipt;
        Offline = offline;
        // The value is decremented before the check, so a countdown starting at 3 calls Next on
        // the third tick, about three seconds after the sheet opens.
        timer.Tick += (_, _) => { if (--Countdown <= 0) Next(); };
        timer.Start();
        // Discarded rather than awaited, so the sheet and its countdown appear while the
        // after-sale printing is still running.
        _ = AutoPrint(cash);
    }

    public string Total => Fmt.Money(Receipt.Total);
    public string Change => Fmt.Money(Receipt.Change);
    public bool HasChange => Receipt.Change > 0;
    public string NoRef => Receipt.NoRef;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(NextLabel))]
    private int countdown = 3;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(NextLabel))]
    private bool counting = true;
    public string NextLabel => Counting ? L.T("pos.next.in", Countdown) : L.T("pos.next");

    [ObservableProperty, NotifyPropertyChangedFor(nameof(PrintState))]
    private bool printing;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PrintState))]
    private bool printed;
    public string PrintState => Printing ? L.T("pos.printing")
        : Printed ? L.T("pos.printed") : "";

    private async Task AutoPrint(bool cash)
    {
        // The hold is released when the method returns, so it covers the whole awaited print.
        using var _ = Services.Updater.Hold();
        // Printing is only shown when auto-printing is configured, and Printed takes AfterSale's
        // result, so the sheet reports whether an auto-print actually fired.
        Printing = Devices.AutoPrints;
        Printed = await Devices.AfterSale(Receipt, cash);
        Printing = false;
    }

    [RelayCommand]
    private void Stay()
    {
        timer.Stop();
        Counting = false;
    }

    [RelayCommand]
    private async Task Print()
    {
        // The countdown is stopped first so the sheet is not swapped out for a new sale while the
        // reprint runs.
        Stay();
        using var _ = Services.Updater.Hold();
        Printing = true;
        Printed = await Devices.Print(Receipt, false);
        Printing = false;
    }

    /// <summary>Leave the sheet for a fresh sale, but only while this
    /// sheet is still the one shown.</summary>
    [RelayCommand]
    private void Next()
    {
        timer.Stop();
        // The POS may already show a different sheet by now, and this check stops a stale sheet
        // from starting another new sale.
        if (pos.Sheet == this) pos.NewSale();
    }
}
