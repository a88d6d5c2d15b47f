using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lorbenia.Core.Net;
using Lorbenia.Core.Shell;
using Lorbenia.Core.Text;
using System;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Velopack;
using Velopack.Sources;

namespace Lorbenia.Desktop.Infrastructure;

/// <summary>In-app self-update: a half-hourly background check of the release feed plus a blocking overlay when the installed build is below the released minimum. Portable only.</summary>
public sealed partial class Updater : ObservableObject
{
    // Channel baked into the assembly metadata at build time; stable when absent.
    public static string Compiled { get; } =
        typeof(Updater).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "LorbeniaChannel")?.Value ?? "stable";

    private readonly Avalonia.Threading.DispatcherTimer timer = new() { Interval = TimeSpan.FromMinutes(30) };

    /// <summary>
    /// Any stored flag other than "beta" resolves to stable. With no flag stored, the build's
    /// compiled channel decides.
    /// </summary>
    public static string Channel => Services.Settings.Flag("update_channel", Compiled) == "beta" ? "beta" : "stable";

    /// <summary>Store product id baked at build time.</summary>
    private static string StoreId { get; } =
        typeof(Updater).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "LorbeniaStoreId")?.Value ?? "";

    public static bool Store => StoreBuild.Packaged;

    public static string Version { get; } =
        typeof(Updater).Assembly.GetName().Version?.ToString(3) ?? "";

    private UpdateInfo? pending;

    [ObservableProperty] private bool ready;
    [ObservableProperty] private string status = "";
    /// <summary>Bar is indeterminate until the download reports a percentage — once it starts, a filling bar is the honest progress indicator.</summary>
    public bool Indeterminate => Busy && Progress <= 0;
    [ObservableProperty] private bool busy;
    [ObservableProperty] private double progress;

    // Below the minimum the whole UI is covered. Holds let the cashier's printer/camera modals stay reachable.
    [ObservableProperty] private bool blocked;
    [ObservableProperty] private string required = "";
    /// <summary>UpdateNow leaves no message otherwise, so the retry reads as dead.</summary>
    [ObservableProperty] private bool failed;
    public string ActionText => L.T(Failed ? "update.required.retry" : "update.required.now");

    private bool outdated;
    private long probed;

    /// <summary>Counted rather than bool, so a second holder does not lift the overlay when the first one releases.</summary>
    public bool Holding => holds > 0;
    private int holds;

    public Updater()
    {
        // Gate runs before Check, so the overlay reflects the feed's minimum even when Check
        // returns early because it is Busy or Ready.
        timer.Tick += async (_, _) => { await Gate(); await Check(false); };
        if (Store) Status = L.T("update.store");
    }

    /// <summary>
    /// Indeterminate is computed from Busy and Progress, so a change to either must raise its
    /// notification.
    /// </summary>
    partial void OnBusyChanged(bool value) => OnPropertyChanged(nameof(Indeterminate));

    partial void OnProgressChanged(double value) => OnPropertyChanged(nameof(Indeterminate));

    partial void OnFailedChanged(bool value) => OnPropertyChanged(nameof(ActionText));

    public async Task Signal() { if (!Store) { await Gate(); await Check(false); } }

    public void Start()
    {
        // Store builds never start the timer or the delayed check. Only Check(true) does anything
        // there, and it opens the Store page.
        if (Store) return;
        timer.Start();
        // Not awaited. The minimum is probed at once while the first update check waits.
        _ = Gate();
        // ContinueWith runs off the UI thread. Check is posted back because it sets bound
        // properties.
        _ = Task.Delay(TimeSpan.FromSeconds(20)).ContinueWith(_ => Avalonia.Threading.Dispatcher.UIThread.Post(async () => await Check(false)));
    }

    /// <summary>Re-probes the released minimum, at most once a minute.</summary>
    public System.Threading.Tasks.Task Recheck()
    {
        if (Store) return System.Threading.Tasks.Task.CompletedTask;
        var now = Environment.TickCount64;
        // TickCount64 is in milliseconds. If the last probe was at 100,000, calls before 160,000
        // return without contacting the feed.
        if (now - probed < 60_000) return System.Threading.Tasks.Task.CompletedTask;
        probed = now;
        return Gate();
    }

    /// <summary>Keeps the overlay down until the returned handle is disposed.</summary>
    public IDisposable Hold()
    {
        // Counted before Reveal, so the overlay drops as soon as the hold is taken.
        holds++;
        Reveal();
        return new Release(this);
    }

    private sealed class Release(Updater owner) : IDisposable
    {
        private bool done;

        public void Dispose()
        {
            // A second Dispose of the same handle must not decrement again, or another holder's
            // hold would be lost.
            if (done) return;
            done = true;
            owner.holds--;
            owner.Reveal();
        }
    }

    /// <summary>
    /// The overlay shows only while the build is below the minimum and nothing holds it down.
    /// </summary>
    private void Reveal() => Blocked = outdated && holds == 0;

    private async Task Gate()
    {
        JsonObject feed;
        try { feed = await Services.Api.Get("/public/desktop/releases"); }
        catch (ApiException)
        {
            // Offline or the feed is down: never gate users on a check the shell could not make.
            outdated = false; Reveal(); return;
        }
        var min = ReleaseMinimum.Target(feed, Channel);
        Required = L.T("update.required.body", Version, min);
        outdated = ReleaseMinimum.Below(Version, min);
        Reveal();
    }

    [RelayCommand]
    private async Task UpdateNow()
    {
        Failed = false;
        // With nothing downloaded yet, a Check runs first. If that Check is skipped because one is
        // already running, Busy stays true and no failure is shown.
        if (!Ready) await Check(false);
        if (Ready) await Apply();
        else if (!Busy)
        {
            // A Check that resolves to "nothing to download" lands back here, and without a message the retry read as dead.
            Failed = true;
            Status = L.T("update.failed");
        }
    }

    private static async Task<UpdateManager?> Manager()
    {
        var feed = await Services.Api.Get("/public/desktop/releases");
        var url = Json.Str(feed, "base_url");
        if (url.Length == 0) return null;
        var mgr = new UpdateManager(new SimpleWebSource(url, timeout: 30),
            // AllowVersionDowngrade: a newer (pre-release) build must be able to step back down to stable.
            new UpdateOptions { AllowVersionDowngrade = true, ExplicitChannel = Channel });
        // Outside an installed copy there is no updater. Check then reports update.dev.
        return mgr.IsInstalled ? mgr : null; // "update: skip dev builds"
    }

    public async Task Check(bool loud)
    {
        if (Store)
        {
            // The running shell can't be replaced from here (the Store swaps its files from outside), so the button sends them to the Store page.
            if (loud && !StoreBuild.OpenPage(StoreId)) Services.Toasts.Error(L.T("update.store.failed"));
            return;
        }
        if (Busy || Ready) return; // One download at a time: the timer must not fire into a running Check, and a downloaded update needs ApplyUpdatesAndRestart, not another CheckForUpdatesAsync.
        // Progress starts at 0, so Indeterminate stays true until the first reported percentage.
        Busy = true; Progress = 0;
        try
        {
            var mgr = await Manager();
            if (mgr == null) { Status = L.T("update.dev"); return; }
            var info = await mgr.CheckForUpdatesAsync();
            if (info == null) { Status = L.T("update.latest", Version); if (loud) Services.Toasts.Success(Status); return; }
            Status = L.T("update.downloading", info.TargetFullRelease.Version);
            // The progress callback is posted to the UI thread before it touches the bound
            // Progress.
            await mgr.DownloadUpdatesAsync(info, p => Avalonia.Threading.Dispatcher.UIThread.Post(() => Progress = p));
            // With Ready set, later Checks return at once until Switch clears it or the apply
            // restarts the app.
            pending = info; Ready = true;
            Status = L.T("update.ready", info.TargetFullRelease.Version);
            Services.Toasts.Show(L.T("update.title"), Status, "info");
        }
        catch (Exception e) when (e is ApiException or HttpRequestException or System.IO.IOException or InvalidOperationException or TaskCanceledException)
        {
            Status = L.T("update.failed");
            Failed = true;
            Log.Write("update", e.Message);
            // Transient network failures and server-side faults stay out of crash reports; everything else is kept.
            if (e is not (HttpRequestException or TaskCanceledException or ApiException { Status: >= 500 or 0 }))
                Crashes.Warn("update", "update failed " + e.GetType().Name);
        }
        finally { Busy = false; }
    }

    /// <summary>Persist the channel, drop the stale pending release (it was resolved under the old channel) and re-check under the new one.</summary>
    public async Task Switch(string channel)
    {
        // Ignored while a check is running. Picking the current channel changes nothing.
        if (Busy || channel == Channel) return;
        Services.Settings.SetFlag("update_channel", channel);
        // Ready must be cleared, or the Check below would return immediately.
        Ready = false; pending = null;
        await Check(true);
    }

    /// <summary>Applies then restarts into the new version; a failed apply must not pin the overlay to a restart that never comes.</summary>
    public async Task Apply()
    {
        // Nothing is applied unless a download has completed.
        if (pending == null) return;
        var mgr = await Manager();
        if (mgr == null) return;
        // Raised before the restart and lowered only when the apply throws one of the caught
        // exceptions.
        App.Quitting = true;
        try
        {
            mgr.ApplyUpdatesAndRestart(pending);
        }
        catch (Exception e) when (e is System.IO.IOException or InvalidOperationException or Win32Exception)
        {
            App.Quitting = false;
            Status = L.T("update.failed");
            Failed = true;
            Log.Write("update", e.Message);
            Crashes.Warn("update", "update failed " + e.GetType().Name);
        }
    }
}
