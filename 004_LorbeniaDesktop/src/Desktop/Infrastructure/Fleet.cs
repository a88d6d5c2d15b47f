/*
 * Checks the device in with the server on a timer and carries out the commands in each reply.
 * Start runs the timer and fires one beat at once. Each beat reads pending and failed counts from
 * the bound local database, then posts them with version, printer, operator and lock state. It may
 * adopt a new interval from the reply and hands each command to Run, which acts on its kind and
 * answers through Ack.
 */
namespace Lorbenia.Desktop.Infrastructure;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Avalonia.Threading;
using Lorbenia.Core.Auth;
using Lorbenia.Core.Net;
using Lorbenia.Core.Pos;
using Lorbenia.Core.Text;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Toolkit.Uwp.Notifications;

/// <summary>
/// The device checks in every 45 seconds with how much didn't sync, and carries out the commands
/// the server sends back.
/// </summary>
public sealed class Fleet
{
    /// <summary>
    /// Beats every 45 seconds until a reply supplies a usable interval_seconds.
    /// </summary>
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(45) };
    // A command that promised the history we couldn't send is repeated every beat; say so once.
    private static readonly HashSet<string> WarnedUnpair = [];

    public Fleet()
    {
        timer.Tick += async (_, _) => await Beat();
    }

    public void Start()
    {
        timer.Start();
        // The first beat is not awaited, so the server hears from the device without waiting a
        // full interval.
        _ = Beat();
    }

    public async Task Beat()
    {
        var session = Services.Session;
        // A device with no binding sends no heartbeat.
        if (session.Binding is not { } binding) return;
        var pending = 0;
        var failed = 0;
        // If the local database can't be opened, both counts stay 0 and the heartbeat still goes
        // out.
        try
        {
            using var local = LocalDb.Open(binding);
            pending = local.Pending;
            failed = local.Failed;
        }
        catch (Exception e) when (e is IOException or InvalidOperationException) { }

        var printer = Services.Devices.Config.Printer;
        try
        {
            var reply = await Services.Api.Post("/device/heartbeat", new JsonObject
            {
                ["app_version"] = Updater.Version,
                ["platform"] = "windows",
                ["os"] = RuntimeInformation.OSDescription,
                ["queue_size"] = pending,
                ["failed_count"] = failed,
                ["printer_status"] = printer.Kind == "none" ? "none" : "ok: " + printer.Target,
                ["operator_id"] = session.Current?.Id ?? "",
                ["kiosk"] = Services.Settings.Is("kiosk"),
                ["locked"] = session.ScreenLocked || session.Stage == Stage.Locked,
            });

            var every = Json.Long(reply, "interval_seconds");
            // Values under 15 are ignored and the last accepted interval stays. For example, 10
            // keeps the current pace, while 60 switches to one beat a minute.
            if (every >= 15) timer.Interval = TimeSpan.FromSeconds(every);

            // Commands run in order; each one finishes and acks before the next starts.
            foreach (var command in Json.List(reply, "commands"))
                await Run(command);
        }
        catch (ApiException e) when (!e.Offline)
        {
            // Server-side failures are logged. Offline failures fall to the next catch and are
            // dropped without a log line.
            Log.Write("fleet", e.Code + " " + e.Message);
        }
        catch (ApiException) { }
    }

    private static async Task Run(JsonObject command)
    {
        var id = Json.Str(command, "id");
        var body = Json.Obj(command, "payload");
        Log.Write("fleet", "command " + Json.Str(command, "kind"));
        switch (Json.Str(command, "kind"))
        {
            case "lock":
                // Locks only from the Ready stage; any other stage is still acked done.
                if (Services.Session.Stage == Stage.Ready) Services.Session.LockScreen();
                break;
            case "message":
                var title = Json.Str(body, "title");
                // An empty title falls back to the localized caption.
                var caption = title is { Length: > 0 } ? title : L.T("fleet.message");
                Services.Toasts.Show(caption, Json.Str(body, "text"));
                // On Windows a system notification is shown as well as the in-app toast.
                if (OperatingSystem.IsWindows())
                    new ToastContentBuilder()
                        .AddText(caption).AddText(Json.Str(body, "text"))
                        .Show();
                break;
            case "config":
                // Only a boolean kiosk value changes the flag; anything else leaves it alone and
                // still acks done.
                if (body["kiosk"] is JsonValue kiosk && kiosk.TryGetValue<bool>(out var on))
                    Services.Settings.SetFlag("kiosk", on);
                break;
            case "unpair":
                // Unpair receives a callback that acks done. A positive count answers pending with
                // that count, and the error toast shows only the first time for this id.
                var kept = await Services.Session.Unpair(() => Ack(id, "done", ""));
                if (kept > 0)
                {
                    if (WarnedUnpair.Add(id))
                        Services.Toasts.Error(L.T("settings.unpair.queue", kept));
                    await Ack(id, "pending", "queue_pending:" + kept);
                }
                // Returns so the shared done ack at the end is skipped, since unpair answers on
                // its own.
                return;
            default:
                // Unknown kinds are reported as failed.
                await Ack(id, "failed", "unknown kind");
                return;
        }
        await Ack(id, "done", "");
    }

    private static async Task Ack(string id, string status, string detail)
    {
        try
        {
            // Errors are swallowed, so a lost ack never stops the remaining commands.
            await Services.Api.Post($"/device/commands/{id}/ack", new JsonObject
            {
                ["status"] = status,
                ["detail"] = detail,
            });
        }
        catch (ApiException) { }
    }
}
