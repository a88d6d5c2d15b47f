using System;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Lorbenia.Core.Net;

namespace Lorbenia.Desktop.ViewModels;

/// <summary>Shared network state for the views that talk to the cloud ledger:
/// offline and busy flags, and the message of the last failed action.</summary>
public abstract partial class OnlineViewModel : ViewModelBase
{
    // CanSave is recomputed from the two flags because the update buttons mean
    // "not offline and not busy".
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSave))]
    private bool offline;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSave))]
    private bool busy;

    // Centralized so each view presents an error consistently.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string error = "";

    public bool CanSave => !Offline && !Busy;
    public bool HasError => Error.Length > 0;

    /// <summary>While the action runs, <b>Busy</b> is on and stays on until it finishes.
    /// Success clears <b>Offline</b> and, unless quiet, the error message. An API failure
    /// takes its offline state from the exception and surfaces its friendly message,
    /// leaving the previous data on screen; quiet callers keep the current message on
    /// success so a timer cannot clear a message from another action.</summary>
    protected async Task<bool> Run(Func<Task> work, bool quiet = false)
    {
        // Set before the work starts, so CanSave is false for the whole call.
        Busy = true;
        try
        {
            await work();
            Offline = false;
            if (!quiet) Error = "";
            return true;
        }
        catch (ApiException ex)
        {
            // Only ApiException is turned into a false result; any other exception propagates to
            // the caller.
            Offline = ex.Offline;
            Error = ex.Friendly;
            return false;
        }
        finally
        {
            // Runs on every exit, including an exception that is not caught here, so Busy never
            // stays on.
            Busy = false;
        }
    }

    /// <summary>Best-effort read a view degrades around instead of failing: it
    /// contributes an empty object when the request fails.</summary>
    protected static async Task<JsonObject> Soft(Func<Task<JsonObject>> get)
    {
        // Only ApiException becomes an empty object; other exceptions still reach the caller.
        try { return await get(); }
        catch (ApiException) { return new JsonObject(); }
    }
}
