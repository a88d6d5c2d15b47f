using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using Avalonia.Threading;
using Lorbenia.Core.Auth;
using Lorbenia.Core.Net;
using Lorbenia.Core.Notify;
using Lorbenia.Core.Settings;
using Lorbenia.Core.Shell;
using Lorbenia.Core.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Toolkit.Uwp.Notifications;

namespace Lorbenia.Desktop.Infrastructure;

/// <summary>Live unread count for the shell badge, fed by the notifications
/// socket, with a 45 s poll while the socket is down and a 60 s fallback
/// check. The first poll is silent - it establishes the baseline; every later
/// increase alerts once with the user's preview setting applied.</summary>
public sealed partial class Notifier : ObservableObject
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Badge))]
    private int unread;

    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(45) };
    private readonly DispatcherTimer fallback = new() { Interval = TimeSpan.FromSeconds(60) };
    private CancellationTokenSource? stop;
    private bool primed;
    private bool dropped;
    private bool reachable;

    /// <summary>Badge shows only when there is something unread AND the user
    /// has not switched the notification badge off in Settings.</summary>
    public bool Badge => Unread > 0 && Services.Settings.Enabled("notification_badge");

    /// <summary>
    /// Caps the shown count, for example 150 shows "99+".
    /// </summary>
    public string Count => Unread > 99 ? "99+" : Unread.ToString();

    /// <summary>True while the notifications socket is actually open, so the
    /// fallback knows whether the socket has proven itself yet.</summary>
    public bool Live { get; private set; }

    /// <summary>Feed items from the socket, raised on the UI thread.</summary>
    public event Action<NoticeFrame>? Received;

    /// <summary>Change frames from the socket, raised on the UI thread; also
    /// raised with <see cref="ChangeFrame.Everything"/> after a reconnect, or
    /// when the server answers a poll while the socket is down.</summary>
    public event Action<ChangeFrame>? Changed;

    public event Action<string>? Signaled;

    /// <summary>Asked before each alert: true shows it in the app rather
    /// than as a system toast.</summary>
    public Func<bool> Foreground { get; set; } = () => true;

    public Notifier()
    {
        // This timer runs only while the socket is down. A connect stops it and a drop restarts
        // it.
        timer.Tick += async (_, _) => await Poll();
        fallback.Tick += async (_, _) =>
        {
            if (Live) return;
            await Poll();
            // reachable is true only if this Poll got an answer from the server.
            if (!reachable || Live) return;
            // The server answers but the socket is down: ask listeners to
            // reload everything.
            Changed?.Invoke(ChangeFrame.Everything);
        };
        // A clicked toast restores the window and opens the tool it names.
        if (!StoreBuild.Packaged) ToastNotificationManagerCompat.OnActivated += e =>
        {
            // A toast without a "tool" argument opens notifications.
            var tool = ToastArguments.Parse(e.Argument).TryGetValue("tool", out var carried) ? carried : "notifications";
            Dispatcher.UIThread.Post(() => { App.Restore(); Services.Open(tool); });
        };
    }

    public void Start()
    {
        // A new session starts from a silent baseline.
        primed = false;
        // Cancels any previous Listen loop so only one loop runs per session.
        stop?.Cancel();
        stop = new CancellationTokenSource();
        timer.Start();
        fallback.Start();
        // The first connect of a new session does not broadcast Everything; only a reconnect after
        // a drop does.
        dropped = false;
        _ = Poll();
        _ = Listen(stop.Token);
    }

    public void Stop()
    {
        stop?.Cancel();
        timer.Stop();
        fallback.Stop();
        Live = false;
        Unread = 0;
    }

    public async Task Poll()
    {
        // Reset first so a skipped or failed poll counts as unreachable.
        reachable = false;
        if (Services.Session.Stage != Stage.Ready) return;
        try
        {
            var fresh = (int)Json.Long(await Services.Api.Get("/notifications?unread=1"), "unread");
            reachable = true;
            // Socket frames alert through Handle, so a poll alerts only while the socket is down
            // and after the baseline. Unread 3 and fresh 5 announce 2. A drop in the count only
            // lowers Unread.
            if (!Live && primed && fresh > Unread) Announce(fresh - Unread);
            primed = true;
            Unread = fresh;
        }
        catch (ApiException) { }
    }

    /// <summary>Reconnects with backoff until cancelled (sign-out or
    /// shutdown); the backoff resets on every successful connect.</summary>
    private async Task Listen(CancellationToken token)
    {
        // Counts consecutive failed or skipped rounds for the backoff. It resets to 0 on connect.
        var attempt = 0;
        while (!token.IsCancellationRequested)
        {
            // While signed out nothing connects, but attempt still grows, so the delay keeps
            // backing off.
            if (Services.Session.Stage == Stage.Ready && Services.Api.AccessToken.Length > 0)
            {
                try
                {
                    using var socket = new ClientWebSocket();
                    // Keepalive so a half-dead TCP connection is noticed.
                    socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(25);
                    socket.Options.KeepAliveTimeout = TimeSpan.FromSeconds(15);
                    // A fresh ticket is fetched for every connect. The socket URL carries the
                    // ticket rather than the access token.
                    var ticket = Json.Str(await Services.Api.Post("/auth/tickets", new JsonObject
                    {
                        ["purpose"] = "socket",
                    }, token), "ticket");
                    await socket.ConnectAsync(Reconnect.Url(Endpoint.Base, ticket), token);
                    attempt = 0;
                    Live = true;
                    // Runs on the UI thread, which owns the timer and the event listeners. Poll
                    // resyncs the count with frames missed while down.
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        timer.Stop();
                        if (dropped) Changed?.Invoke(ChangeFrame.Everything);
                        dropped = false;
                        return Poll();
                    });
                    await Receive(socket, token);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
                catch (Exception error) when (error is WebSocketException or IOException or InvalidOperationException or UriFormatException or ApiException) { }
                // Reached after a normal close or a listed error. The socket is marked down and 45
                // s polling resumes.
                Live = false;
                dropped = true;
                Dispatcher.UIThread.Post(timer.Start);
            }
            attempt++;
            try { await Task.Delay(Reconnect.Delay(attempt), token); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task Receive(ClientWebSocket socket, CancellationToken token)
    {
        // A message can arrive in several parts, so they are gathered in message until
        // EndOfMessage.
        var buffer = new byte[8192];
        using var message = new MemoryStream();
        while (socket.State == WebSocketState.Open && !token.IsCancellationRequested)
        {
            var part = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), token);
            if (part.MessageType == WebSocketMessageType.Close) return;
            message.Write(buffer, 0, part.Count);
            if (!part.EndOfMessage) continue;
            // GetBuffer avoids a copy; only the first Length bytes are valid.
            var text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
            // Empties the stream for the next message.
            message.SetLength(0);
            // The first matching parse wins: billing signal, then change frame, then notice. Text
            // matching none is ignored.
            if (BillingGate.Signal(text, "desktop") is { } signal)
            {
                Dispatcher.UIThread.Post(() => Signaled?.Invoke(signal));
                continue;
            }
            if (ChangeFrame.Parse(text) is { } changed)
            {
                Dispatcher.UIThread.Post(() => Changed?.Invoke(changed));
                continue;
            }
            if (NoticeFrame.Parse(text) is not { } frame) continue;
            Dispatcher.UIThread.Post(() => Handle(frame));
        }
    }

    private void Handle(NoticeFrame frame)
    {
        // A merged frame updates an existing notice, so the count is unchanged. A quiet frame
        // counts but never alerts.
        if (!frame.Merged) Unread++;
        Received?.Invoke(frame);
        if (frame.Quiet || frame.Merged) return;
        Announce(frame);
    }

    /// <summary>Alert for unread notices found by a poll.</summary>
    public void Announce(int fresh)
    {
        var title = L.T("notify.new.title");
        var body = Services.Settings.Enabled("notification_preview") ? L.T("notify.new.body", fresh) : "";
        Sounds.Play(Cue.Notify);
        Show(title, body, "notifications");
    }

    private void Announce(NoticeFrame frame)
    {
        var preview = Services.Settings.Enabled("notification_preview");
        var title = preview && frame.Title.Length > 0 ? frame.Title : L.T("notify.new.title");
        var body = preview ? frame.Body : "";
        Sounds.Play(Cue.Notify);
        Show(title, body, NoticeRoute.Tool(frame.Href));
    }

    /// <summary>In-app popup while the window is in the foreground or on a
    /// packaged build; otherwise a native toast, falling back to the in-app
    /// popup when the toast cannot be shown.</summary>
    private void Show(string title, string body, string tool)
    {
        // A packaged build always uses the in-app popup, never a native toast.
        if (Foreground() || StoreBuild.Packaged)
        {
            Services.Toasts.Show(title, body, "info", tool);
            return;
        }
        try
        {
            new ToastContentBuilder()
                .AddArgument("tool", tool)
                .AddText(title)
                .AddText(body)
                .Show();
        }
        catch (InvalidOperationException)
        {
            Services.Toasts.Show(title, body, "info", tool);
        }
    }

    /// <summary>
    /// Count derives from Unread; Badge is raised by the attribute on the field.
    /// </summary>
    partial void OnUnreadChanged(int value) => OnPropertyChanged(nameof(Count));
}
