/*
 * Builds and holds the driver's shared services. Init creates settings, server link, print
 * service, peripherals, the local agent server and the updater, each given the ones it needs, and
 * then starts the server. In background mode it also turns on autostart once and starts three
 * loops (print queue, watch, upgrade) that share one cancellation source. Shutdown cancels that
 * source before disposing the server and peripherals, and it relies on Init having set them.
 */
using System.Net.Http;
using Lorbenia.Driver.Agent;

namespace Lorbenia.Driver.Services;

// 印刷機を見張って接続を保つ常駐の束ね役。テストは background:false で組み立てだけを使う。
public static class Hub
{
    private static readonly CancellationTokenSource Stop = new();
    public static Settings Settings { get; private set; } = null;
    public static ServerLink Link { get; private set; } = null;
    public static PrintService Print { get; private set; } = null;
    public static Peripherals Peripherals { get; private set; } = null;
    public static AgentServer Server { get; private set; } = null;
    public static Updater Updater { get; private set; } = null;

    // background:false では背景の処理を起動しない。handler は通信の差し込み口。
    public static void Init(int port = AgentApi.Port, bool background = true, HttpMessageHandler handler = null)
    {
        Log.Prune(14);
        Settings = new Settings();
        if (background) Core.Text.L.Start(Store.Directory);
        Core.Text.L.Use(Settings.Config.Language);
        Link = new ServerLink(Settings, new PairingStore(), handler);
        Print = new PrintService(Settings, Link, GdiLabels.Print)
        {
            Logo = Logos.Load,
        };
        Peripherals = new Peripherals(Settings);
        Server = new AgentServer(new AgentApi(Settings, Link, Print, Peripherals), port);
        Updater = new Updater(Settings, Print.Queue);
        Server.Start();
        if (!background) return;
        // 自動起動は本番機だけで、初回に一度だけ有効にする。
        if (!Core.Net.Endpoint.IsDevelopment && !Settings.Config.AutostartAsked)
        {
            Startup.Enabled = true;
            Settings.Update(c => c.AutostartAsked = true);
        }
        Core.Text.L.Refresh(Core.Net.Endpoint.Base, handler);
        // The returned tasks are discarded. Background logs and rethrows, so a failure ends only
        // that loop.
        _ = Background(Print.Queue.Run);
        _ = Background(Watch);
        _ = Background(Upgrade);
    }

    // 終了時に背景の処理を止め、受け口と周辺機器を閉じる。
    public static void Shutdown()
    {
        Stop.Cancel();
        Server.Dispose();
        Peripherals.Dispose();
    }

    // 背景で続くもの(印刷待ち・監視・更新)の失敗はログへ残して投げ直す。
    private static async Task Background(Func<CancellationToken, Task> work)
    {
        try { await work(Stop.Token); }
        catch (OperationCanceledException) { }
        catch (Exception e)
        {
            Log.Write("fatal", e.ToString());
            throw;
        }
    }

    private static async Task Watch(CancellationToken ct)
    {
        int tick = 0;
        while (!ct.IsCancellationRequested)
        {
            await Guarded("watch", async () =>
            {
                await Print.Refresh(ct);
                // While active, Link.Check runs on every 20th 15-second tick (5 minutes);
                // otherwise it runs on every 4th tick (1 minute). Because tick starts at 0, the
                // first pass checks at once.
                if (Link.Paired && tick % (Link.State == LinkState.Active ? 20 : 4) == 0)
                    await Link.Check(ct);
            });
            tick++;
            // Cancellation makes this delay throw, and Background swallows that exception.
            await Task.Delay(TimeSpan.FromSeconds(15), ct);
        }
    }

    private static async Task Upgrade(CancellationToken ct)
    {
        await Task.Delay(TimeSpan.FromSeconds(20), ct); // 起動直後は処理が立て込んでいる
        DateTime next = DateTime.UtcNow; // 起動直後に一度見に行く
        while (!ct.IsCancellationRequested)
        {
            await Guarded("update", async () =>
            {
                // Moving next forward before the await keeps checks at least six hours apart, even
                // after one fails. ApplyWhenIdle is still tried on every five-minute pass.
                if (DateTime.UtcNow >= next) { next = DateTime.UtcNow.AddHours(6); await Updater.Check(ct); }
                Updater.ApplyWhenIdle();
            });
            await Task.Delay(TimeSpan.FromMinutes(5), ct);
        }
    }

    private static async Task Guarded(string area, Func<Task> work)
    {
        // Any failure other than cancellation is logged under the area name and swallowed, so one
        // bad pass does not end its loop.
        try { await work(); }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            Log.Write(area, e.ToString());
        }
    }
}
