/*
 * Runs an HttpListener on the loopback names, reads each request into an AgentRequest, and writes
 * the AgentApi's answer back either as JSON or as a chunked stream. Start launches a background
 * accept loop that serves each context without awaiting it and logs any fault. Dispose cancels the
 * shared token and closes the listener, which ends that loop and any running streams.
 */
using System.Net;
using System.Text.Json;
using Lorbenia.Driver.Services;

namespace Lorbenia.Driver.Agent;

/// <summary>One HTTP listener for everything the counter's page asks of the computer it sits on.</summary>
public sealed class AgentServer(AgentApi api, int port = AgentApi.Port) : IDisposable
{
    public const int BodyLimit = 4 * 1024 * 1024;

    private readonly HttpListener listener = new();
    private readonly CancellationTokenSource stop = new();

    public int Port { get; } = port;

    public string? Error { get; private set; }

    public bool Running => listener.IsListening;

    public bool Start()
    {
        try
        {
            // Both prefixes are registered before Start. If either registration or Start fails,
            // the message is kept in Error and Start returns false.
            listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
            listener.Prefixes.Add($"http://localhost:{Port}/");
            listener.Start();
        }
        catch (HttpListenerException e)
        {
            Error = e.Message;
            Log.Write("agent", $"cannot listen on {Port}: {e.Message}");
            return false;
        }

        Log.Write("agent", $"listening on 127.0.0.1:{Port}");
        _ = Accept();
        return true;
    }

    public void Dispose()
    {
        // Cancelling before Close lets the accept loop and open streams see the stop token.
        // Closing the listener then makes the pending GetContextAsync throw, which the loop treats
        // as its exit.
        stop.Cancel();
        if (listener.IsListening) listener.Close();
        stop.Dispose();
    }

    private async Task Accept()
    {
        while (!stop.IsCancellationRequested && listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException) { break; }
            _ = Serve(context).ContinueWith(
                t => Log.Write("agent", t.Exception!.ToString()),
                TaskContinuationOptions.OnlyOnFaulted);
        }
    }

    private async Task Serve(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            var request = await Read(context.Request);
            var answer = request is null
                ? new AgentResponse(413, new { error = "too_large" })
                : await api.Handle(request, stop.Token);
            // Headers are copied before the status and any body, since they can't change once
            // output starts.
            foreach (var (name, value) in answer.Headers ?? new Dictionary<string, string>())
                response.Headers[name] = value;
            response.StatusCode = answer.Status;
            if (answer.Stream is { } stream)
            {
                // No length: the client reads until the write side stops.
                response.SendChunked = true;
                await stream(response.OutputStream, stop.Token);
                return;
            }
            // A response with neither a stream nor a body, such as the 204 preflight, is closed
            // with headers only.
            if (answer.Body is { } body)
            {
                var bytes = JsonSerializer.SerializeToUtf8Bytes(body, Store.Json);
                response.ContentType = "application/json; charset=utf-8";
                response.ContentLength64 = bytes.Length;
                await response.OutputStream.WriteAsync(bytes, stop.Token);
            }
        }
        catch (Exception e) when (e is HttpListenerException or IOException or OperationCanceledException or ObjectDisposedException)
        {
            Log.Write("agent", "connection closed: " + e.Message);
        }
        catch (Exception e)
        {
            Log.Write("agent", e.ToString());
            // Setting the status fails once headers have gone out, as after a stream has started,
            // and that failure is only logged.
            try { response.StatusCode = 500; }
            catch (InvalidOperationException x) { Log.Write("agent", "late failure: " + x.Message); }
        }
        finally
        {
            try { response.Close(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { Log.Write("agent", "close failed: " + e.Message); }
        }
    }

    /// <summary>Null past <see cref="BodyLimit"/>, which the caller answers 413.</summary>
    private static async Task<AgentRequest?> Read(HttpListenerRequest request)
    {
        // A declared length over the limit is refused before any reading, while a body of exactly
        // BodyLimit bytes is still accepted.
        if (request.ContentLength64 > BodyLimit) return null;
        using var buffer = new MemoryStream();
        var chunk = new byte[16_384];
        int received;
        while ((received = await request.InputStream.ReadAsync(chunk)) > 0)
        {
            buffer.Write(chunk, 0, received);
            if (buffer.Length > BodyLimit) return null; // a lying Content-Length is cut off here
        }
        // Header lookups are case-insensitive. The method is upper-cased and only the URL's path
        // is kept, so a query string never reaches routing.
        var headers = request.Headers.AllKeys.OfType<string>().ToDictionary(k => k, k => request.Headers[k] ?? "", StringComparer.OrdinalIgnoreCase);
        return new AgentRequest(request.HttpMethod.ToUpperInvariant(), request.Url?.AbsolutePath ?? "/", headers, buffer.ToArray());
    }
}
