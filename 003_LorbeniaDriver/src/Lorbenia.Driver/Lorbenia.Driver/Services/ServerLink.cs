using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace Lorbenia.Driver.Services;

/// <summary>Where the link to the shop's cloud account stands.</summary>
public enum LinkState { Unpaired, Active, Stale, Revoked, Rejected, Inactive }

/// <summary>
/// The driver's link to the shop's cloud account: paired once by a code, then checked in the
/// background. The token is kept by <see cref="PairingStore"/>; a failed check never unpairs.
/// </summary>
public sealed class ServerLink
{
    private readonly Settings settings;
    private readonly PairingStore store;
    private readonly HttpClient http;
    private Pairing pairing;

    public ServerLink(Settings settings, PairingStore store, HttpMessageHandler handler = null)
    {
        this.settings = settings;
        this.store = store;
        http = new HttpClient(handler ?? new HttpClientHandler(), disposeHandler: handler is null)
        {
            BaseAddress = new Uri(Core.Net.Endpoint.Base),
            Timeout = TimeSpan.FromSeconds(15),
        };
        pairing = store.Read();
        State = pairing is null ? LinkState.Unpaired : LinkState.Active;
    }

    public event Action Changed;

    public bool Paired => pairing is not null;
    public LinkState State { get; private set; }
    public string Tenant => pairing?.Tenant ?? "";
    /// <summary>The cloud origin this driver is paired with; empty while unpaired.</summary>
    public string Origin => pairing?.Origin ?? "";
    /// <summary>Why the saved pairing could not be read; null when it was absent or fine.</summary>
    public string PairingError => store.Error;

    /// <summary>Claims a pairing code for this computer. Throws <see cref="PairFailure"/>.</summary>
    public async Task Pair(string code, string deviceName, CancellationToken ct)
    {
        var reply = await Send(HttpMethod.Post, "driver/pair", null,
            new { code = code.Trim().ToUpperInvariant(), device_name = deviceName }, ct);
        if (reply is null) throw new PairFailure("link.offline");
        if (!reply.IsSuccessStatusCode) throw new PairFailure("pair." + await Code(reply, ct));
        var body = await reply.Content.ReadFromJsonAsync<LinkReply>(Store.Json, ct);
        var next = new Pairing(body.Token, body.Tenant, deviceName, Core.Net.Endpoint.Origin, DateTime.UtcNow);
        store.Save(next);
        pairing = next;
        Apply(body);
    }

    /// <summary>Asks the cloud whether this pairing still stands.</summary>
    public async Task Check(CancellationToken ct)
    {
        if (pairing is null) return;
        var reply = await Send(HttpMethod.Get, "driver/link", pairing.Token, null, ct);
        if (reply is null) Set(LinkState.Stale);
        else if (reply.StatusCode == HttpStatusCode.Unauthorized) Set(LinkState.Revoked);
        else if (reply.StatusCode == HttpStatusCode.Forbidden) Set(LinkState.Rejected);
        else if (!reply.IsSuccessStatusCode) Set(LinkState.Stale);
        else Apply(await reply.Content.ReadFromJsonAsync<LinkReply>(Store.Json, ct));
    }

    public void Unpair()
    {
        store.Clear();
        pairing = null;
        Set(LinkState.Unpaired);
    }

    /// <summary>One page of the shop's products for labels, searched by name or code.</summary>
    public async Task<ProductPage> Products(string search, int offset, CancellationToken ct)
    {
        if (pairing is null) throw new PairFailure("not_paired");
        var path = $"driver/products?limit=25&offset={offset}&search={Uri.EscapeDataString(search.Trim())}";
        var reply = await Send(HttpMethod.Get, path, pairing.Token, null, ct) ?? throw new PairFailure("link.offline");
        if (!reply.IsSuccessStatusCode) throw new PairFailure(await Code(reply, ct));
        return await reply.Content.ReadFromJsonAsync<ProductPage>(Store.Json, ct);
    }

    private void Apply(LinkReply body)
    {
        if (body.Tenant.Length > 0 && body.Tenant != pairing.Tenant)
        {
            pairing = pairing with { Tenant = body.Tenant };
            store.Save(pairing);
        }
        settings.Update(c => { c.Tenant = body.Tenant; if (body.Money is not null) c.Money = body.Money; });
        Set(body.Active ? LinkState.Active : LinkState.Inactive);
    }

    private void Set(LinkState state)
    {
        State = state;
        Changed?.Invoke();
    }

    /// <summary>Null when the cloud could not be reached.</summary>
    private async Task<HttpResponseMessage> Send(HttpMethod method, string path, string token, object body, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, path);
        if (token is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body is not null) request.Content = JsonContent.Create(body, options: Store.Json);
        try { return await http.SendAsync(request, ct); }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException && !ct.IsCancellationRequested)
        {
            Log.Write("link", $"{path}: {e.Message}");
            return null;
        }
    }

    private static async Task<string> Code(HttpResponseMessage reply, CancellationToken ct)
    {
        try { return JsonDocument.Parse(await reply.Content.ReadAsStringAsync(ct)).RootElement.GetProperty("code").GetString() ?? "failed"; }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException) { return "failed"; }
    }

    private sealed record LinkReply(string Token = "", string Tenant = "", bool Active = true, MoneyFormat Money = null);
}
