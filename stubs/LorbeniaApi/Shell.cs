using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Lorbenia.Api;

/// <summary>What the till's shell needs kept: paired devices, signed-in sessions, roles and their
/// grants, the tenant's settings and unpaid invoice, releases, sales, register sessions,
/// attendance and notifications. Seeded from seed.json where a seed makes sense.</summary>
public sealed partial class State
{
    public List<Device> Devices { get; set; } = [];
    /// <summary>Grants of each role by its role name (owner has every grant).</summary>
    public Dictionary<string, Role> Roles { get; set; } = [];
    public JsonObject TenantSettings { get; set; } = [];
    public Invoice? Invoice { get; set; }
    /// <summary>Paid add-ons; none unless a test switches one on.</summary>
    public Dictionary<string, bool> Entitlements { get; set; } = [];
    public Releases Releases { get; set; } = new();
    /// <summary>String overrides per locale (`{key: text}`), empty unless a tenant writes some.</summary>
    public Dictionary<string, Dictionary<string, string>> Overrides { get; set; } = [];
    public List<Sale> Sales { get; set; } = [];
    public List<RegisterSession> Registers { get; set; } = [];
    public List<Clock> Attendance { get; set; } = [];
    public List<Notice> Notifications { get; set; } = [];
    public List<JsonObject> Crashes { get; set; } = [];
    public List<JsonObject> LegalAccepts { get; set; } = [];

    // Sign-in state, never seeded.
    internal readonly byte[] Key = RandomNumberGenerator.GetBytes(32);
    internal readonly Dictionary<string, Login> Logins = [];
    internal readonly Dictionary<string, Login> Refreshes = [];
    internal readonly Dictionary<string, string> Challenges = [];
    internal readonly Dictionary<string, Flow> Flows = [];
    internal readonly Dictionary<string, Login> Tickets = [];
    internal readonly List<(WebSocket Socket, string UserId)> Sockets = [];

    public IEnumerable<User> Users => Operators.Prepend(Owner);

    public Store StoreOf(string id) => Stores.FirstOrDefault(s => s.Id == id) ?? Stores[0];

    /// <summary>A JWT-shaped access token (HS256) whose payload carries the role; kept until
    /// sign-out.</summary>
    public string Issue(Login login)
    {
        static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var head = B64(Encoding.UTF8.GetBytes("""{"alg":"HS256","typ":"JWT"}"""));
        var body = B64(JsonSerializer.SerializeToUtf8Bytes(new
        {
            sub = login.UserId, role = login.Role, device = login.DeviceId, jti = login.Id,
            exp = DateTimeOffset.UtcNow.AddHours(12).ToUnixTimeSeconds(),
        }));
        Logins[login.Id] = login;
        return $"{head}.{body}.{B64(HMACSHA256.HashData(Key, Encoding.UTF8.GetBytes(head + "." + body)))}";
    }

    /// <summary>The session a bearer token names, when its signature holds and it was not signed out.</summary>
    public Login? Bearer(HttpContext http)
    {
        var header = http.Request.Headers.Authorization.ToString();
        var parts = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..].Split('.') : [];
        if (parts.Length != 3) return null;
        var sign = Convert.ToBase64String(HMACSHA256.HashData(Key, Encoding.UTF8.GetBytes(parts[0] + "." + parts[1])))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        if (sign != parts[2]) return null;
        var seg = parts[1].Replace('-', '+').Replace('_', '/');
        var claims = JsonNode.Parse(Convert.FromBase64String(seg.PadRight(seg.Length + (4 - seg.Length % 4) % 4, '=')));
        return Logins.TryGetValue(claims?["jti"]?.ToString() ?? "", out var login)
            && DateTimeOffset.UtcNow.ToUnixTimeSeconds() < (long)claims!["exp"]! ? login : null;
    }

    /// <summary>The device the X-Lorbenia-Device-Token header (or a body's device_token) names.</summary>
    public Device? DeviceOf(HttpContext http, string? token = null)
    {
        token = token is { Length: > 0 } ? token : http.Request.Headers["X-Lorbenia-Device-Token"].ToString();
        return token.Length == 0 ? null : Devices.FirstOrDefault(d => d.Token == token);
    }

    /// <summary>The billing warning the context carries while the invoice is not paid in full.</summary>
    public object? BillingWarning() => Invoice is { } i && i.PaidMinor < i.AmountMinor ? new
    {
        invoice = new { i.Id, i.InvoiceNo, i.AmountMinor, i.PaidMinor, i.Currency, i.DueAt, i.PublicUrl },
        message = i.Message, created_at = i.CreatedAt,
    } : null;

    /// <summary>Sends one frame to every open notifications socket (of one user, when named).</summary>
    public void Push(object frame, string userId = "")
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(frame, Json);
        foreach (var (socket, user) in Sockets.ToList())
            if (socket.State == WebSocketState.Open && (userId.Length == 0 || user == userId))
                _ = socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None);
    }

    /// <summary>Adds a notification for a user and announces it on the socket.</summary>
    public Notice Notify(string userId, string kind, string category, string title, string body, string href = "")
    {
        var notice = new Notice
        {
            Key = Guid.NewGuid().ToString("N"), UserId = userId, Kind = kind, Category = category,
            Title = title, Body = body, Href = href, CreatedAt = DateTimeOffset.UtcNow,
        };
        Notifications.Add(notice);
        Push(new { type = "notification.new", payload = new { id = notice.Key, kind, category, priority = "normal", title, body, href, quiet = Quiet(userId, kind, notice.CreatedAt), merged = false } }, userId);
        return notice;
    }

    /// <summary>A test's own way to mark the invoice paid: the warning goes and the tills hear of it.</summary>
    public void Pay()
    {
        lock (Gate)
        {
            if (Invoice is { } i) i.PaidMinor = i.AmountMinor;
            Push(new { type = "billing_warning" });
        }
    }
}

public sealed class Device
{
    public string Id { get; set; } = "";
    public string Token { get; set; } = "";
    public string TerminalId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Platform { get; set; } = "";
    public DateTimeOffset LastSeen { get; set; }
    public JsonObject Status { get; set; } = [];
    /// <summary>Fleet commands waiting for this device: {id, kind, payload}; acked ones leave.</summary>
    public List<JsonObject> Commands { get; set; } = [];
}

public sealed class Role
{
    public string Name { get; set; } = "";
    public Dictionary<string, JsonNode?> Grants { get; set; } = [];
}

public sealed class Invoice
{
    public string Id { get; set; } = "";
    public string InvoiceNo { get; set; } = "";
    public long AmountMinor { get; set; }
    public long PaidMinor { get; set; }
    public string Currency { get; set; } = "IDR";
    public string DueAt { get; set; } = "";
    public string PublicUrl { get; set; } = "";
    public string Message { get; set; } = "";
    public string CreatedAt { get; set; } = "";
    /// <summary>The owner sent a proof of payment that nobody has checked yet.</summary>
    public bool ProofPending { get; set; }
}

public sealed class Releases
{
    public string Minimum { get; set; } = "";
    public string Stable { get; set; } = "";
    public string Beta { get; set; } = "";
    public string BaseUrl { get; set; } = "";
}

public sealed class Sale
{
    public string Id { get; set; } = "";
    public string NoRef { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; }
    public string StoreId { get; set; } = "";
    public string CashierId { get; set; } = "";
    public string RegisterSessionId { get; set; } = "";
    public long Total { get; set; }
    public long Paid { get; set; }
    public string Status { get; set; } = "completed";
    public string PaymentMethod { get; set; } = "cash";
    public List<JsonObject> Items { get; set; } = [];
    /// <summary>{method, amount}</summary>
    public List<JsonObject> Payments { get; set; } = [];
}

public sealed class RegisterSession
{
    public string Id { get; set; } = "";
    public string RegisterCode { get; set; } = "";
    public string StoreId { get; set; } = "";
    public string UserId { get; set; } = "";
    public DateTimeOffset OpenedAt { get; set; }
    public DateTimeOffset? ClosedAt { get; set; }
    public long OpeningBalance { get; set; }
}

public sealed class Clock
{
    public string Id { get; set; } = "";
    public string UserId { get; set; } = "";
    public DateTimeOffset ClockIn { get; set; }
    public DateTimeOffset? ClockOut { get; set; }
}

public sealed partial class Notice
{
    public string Key { get; set; } = "";
    public string UserId { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Category { get; set; } = "";
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    public string Href { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; }
    public bool Read { get; set; }
}

/// <summary>One signed-in session: an owner or manager at the pairing step, or an operator at a till.</summary>
public sealed record Login(string Id, string UserId, string Role, string DeviceId);

/// <summary>A Google sign-in under way: the PKCE challenge, the loopback address and the code handed out.</summary>
public sealed record Flow(string Challenge, string Redirect, string Code = "");
