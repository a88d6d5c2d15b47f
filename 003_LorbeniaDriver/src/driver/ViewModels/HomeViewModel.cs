using System.Collections.ObjectModel;

using Avalonia.Threading;

using Lorbenia.Core.Shell;
using Lorbenia.Core.Text;
using Lorbenia.Driver.Services;
using Lorbenia.Hardware;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Lorbenia.Driver.ViewModels;

/// <summary>
///
/// One printer's line on the home screen. A printer is either not given,
/// ready, asking for someone, or in between.
/// </summary>
/// <param name="title">
/// A translated function name.
/// </param>
/// <param name="target">
/// The address read out, as the shop typed it.
/// </param>
/// <param name="state">
/// One word.
/// </param>
/// <param name="ok">
/// Ready.
/// </param>
/// <param name="bad">
/// Asking for someone.
/// </param>
public sealed class StatusRow(
    string title, string target, string state, bool ok, bool bad)
{
    /// <summary>
    /// Printer function.
    /// </summary>
    public string Title { get; } = title;

    /// <summary>
    /// Network address.
    /// </summary>
    public string Target { get; } = target;

    /// <summary>
    /// The computer's state word.
    /// </summary>
    public string State { get; } = state;

    /// <summary>
    /// Ready.
    /// </summary>
    public bool Ok { get; } = ok;

    /// <summary>
    /// Asking for someone.
    /// </summary>
    public bool Bad { get; } = bad;
}

/// <summary>
///
/// Builds rows from the computer's own settings and the last answer each
/// printer gave on its own.
/// </summary>
public static class Rows
{
    /// <summary>
    ///
    /// A row for one function.
    /// </summary>
    /// <param name="function">
    /// A printer function.
    /// </param>
    /// <returns>
    /// The row.
    /// </returns>
    public static StatusRow For(string function)
    {
        PrinterConfig given = Hub.Settings.Printer(function);
        string title = L.T("driver.fn." + function);
        // A function with no transport gets an empty target and is neither ready nor asking for
        // someone.
        if (PrinterConfig.Transport(given) is null)
        {
            return new StatusRow(
                title, "", L.T("driver.state.none"), false, false);
        }

        // A function that has no answer yet reads as Unknown, which is neither ready nor bad.
        PrinterState state = Hub.Print.States.GetValueOrDefault(
            function, PrinterState.Unknown);

        string target = (given.Kind == "network" ? "LAN " : "") + given.Target;

        // The state key is the lowercased enum name, so Ready becomes "driver.state.ready".
        return new StatusRow(
            title,
            target,
            L.T("driver.state." + state.ToString().ToLowerInvariant()),

            state == PrinterState.Ready,
            state is PrinterState.Missing or PrinterState.Off or PrinterState.Error);
    }
}

/// <summary>
///
/// The home screen: pairing, the printers, and the little that can go wrong.
/// </summary>
public sealed partial class HomeViewModel : ViewModelBase
{
    private bool confirming;

    /// <summary>
    /// One row per printer function.
    /// </summary>
    public ObservableCollection<StatusRow> Printers { get; } = [];

    /// <summary>
    /// Already claimed by a workspace.
    /// </summary>
    [ObservableProperty]
    private bool paired;

    /// <summary>
    /// The link's state in words.
    /// </summary>
    [ObservableProperty]
    private string linkText = "";

    /// <summary>
    /// The link is active.
    /// </summary>
    [ObservableProperty]
    private bool linkOk;

    /// <summary>
    /// The link was revoked or has gone stale.
    /// </summary>
    [ObservableProperty]
    private bool linkBad;

    /// <summary>
    /// The workspace the link is claimed by.
    /// </summary>
    [ObservableProperty]
    private string tenant = "";

    /// <summary>
    /// The agent's local address, or why it stopped.
    /// </summary>
    [ObservableProperty]
    private string agent = "";

    /// <summary>
    /// The agent is running.
    /// </summary>
    [ObservableProperty]
    private bool agentOk;

    /// <summary>
    /// The agent's state in words.
    /// </summary>
    [ObservableProperty]
    private string agentState = "";

    /// <summary>
    /// The print queue in words.
    /// </summary>
    [ObservableProperty]
    private string queueText = "";

    /// <summary>
    /// The pairing code, as typed.
    /// </summary>
    [ObservableProperty]
    private string code = "";

    /// <summary>
    /// The name this computer pairs under; the machine's name by default.
    /// </summary>
    [ObservableProperty]
    private string deviceName;

    /// <summary>
    /// Why the last pairing failed.
    /// </summary>
    [ObservableProperty]
    private string error = "";

    /// <summary>
    /// True while a pair or recheck is in flight.
    /// </summary>
    [ObservableProperty]
    private bool busy;

    /// <summary>
    /// The unpair button's label; asks for confirmation after the first tap.
    /// </summary>
    [ObservableProperty]
    private string unpairLabel = "";

    /// <summary>
    /// Set when the local settings or the pairing could not be read.
    /// </summary>
    [ObservableProperty]
    private string notice = "";

    /// <summary>
    ///
    /// One pass over everything, then whenever the hub changes its mind.
    /// </summary>
    public HomeViewModel()
    {
        deviceName = Machine.Name;
        Reload();
        Hub.Link.Changed += Later;
        Hub.Print.StatesChanged += Later;
        Hub.Print.Queue.Changed += Later;
        Hub.Settings.Changed += Later;
    }

    /// <summary>
    /// Whatever thread raises a hub event, Reload is queued to run on the UI thread, where it
    /// changes Printers and the bound properties.
    /// </summary>
    private void Later() =>
        Dispatcher.UIThread.Post(Reload);

    private void Reload()
    {
        ServerLink link = Hub.Link;
        Paired = link.Paired;
        LinkText = L.T("driver.link." + link.State.ToString().ToLowerInvariant());
        LinkOk = link.State == LinkState.Active;
        LinkBad = link.State is LinkState.Revoked or LinkState.Stale;
        Tenant = link.Tenant;
        AgentOk = Hub.Server.Running;
        AgentState = L.T(AgentOk ? "driver.agent.on" : "driver.agent.off");
        // When the agent has stopped, the text gets the port and the error, or an empty string if
        // there is none.
        Agent = Hub.Server.Running
            ? $"127.0.0.1:{Hub.Server.Port}"
            : L.T(
                "driver.agent.stopped",
                Hub.Server.Port,
                Hub.Server.Error ?? "");

        JobQueue queue = Hub.Print.Queue;
        // Failed jobs take precedence over pending ones. With 2 failed and 5 pending, only the
        // failed text shows.
        QueueText = queue.Failed > 0
            ? L.T("driver.queue.failed", queue.Failed)
            : queue.Pending > 0
                ? L.T("driver.queue.pending", queue.Pending)
                : L.T("driver.queue.empty");

        // The rows are rebuilt from scratch in the order of Settings.Functions.
        Printers.Clear();
        foreach (string function in Settings.Functions)
        {
            Printers.Add(Rows.For(function));
        }

        string? load = Hub.Settings.LoadError;
        // Only one notice is shown, and a settings load error takes precedence over an unreadable
        // pairing.
        Notice = load is not null
            ? L.T("driver.settings.corrupt", load)
            : link.PairingError is not null
                ? L.T("driver.pair.unreadable")
                : "";
        // The label follows confirming, so every change to confirming is followed by a Reload.
        UnpairLabel = confirming
            ? L.T("driver.unpair.confirm")
            : L.T("driver.unpair");
    }

    [RelayCommand]
    private async Task Pair()
    {
        // A blank or whitespace-only code does nothing, and so does a tap while another pair or
        // recheck runs.
        if (Code.Trim().Length == 0 || Busy)
        {
            return;
        }

        Busy = true;
        Error = "";
        try
        {
            await Hub.Link.Pair(
                Code,
                DeviceName.Trim().Length > 0 ? DeviceName.Trim() : Machine.Name,
                CancellationToken.None);
            // The code is cleared only on success, so a failed attempt keeps it for another try.
            Code = "";
        }
        catch (PairFailure failure)
        {
            // Other codes map straight to "driver." plus the code. Without the special case,
            // "link.offline" would become "driver.link.offline", a key under the prefix Reload
            // uses for the link's state.
            Error = L.T(
                failure.Code == "link.offline"
                    ? "driver.pair.offline"
                    : "driver." + failure.Code);
        }
        finally
        {
            // Busy is cleared and the screen refreshed even when Pair throws something other than
            // PairFailure; that exception still propagates afterwards.
            Busy = false;
            Reload();
        }
    }

    [RelayCommand]
    private async Task Recheck()
    {
        Busy = true;
        try
        {
            await Hub.Link.Check(CancellationToken.None);
            // This runs only if the link check returned without throwing.
            await Hub.Print.Refresh(CancellationToken.None);
        }
        finally
        {
            // Busy is cleared and the screen refreshed even when either check throws.
            Busy = false;
            Reload();
        }
    }

    [RelayCommand]
    private void Unpair()
    {
        // The first tap only asks; the second one unpairs.
        if (!confirming)
        {
            confirming = true;
            Reload();
            return;
        }

        // Confirming is reset first, so the next unpair asks again.
        confirming = false;
        Hub.Link.Unpair();
        Reload();
    }
}
