/*
 * Holds an unpaid-invoice warning and decides, once a second, whether the cashier should see it.
 * Warnings arrive from session context reads or from the Paid check, and are cleared when the
 * session stage becomes Unbound or Locked. Adopt formats the display fields and then re-evaluates
 * visibility. BillingGate decides visibility from whether a warning exists, the current time, the
 * snooze time and the updater state. Start must be called before the timer begins ticking.
 */
using System;
using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia.Threading;
using Lorbenia.Core.Auth;
using Lorbenia.Core.Net;
using Lorbenia.Core.Shell;
using Lorbenia.Core.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Lorbenia.Desktop.Infrastructure;

/// <summary>
/// The unpaid-invoice warning shown to the cashier.
/// </summary>
public sealed partial class BillingNotice : ObservableObject
{
    private readonly DispatcherTimer tick = new() { Interval = TimeSpan.FromSeconds(1) };
    private BillingWarning? current;
    private DateTimeOffset snoozed = DateTimeOffset.MinValue;

    public BillingNotice()
    {
        tick.Tick += (_, _) => Evaluate();
        // Posted to the UI dispatcher so that Adopt and the bound properties change on the UI
        // thread.
        Services.Session.ContextRead += ctx =>
            Dispatcher.UIThread.Post(() => Adopt(BillingWarning.Parse(ctx)));
        Services.Session.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(Services.Session.Stage)
                && (Services.Session.Stage == Stage.Unbound || Services.Session.Stage == Stage.Locked))
                Dispatcher.UIThread.Post(() => Adopt(null));
        };
    }

    public void Start() => tick.Start();

    /// <summary>Adopt a new warning set. A new send resets the snooze.</summary>
    public void Adopt(BillingWarning? next)
    {
        // A warning whose SetAt differs from the current one, or any warning when none is held,
        // clears the snooze so it can show again at once.
        if (next != null && current?.SetAt != next.SetAt)
            snoozed = DateTimeOffset.MinValue;
        current = next;
        if (next != null)
        {
            Message = next.Message;
            Invoice = L.T("billing.warning.invoice", next.Number);
            // An empty currency on the warning falls back to the session context's currency.
            Amount = Services.Settings.Money(next.Amount, next.Currency.Length > 0 ? next.Currency : Services.Session.Context.Currency);
            Due = next.DueDate.Length > 0 ? L.T("billing.warning.due", next.DueDate) : "";
        }
        Evaluate();
    }

    private void Evaluate()
    {
        var show = BillingGate.Shows(current != null, DateTimeOffset.UtcNow, snoozed,
            Services.Updater.Blocked, Services.Updater.Holding);
        // Returning when nothing changed keeps each tick from wiping Status; Status is cleared
        // only when the notice becomes visible.
        if (show == Visible) return;
        if (show) Status = "";
        Visible = show;
    }

    private static void Open(string url)
    {
        if (BillingGate.Safe(url) && OperatingSystem.IsWindows())
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    [ObservableProperty] bool visible;
    [ObservableProperty] bool busy;
    [ObservableProperty] string status = string.Empty;
    [ObservableProperty] string message = string.Empty;
    [ObservableProperty] string invoice = string.Empty;
    [ObservableProperty] string amount = string.Empty;
    [ObservableProperty] string due = string.Empty;

    [RelayCommand]
    private void Pay() => Open(current?.PayUrl ?? "");

    [RelayCommand]
    private void Dismiss()
    {
        snoozed = BillingGate.SnoozeUntil(DateTimeOffset.UtcNow);
        Evaluate();
    }

    /// <summary>
    /// Ask the cloud, so a payment only sent up means "waiting" rather than "not paid".
    /// </summary>
    [RelayCommand]
    private async Task Paid()
    {
        // Guards against a second check starting while one is still awaiting the API.
        if (Busy) return;
        Busy = true;
        Status = L.T("billing.warning.checking");
        try
        {
            var body = await Services.Api.Post("/billing-warning/check", new JsonObject());
            Adopt(BillingWarning.Parse(body));
            // No active warning gives an empty status; otherwise a pending proof gives the waiting
            // message, and anything else gives the unpaid message.
            Status = BillingGate.StillActive(body)
                ? L.T(BillingGate.ProofPending(body) ? "billing.warning.proof" : "billing.warning.unpaid")
                : "";
        }
        catch (ApiException)
        {
            Status = L.T("billing.warning.error");
        }
        finally
        {
            Busy = false;
        }
    }
}
