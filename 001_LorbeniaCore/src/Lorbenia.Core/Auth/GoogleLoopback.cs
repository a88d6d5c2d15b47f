/*
 * Signs a user in with Google from the desktop using PKCE. A random verifier is hashed into a
 * challenge; the start call returns a flow id and an authorize path, which opens in the system
 * browser. A loopback HttpListener on a random local port waits for the redirect carrying the
 * code. The listener is closed before flow, verifier and code go to the exchange endpoint.
 */
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Web;

using Lorbenia.Core.Net;
using Lorbenia.Core.Text;

namespace Lorbenia.Core.Auth;

/// <summary>
/// Native Google login: PKCE + a loopback catch in the external browser.
/// If the listener never hears back, a 5-minute timeout stops listening.
/// Only the challenge and verifier are held on this machine.
/// </summary>
public static class GoogleLoopback
{
    /// <summary>
    /// Base64url without padding: 32 bytes give 44 base64 characters ending in one '=', so the
    /// result has 43 characters.
    /// </summary>
    private static string Url64(byte[] bytes) => Convert.ToBase64String(bytes)
        .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static async Task<JsonObject> SignIn(ApiClient api, CancellationToken token)
    {
        var verifier = Url64(RandomNumberGenerator.GetBytes(32));
        // The challenge is the base64url SHA-256 of the verifier's text; only the challenge goes
        // out now, and the verifier is sent at the exchange.
        var challenge = Url64(SHA256.HashData(Encoding.UTF8.GetBytes(verifier)));
        var (listener, redirect) = Listen();
        string flow;
        string code;
        try
        {
            // The linked source ends on caller cancellation or after five minutes, whichever comes
            // first; the exchange below uses only the caller's token.
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(token);
            limit.CancelAfter(TimeSpan.FromMinutes(5));
            var start = await api.Post(
                "/auth/native/google/start",
                new JsonObject { ["challenge"] = challenge, ["redirect_uri"] = redirect },
                limit.Token);
            flow = Json.Str(start, "flow");
            var path = Json.Str(start, "authorize_path");
            // Only paths on the expected authorize endpoint are opened, resolved against
            // Endpoint.Base, so the browser is never sent elsewhere.
            if (!path.StartsWith("/auth/native/google/authorize?"))
                throw new ApiException(400, "google_invalid", L.T("error.google"), "", null);
            Process.Start(new ProcessStartInfo(new Uri(new Uri(Endpoint.Base), path).ToString())
            {
                UseShellExecute = true
            });
            code = await Await(listener, flow, limit.Token);
        }
        finally
        {
            // Closing in finally frees the port on success, timeout, cancellation or error alike.
            listener.Close();
        }
        return await api.Post("/auth/native/google/exchange",
            new JsonObject { ["flow"] = flow, ["verifier"] = verifier, ["code"] = code },
            token);
    }

    /// <summary>
    /// Picks a free port in the IANA dynamic range, retrying up to ten times.
    /// </summary>
    private static (HttpListener Listener, string Redirect) Listen()
    {
        for (var attempt = 0; attempt < 10; attempt++)
        {
            // The upper bound is exclusive, so ports range from 49152 to 65535.
            var port = Random.Shared.Next(49152, 65536);
            var candidate = new HttpListener();
            candidate.Prefixes.Add($"http://127.0.0.1:{port}/");
            try
            {
                candidate.Start();
                return (candidate, $"http://127.0.0.1:{port}/oauth/google");
            }
            catch (HttpListenerException)
            {
                // A failed Start, such as a port already taken, discards this listener and tries
                // another port; ten failures end in the google_port error.
                candidate.Close();
            }
        }
        throw new ApiException(0, "google_port", L.T("error.google_port"), "", null);
    }

    private static async Task<string> Await(
        HttpListener listener, string flow, CancellationToken token)
    {
        // Cancellation aborts the listener so the pending GetContextAsync throws; the filter below
        // reports that as a 408 timeout, even when the caller cancelled.
        using var registration = token.Register(listener.Abort);
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception) when (token.IsCancellationRequested)
            {
                throw new ApiException(408, "google_timeout", L.T("error.google_timeout"), "", null);
            }
            var callback = context.Request.Url!;
            var query = HttpUtility.ParseQueryString(callback.Query);
            // Requests on another path or with another flow get an empty 404, and the loop keeps
            // waiting.
            var ours = callback.AbsolutePath == "/oauth/google" && query["flow"] == flow;
            await Reply(context.Response, ours);
            if (!ours) continue;
            // An error parameter fails with 401; a matching callback with a missing or empty code
            // fails with 400.
            if (!string.IsNullOrEmpty(query["error"]))
                throw new ApiException(401, "google_failed", L.T("error.google"), "", null);
            if (query["code"] is { Length: > 0 } code) return code;
            throw new ApiException(400, "google_invalid", L.T("error.google"), "", null);
        }
    }

    private static async Task Reply(HttpListenerResponse response, bool accepted)
    {
        try
        {
            var body = accepted
                ? "<!doctype html><html><head><meta charset=\"utf-8\"><title>Lorbenia</title></head>"
                  + $"<body style=\"font-family:system-ui;text-align:center;margin-top:20vh\"><h1>{L.T("google.done.title")}</h1>"
                  + $"<p>{L.T("google.done.body")}</p></body></html>"
                : "";
            var bytes = Encoding.UTF8.GetBytes(body);
            response.StatusCode = accepted ? 200 : 404;
            response.ContentType = "text/html; charset=utf-8";
            response.Headers["Cache-Control"] = "no-store";
            response.ContentLength64 = bytes.Length;
            await response.OutputStream.WriteAsync(bytes);
            response.Close();
        }
        catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or IOException)
        {
            // Write failures abort the response instead of throwing, so a closed browser tab does
            // not end the wait.
            response.Abort();
        }
    }
}
