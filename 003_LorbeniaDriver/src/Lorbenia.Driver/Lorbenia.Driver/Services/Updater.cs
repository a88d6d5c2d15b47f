using Velopack;
using Velopack.Sources;

namespace Lorbenia.Driver.Services;

/// <summary>Self-update from the release feed on the chosen channel; a downloaded update is applied when the queue is quiet.</summary>
public sealed class Updater(Settings settings, JobQueue queue)
{
    public static string Version { get; } = typeof(Updater).Assembly.GetName().Version?.ToString(3) ?? "";

    private UpdateInfo pending;

    public event Action Changed;

    public string Channel => settings.Config.Channel == "beta" ? "beta" : "stable";
    public bool Ready => pending is not null;
    /// <summary>ready, latest, failed or dev (not an installed copy); empty before the first check.</summary>
    public string Status { get; private set; } = "";

    private UpdateManager Manager() =>
        new(new SimpleWebSource(Core.Net.Endpoint.Base + "public/driver/releases", timeout: 30),
            new UpdateOptions { AllowVersionDowngrade = true, ExplicitChannel = Channel });

    public async Task Check(CancellationToken ct = default)
    {
        if (Ready) return;
        try
        {
            var manager = Manager();
            if (!manager.IsInstalled) { Set("dev"); return; }
            var info = await manager.CheckForUpdatesAsync();
            if (info is null) { Set("latest"); return; }
            await manager.DownloadUpdatesAsync(info, cancelToken: ct);
            pending = info;
            Set("ready");
        }
        catch (Exception e) when (e is HttpRequestException or IOException or InvalidOperationException or TaskCanceledException && !ct.IsCancellationRequested)
        {
            Log.Write("update", e.Message);
            Set("failed");
        }
    }

    /// <summary>Restarts into the downloaded update once nothing has been printed for a while.</summary>
    public void ApplyWhenIdle()
    {
        if (Ready && queue.QuietFor(TimeSpan.FromMinutes(10))) Apply();
    }

    public void Apply()
    {
        if (pending is null) return;
        Log.Write("update", "restarting into " + pending.TargetFullRelease.Version);
        Manager().ApplyUpdatesAndRestart(pending);
    }

    private void Set(string status)
    {
        Status = status;
        Changed?.Invoke();
    }
}
