using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using Lorbenia.Core.Text;

namespace Lorbenia.Core.Net;

/// <summary>
/// One client for the whole API. It attaches the bearer and device tokens, maps every failure to
/// ApiException, and answers a spent session with a single refresh and retry.
/// </summary>
public sealed class ApiClient : IDisposable
{
    private readonly HttpClient http;
    private readonly CookieContainer cookies = new();
    /// <summary>
    /// Admits one refresh at a time.
    /// </summary>
    private readonly SemaphoreSlim refresh = new(1, 1);

    /// <summary>The device pin is void. Fires once; the caller routes to a blocking screen.</summary>
    public event Action? DeviceUnavailable;

    /// <summary>The refresh cookie is gone too. The session is over, not the request.</summary>
    public event Action? SessionExpired;

    /// <summary>This outlet's own workspace invoice is unpaid (outlet delegated login only).</summary>
    public event Action? OutletOverdue;

    /// <summary>
    /// An empty token sends no header at all.
    /// </summary>
    public string AccessToken { get; set; } = "";
    public string DeviceToken { get; set; } = "";

    /// <summary>
    /// A handler passed in is used as given, so the cookie jar and the no-redirect rule apply only
    /// to the default handler.
    /// </summary>
    public ApiClient(HttpMessageHandler? handler = null)
    {
        handler ??= new HttpClientHandler
        {
            CookieContainer = cookies,
            // Never follow redirects: a captive portal answering 302 must read as
            // a 302 (an error), not as the portal's HTML front page.
            AllowAutoRedirect = false,
        };
        http = new HttpClient(handler)
        {
            BaseAddress = new Uri(Endpoint.Base),
            Timeout = TimeSpan.FromSeconds(20),
        };
        http.DefaultRequestHeaders.UserAgent.ParseAdd(
            $"LorbeniaDesktop/{typeof(ApiClient).Assembly.GetName().Version?.ToString(3)}");
    }

    public Task<JsonObject> Get(string path, CancellationToken token = default)
        => Send(HttpMethod.Get, path, null, retry: true, token);

    // A body is always content-typed: an empty JSON object, never content-less.
    public Task<JsonObject> Post(string path, JsonObject? body = null, CancellationToken token = default)
        => Send(HttpMethod.Post, path, body ?? new JsonObject(), retry: true, token);

    public Task<JsonObject> Put(string path, JsonObject? body = null, CancellationToken token = default)
        => Send(HttpMethod.Put, path, body ?? new JsonObject(), retry: true, token);

    public Task<JsonObject> Delete(string path, CancellationToken token = default)
        => Send(HttpMethod.Delete, path, null, retry: true, token);

    public Task<JsonObject> Patch(string path, JsonObject? body = null, CancellationToken token = default)
        => Send(HttpMethod.Patch, path, body ?? new JsonObject(), retry: true, token);

    /// <summary>Drop the refresh cookie locally so the next start shows login.</summary>
    public void ClearCookies()
    {
        foreach (Cookie cookie in cookies.GetAllCookies())
        {
            cookie.Expired = true;
        }
    }

    /// <summary>Posts a file as multipart form data, with the same headers, errors and refresh as any call.</summary>
    public Task<JsonObject> Upload(string path, IDictionary<string, string> fields, string fileName, Stream file,
        CancellationToken token = default)
    {
        // The position is taken before the first attempt, so every attempt restarts at the same
        // point. A stream that cannot seek cannot be re-sent from its start.
        long start = file.CanSeek ? file.Position : 0;
        // Content comes from a factory so that each attempt builds fresh HttpContent. Content goes
        // with its request and is not sent twice.
        return Send(HttpMethod.Post, path, () =>
        {
            if (file.CanSeek) file.Position = start; // a retried call sends the whole file again
            var form = new MultipartFormDataContent();
            foreach (var (name, value) in fields) form.Add(new StringContent(value), name);
            form.Add(new StreamContent(file), "file", fileName);
            return form;
        }, null, retry: true, token);
    }

    /// <summary>Streams a successful reply's body into <paramref name="into"/>.</summary>
    public Task Download(string path, Stream into, CancellationToken token = default)
        => Send(HttpMethod.Get, path, null, into, retry: true, token);

    private Task<JsonObject> Send(HttpMethod method, string path, JsonObject? body, bool retry, CancellationToken token)
        => Send(method, path, body is null ? null : () => new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
            null, retry, token);

    private async Task<JsonObject> Send(HttpMethod method, string path, Func<HttpContent>? content, Stream? into, bool retry,
        CancellationToken token)
    {
        // The leading slash is dropped so the path resolves beneath BaseAddress's own path instead
        // of replacing it.
        using var request = new HttpRequestMessage(method, path.TrimStart('/'));
        if (AccessToken.Length > 0)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
        }
        if (DeviceToken.Length > 0)
        {
            request.Headers.Add("X-Lorbenia-Device-Token", DeviceToken);
        }
        if (content is not null)
        {
            request.Content = content();
        }

        HttpResponseMessage response;
        try
        {
            response = await http.SendAsync(request, token);
        }
        catch (HttpRequestException e)
        {
            // Never a fake answer: the UI says so.
            throw new ApiException(0, "offline",
                e.HttpRequestError == HttpRequestError.SecureConnectionError ? L.T("error.tls") : L.T("error.offline"),
                "", null);
        }
        catch (TaskCanceledException) when (!token.IsCancellationRequested)
        {
            // Our own deadline (the HttpClient timeout), not the caller's: reported
            // as a timeout, not as a cancellation.
            throw new ApiException(0, "timeout", L.T("error.timeout"), "", null);
        }

        using (response)
        {
            // Only a successful download is streamed. An error reply still goes through the
            // parsing below, so it raises ApiException.
            if (into is not null && response.IsSuccessStatusCode)
            {
                await response.Content.CopyToAsync(into, token);
                return new JsonObject();
            }
            var text = await response.Content.ReadAsStringAsync(token);
            JsonObject? parsed = null;
            try { parsed = JsonNode.Parse(text) as JsonObject; }
            catch (System.Text.Json.JsonException) { /* a framework 400 page, not ours */ }

            var status = (int)response.StatusCode;
            var code = parsed?["code"]?.ToString() ?? "";

            // Only a 401 that is genuinely about OUR session is answered by
            // refreshing it, and only retried once. An account_inactive 401 means
            // the owner paused the account: nothing refreshes a paused account.

            if (status == 401 && code == "account_inactive")
            {
                AccessToken = "";
                SessionExpired?.Invoke();
            }
            else if (status == 401 && retry && AccessToken.Length > 0 && !path.StartsWith("/auth/") && code != "device_unavailable")
            {
                if (await Refresh(token))
                {
                    return await Send(method, path, content, into, retry: false, token);
                }
                // The refresh failed, so the session ends. The original 401 is still thrown below.
                SessionExpired?.Invoke();
            }

            // These events fire on the code alone, whatever the status, and after any refresh
            // handling.
            if (code == "device_unavailable")
            {
                DeviceUnavailable?.Invoke();
            }
            if (code == "outlet_invoice_overdue")
            {
                OutletOverdue?.Invoke();
            }
            if (!response.IsSuccessStatusCode)
            {
                var detail = parsed?["error"]?.ToString() ?? "";
                throw new ApiException(status, code, Message(status, code, path), detail, parsed);
            }
            // A success with an empty or non-object body still yields an empty object.
            return parsed ?? new JsonObject();
        }
    }

    /// <summary>
    /// One refresh at a time. If another request refreshed while we waited, we are
    /// handed the fresh token without using our (now spent) cookie.
    /// </summary>
    private async Task<bool> Refresh(CancellationToken token)
    {
        // The token is captured before waiting, so a refresh finished by another caller can be
        // recognised.
        var stale = AccessToken;
        // The wait stays outside the try, so a cancelled wait never releases a slot it never took.
        await refresh.WaitAsync(token);
        try
        {
            if (AccessToken != stale && AccessToken.Length > 0)
            {
                return true;
            }
            try
            {
                // The refresh credential rides in the cookie jar. retry is false, so a refused
                // refresh does not recurse.
                var envelope = await Send(HttpMethod.Post, "/auth/refresh", new JsonObject(),
                    retry: false, token);
                AccessToken = envelope["access_token"]?.GetValue<string>() ?? "";
                return AccessToken.Length > 0;
            }
            catch (ApiException e) when (e.Status is 401 or 403)
            {
                AccessToken = "";
                return false;
            }
        }
        finally
        {
            refresh.Release();
        }
    }

    /// <summary>
    /// Users only ever see these.
    /// </summary>
    private static string Message(int status, string code, string path) => code switch
    {
        "device_unavailable" => L.T("error.device_unavailable"),
        "operator_locked" or "device_locked" => L.T("error.locked"),
        "plan_feature_unavailable" => L.T("error.plan"),
        "plan_limit_products" or "plan_limit_tx_month" or "plan_limit_staff"
            or "plan_limit_terminals" or "plan_limit_stores" or "plan_upgrade_required"
            => L.T("error." + code),
        _ => status switch
        {
            401 => L.T("error.unauthorized"),
            403 => L.T("error.forbidden"),
            404 => path.StartsWith("/auth/native/") ? L.T("error.outdated") : L.T("error.not_found"),
            409 => L.T("error.conflict"),
            429 => L.T("error.rate"),
            >= 500 => L.T("error.server"),
            _ => L.T("error.invalid"),
        },
    };

    public void Dispose()
    {
        http.Dispose();
        refresh.Dispose();
    }
}
