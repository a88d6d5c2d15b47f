using System;
using System.IO;
using Lorbenia.Core.Net;
using System.Text;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using Lorbenia.Core.Auth;
using Lorbenia.Core.Chat;
using Lorbenia.Core.Notify;
using static Lorbenia.Desktop.Infrastructure.Services;

namespace Lorbenia.Desktop.Infrastructure;

/// <summary>
/// One open, reconnecting WebSocket to the tenant's chat channel. Whether it
/// is open right now is what Live reports.
/// </summary>
public sealed class ChatSocket : IDisposable
{
    private readonly ChatClient api;
    private CancellationTokenSource? stop;
    private ClientWebSocket? current;
    /// <summary>
    /// Static, so sends from every instance are serialised. ClientWebSocket allows only one send in
    /// flight at a time.
    /// </summary>
    private static readonly SemaphoreSlim sending = new(1, 1);

    public ChatSocket(ChatClient client) => this.api = client;

    /// <summary>Open right now. The header reads this rather than asking the server.</summary>
    public bool Live { get; private set; }

    public event Action<Frame>? Received;
    public event Action? Connected;
    public event Action<bool>? LiveChanged;

    public void Start()
    {
        // Calling Start again while running does nothing.
        if (stop is not null) return;
        stop = new CancellationTokenSource();
        _ = Listen(stop.Token);
    }

    public void Stop()
    {
        stop?.Cancel();
        // Nulled so a later Start can open a new loop. The old loop ends on its cancelled token.
        stop = null;
        // Reported offline at once, even if the loop is still unwinding out of Receive.
        Mark(false);
    }

    /// <summary>
    /// Fire and forget. Drops silently when the socket is not open: the caller
    /// is typing, and a popup about a connection it cannot do anything about
    /// would be worse than the nothing it returns.
    /// </summary>
    public void Send(string text)
    {
        var socket = current;
        // Read once into a local, so the listen loop nulling current cannot change the socket
        // between the check and the send.
        if (socket is not { State: WebSocketState.Open }) return;
        _ = Push(socket, text);
    }

    public void Dispose() => Stop();

    /// <summary>
    /// Sends without disposing: the listen loop owns the very same socket.
    /// </summary>
    private static async Task Push(ClientWebSocket socket, string text)
    {
        await sending.WaitAsync();
        try
        {
            await socket.SendAsync(Encoding.UTF8.GetBytes(text),
                WebSocketMessageType.Text, endOfMessage: true, CancellationToken.None);
        }
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException or InvalidOperationException)
        {
            // Closed under us.
        }
        finally
        {
            sending.Release();
        }
    }

    private void Mark(bool live)
    {
        // Only a real change raises LiveChanged, and always on the UI thread.
        if (Live == live) return;
        Live = live;
        Dispatcher.UIThread.Post(() => LiveChanged?.Invoke(live));
    }

    private async Task Listen(CancellationToken token)
    {
        var attempt = 0;
        while (!token.IsCancellationRequested)
        {
            // No ticket before sign-in: the endpoint answers 401 and looks
            // like a dead connection, so wait for the session instead.
            if (Services.Session.Stage == Stage.Ready && Api.AccessToken.Length > 0)
            {
                // ClientWebSocket is not ours to leak, so "using", and nulled
                // afterwards so Push stops reaching for a disposed socket.
                try
                {
                    using var socket = new ClientWebSocket();
                    socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(25);
                    socket.Options.KeepAliveTimeout = TimeSpan.FromSeconds(15);
                    var url = await api.Ticket("socket", "", token);
                    await socket.ConnectAsync(SocketUrl.Chat(Endpoint.Base, url), token);
                    // Reset only after a successful connect, so consecutive failures keep
                    // lengthening the delay.
                    attempt = 0;

                    current = socket;
                    Mark(true);
                    Dispatcher.UIThread.Post(() => Connected?.Invoke());
                    // Returns on a close frame or a closed state, which falls through to a
                    // reconnect.
                    await Receive(socket, token);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    // Only our own cancellation ends the loop.
                    break;
                }
                catch (Exception ex) when (ex is WebSocketException or IOException or InvalidOperationException or UriFormatException or ApiException)
                {
                    // Dropped or refused. Say so and reconnect.
                }
                // Cleared after every connection attempt, whether it succeeded or failed.
                current = null;
                Mark(false);
            }
            // Also counts while waiting for sign-in, so the checks for a ready session space out
            // the same way as reconnects.
            attempt++;
            try { await Task.Delay(Reconnect.Delay(attempt), token); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Reassembles whole messages. A frame can span several ReceiveAsync calls,
    /// and half a JSON object does not parse.
    /// </summary>
    private async Task Receive(ClientWebSocket socket, CancellationToken token)
    {
        var buffer = new byte[8192];
        using var message = new MemoryStream();
        while (socket.State == WebSocketState.Open && !token.IsCancellationRequested)
        {
            var result = await socket.ReceiveAsync(buffer, token);
            if (result.MessageType == WebSocketMessageType.Close) return;

            message.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage) continue;

            // GetBuffer avoids a copy. The length is bounded because the buffer can be larger than
            // the message.
            var text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
            // Reused for the next message. Earlier bytes never leak into it.
            message.SetLength(0);

            // A message that does not parse is dropped, and the socket stays open.
            if (Frame.Parse(text) is not { } frame) continue;
            Dispatcher.UIThread.Post(() => Received?.Invoke(frame));
        }
    }
}
