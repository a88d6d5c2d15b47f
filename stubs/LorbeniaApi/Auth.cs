using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Lorbenia.Core.Net;

namespace Lorbenia.Api;

/// <summary>The till's start and shell: pairing (by code, or by an owner or manager's login with its
/// one-time code or Google step), operators' PIN and badge sign-in, the signed-in context with
/// grants and the billing warning, tenant settings, the fleet heartbeat, releases, crash reports,
/// string overrides, legal marks, entitlements and the notifications socket.</summary>
public static class AuthEndpoints
{
    const string RefreshCookie = "lorbenia_refresh";

    public static void MapAuth(this WebApplication app, State state)
    {
        app.MapPost("/device/terminal/pair", (JsonObject body) =>
        {
            lock (state.Gate)
            {
                var code = Json.Str(body, "code");
                var terminal = state.Terminals.FirstOrDefault(t => t.PairingCode.Length > 0 && t.PairingCode == code);
                if (terminal is null) return Api.Error(404, "pairing_code_invalid", "No terminal shows this code.");
                if (!terminal.Enabled) return Api.Error(409, "terminal_unavailable", "This terminal is disabled.");
                var device = Pair(state, terminal, body);
                var store = state.StoreOf(terminal.StoreId);
                return Results.Ok(new
                {
                    device_token = device.Token, device_id = device.Id,
                    terminal = new { terminal.Id, terminal.Name, terminal.Code, terminal.StoreId, store_code = store.Code },
                    store = new { store.Id, store.Name, store.Code },
                    tenant = new { state.Tenant.Id, state.Tenant.Name, state.Tenant.BusinessType },
                });
            }
        });

        app.MapPost("/auth/login", (JsonObject body, HttpContext http) =>
        {
            lock (state.Gate)
            {
                var identity = Json.Str(body, "identity").Trim();
                var user = state.Users.FirstOrDefault(u => u.Email.Length > 0 && u.Email.Equals(identity, StringComparison.OrdinalIgnoreCase));
                if (user is null || user.Password.Length == 0 || user.Password != Json.Str(body, "password"))
                    return Api.Error(401, "invalid_credentials", "Wrong e-mail or password.");
                if (user.TotpSecret.Length == 0) return SignedIn(state, http, user);
                var challenge = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                state.Challenges[challenge] = user.Id;
                return Results.Ok(new { totp_required = true, challenge });
            }
        });

        app.MapPost("/auth/login/totp", (JsonObject body, HttpContext http) =>
        {
            lock (state.Gate)
            {
                if (!state.Challenges.TryGetValue(Json.Str(body, "challenge"), out var id))
                    return Api.Error(401, "challenge_expired", "Sign in again.");
                var user = state.Users.First(u => u.Id == id);
                if (!Totp.Valid(user.TotpSecret, Json.Str(body, "code").Trim(), DateTimeOffset.UtcNow))
                    return Api.Error(401, "totp_invalid", "Wrong one-time code.");
                state.Challenges.Remove(Json.Str(body, "challenge"));
                return SignedIn(state, http, user);
            }
        });

        // Google is not reachable here: its authorize page signs the browser in as the tenant's owner
        // and sends it back to the till's loopback address, as Google would after a consent.
        app.MapPost("/auth/native/google/start", (JsonObject body) =>
        {
            lock (state.Gate)
            {
                var redirect = Json.Str(body, "redirect_uri");
                if (!redirect.StartsWith("http://127.0.0.1:", StringComparison.Ordinal))
                    return Api.Error(400, "redirect_invalid", "Only a loopback address may receive the sign-in.");
                var flow = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                state.Flows[flow] = new Flow(Json.Str(body, "challenge"), redirect);
                return Results.Ok(new { flow, authorize_path = "/auth/native/google/authorize?flow=" + flow });
            }
        });

        app.MapGet("/auth/native/google/authorize", (string? flow) =>
        {
            lock (state.Gate)
            {
                if (flow is null || !state.Flows.TryGetValue(flow, out var f)) return Results.NotFound();
                var code = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                state.Flows[flow] = f with { Code = code };
                return Results.Redirect($"{f.Redirect}?flow={flow}&code={code}");
            }
        });

        app.MapPost("/auth/native/google/exchange", (JsonObject body, HttpContext http) =>
        {
            lock (state.Gate)
            {
                var flow = Json.Str(body, "flow");
                if (!state.Flows.TryGetValue(flow, out var f) || f.Code.Length == 0 || f.Code != Json.Str(body, "code"))
                    return Api.Error(401, "google_failed", "The sign-in did not complete.");
                var proof = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(Json.Str(body, "verifier"))))
                    .TrimEnd('=').Replace('+', '-').Replace('/', '_');
                if (proof != f.Challenge) return Api.Error(401, "google_failed", "The sign-in did not complete.");
                state.Flows.Remove(flow);
                return SignedIn(state, http, state.Owner);
            }
        });

        app.MapGet("/terminals", (HttpContext http) =>
        {
            lock (state.Gate)
            {
                if (Manager(state, http) is not null and var refused) return refused;
                return Results.Ok(new
                {
                    terminals = state.Terminals.Select(t =>
                    {
                        var store = state.StoreOf(t.StoreId);
                        return new
                        {
                            t.Id, t.Name, t.Code, t.StoreId, store_name = store.Name, store_code = store.Code,
                            t.IsBase, t.Enabled, t.SharedOperator, assigned_user_id = t.AssignedUserId.Length > 0 ? t.AssignedUserId : null,
                        };
                    }),
                });
            }
        });

        app.MapPost("/terminals/{id}/pair", (string id, JsonObject body, HttpContext http) =>
        {
            lock (state.Gate)
            {
                if (Manager(state, http) is not null and var refused) return refused;
                var terminal = state.Terminals.FirstOrDefault(t => t.Id == id);
                if (terminal is null) return Api.Error(404, "not_found", "No such terminal.");
                if (!terminal.Enabled || (!terminal.SharedOperator && terminal.AssignedUserId.Length == 0))
                    return Api.Error(409, "terminal_unavailable", "This terminal cannot be paired.");
                var device = Pair(state, terminal, body);
                return Results.Ok(new
                {
                    device_token = device.Token, device_id = device.Id,
                    terminal = new { terminal.Id, terminal.Name, terminal.Code, terminal.StoreId },
                });
            }
        });

        app.MapGet("/auth/native/context", (HttpContext http) =>
        {
            lock (state.Gate)
            {
                if (Who(state, http, out var login) is { } refused) return refused;
                var user = state.Users.First(u => u.Id == login.UserId);
                var terminal = state.Terminals.FirstOrDefault(t => t.Id == state.Devices.FirstOrDefault(d => d.Id == login.DeviceId)?.TerminalId);
                var store = state.StoreOf(terminal?.StoreId ?? "");
                var role = state.Roles.GetValueOrDefault(user.Role) ?? new Role();
                return Results.Ok(new
                {
                    currency = state.Tenant.Currency, timezone = state.Tenant.Timezone,
                    store_name = store.Name, store_code = store.Code,
                    tenant_id = state.Tenant.Id, tenant_name = state.Tenant.Name, business_type = state.Tenant.BusinessType,
                    role = new { name = role.Name, owner = user.Role == "owner" },
                    grants = user.Role == "owner" ? [] : role.Grants,
                    billing_warning = state.BillingWarning(),
                });
            }
        });

        app.MapPost("/auth/logout", (HttpContext http) => SignOut(state, http));
        app.MapPost("/auth/native/logout", (HttpContext http) => SignOut(state, http));

        app.MapPost("/auth/refresh", (HttpContext http) =>
        {
            lock (state.Gate)
            {
                var cookie = http.Request.Cookies[RefreshCookie] ?? "";
                if (!state.Refreshes.TryGetValue(cookie, out var login)) return Api.Error(401, "refresh_invalid", "Sign in again.");
                if (login.DeviceId.Length > 0 && state.Devices.All(d => d.Id != login.DeviceId))
                    return Api.Error(401, "device_unavailable", "This device was removed.");
                return Results.Ok(new { access_token = state.Issue(login with { Id = Guid.NewGuid().ToString("N") }) });
            }
        });

        app.MapGet("/auth/native/operators", (HttpContext http) =>
        {
            lock (state.Gate)
            {
                if (Till(state, http) is not { } device) return Unavailable();
                var terminal = state.Terminals.First(t => t.Id == device.TerminalId);
                return Results.Ok(new
                {
                    operators = state.Users.Where(u => u.Pin.Length > 0 && (terminal.SharedOperator || u.Id == terminal.AssignedUserId))
                        .Select(u => new { u.Id, u.Name, u.Role, avatar_url = "" }),
                });
            }
        });

        app.MapPost("/auth/native/login", (JsonObject body, HttpContext http) =>
        {
            lock (state.Gate)
            {
                if (Till(state, http, Json.Str(body, "device_token")) is not { } device) return Unavailable();
                var pin = Json.Str(body, "pin");
                var id = Json.Str(body, "user_id");
                var named = id.Length > 0 ? state.Users.FirstOrDefault(u => u.Id == id) : null;
                var user = id.Length > 0 ? named : state.Users.FirstOrDefault(u => u.Pin.Length > 0 && u.Pin == pin);
                if (user is { Locked: true }) return Api.Error(403, "operator_locked", "This operator is locked.");
                if (user is null || user.Pin.Length == 0 || user.Pin != pin)
                {
                    // Five wrong PINs in a row lock the operator who was named.
                    if (named is not null && ++named.FailedPins >= 5) named.Locked = true;
                    return Api.Error(401, "pin_invalid", "Wrong PIN.");
                }
                user.FailedPins = 0;
                return Operator(state, http, user, device);
            }
        });

        app.MapPost("/auth/native/badge", (JsonObject body, HttpContext http) =>
        {
            lock (state.Gate)
            {
                if (Till(state, http, Json.Str(body, "device_token")) is not { } device) return Unavailable();
                var uid = Json.Str(body, "uid").Trim();
                var user = state.Users.FirstOrDefault(u => u.Badge.Length > 0 && u.Badge.Equals(uid, StringComparison.OrdinalIgnoreCase));
                if (user is null) return Api.Error(401, "badge_unknown", "Nobody carries this badge.");
                if (user.Locked) return Api.Error(403, "operator_locked", "This operator is locked.");
                return Operator(state, http, user, device);
            }
        });

        app.MapDelete("/device/self", (HttpContext http) =>
        {
            lock (state.Gate)
            {
                if (Till(state, http) is not { } device) return Unavailable();
                state.Devices.Remove(device);
                foreach (var (key, login) in state.Logins.Where(l => l.Value.DeviceId == device.Id).ToList()) state.Logins.Remove(key);
                return Results.Ok(new { });
            }
        });

        app.MapPost("/device/heartbeat", (JsonObject body, HttpContext http) =>
        {
            lock (state.Gate)
            {
                if (Till(state, http) is not { } device) return Unavailable();
                device.LastSeen = DateTimeOffset.UtcNow;
                device.Status = body;
                return Results.Ok(new { interval_seconds = 45, commands = device.Commands.Select(c => c.DeepClone()) });
            }
        });

        app.MapPost("/device/commands/{id}/ack", (string id, JsonObject body, HttpContext http) =>
        {
            lock (state.Gate)
            {
                if (Till(state, http) is not { } device) return Unavailable();
                // A pending command is sent again with the next beat; done or failed ones are finished.
                if (Json.Str(body, "status") != "pending") device.Commands.RemoveAll(c => Json.Str(c, "id") == id);
                return Results.Ok(new { });
            }
        });

        app.MapGet("/settings/tenant", (HttpContext http) =>
        {
            lock (state.Gate)
            {
                if (Who(state, http, out _) is { } refused) return refused;
                var store = state.Stores[0];
                return Results.Ok(new
                {
                    settings = state.TenantSettings.DeepClone(),
                    profile = state.TenantSettings["profile"]?.DeepClone() ?? new JsonObject { ["address"] = store.Name },
                    platform = new { app_url = Api.Url.Replace(":3110", ":3121"), receipt_watermark = false },
                });
            }
        });

        app.MapGet("/entitlements", (HttpContext http) =>
        {
            lock (state.Gate)
            {
                if (Who(state, http, out _) is { } refused) return refused;
                return Results.Ok(new { entitlements = new Dictionary<string, bool>(state.Entitlements) });
            }
        });

        app.MapPost("/billing-warning/check", (HttpContext http) =>
        {
            lock (state.Gate)
            {
                if (Who(state, http, out _) is { } refused) return refused;
                return Results.Ok(new { billing_warning = state.BillingWarning(), proof_pending = state.Invoice?.ProofPending ?? false });
            }
        });

        app.MapPost("/legal/accept", (JsonObject body, HttpContext http) =>
        {
            lock (state.Gate)
            {
                if (Who(state, http, out var login) is { } refused) return refused;
                body["user_id"] = login.UserId;
                body["accepted_at"] = DateTimeOffset.UtcNow;
                state.LegalAccepts.Add(body);
                return Results.Ok(new { });
            }
        });

        app.MapGet("/public/desktop/releases", () =>
        {
            lock (state.Gate)
            {
                var r = state.Releases;
                return Results.Ok(new
                {
                    minimum = new { desktop = r.Minimum },
                    channels = new { stable = new { version = r.Stable }, beta = new { version = r.Beta } },
                    base_url = r.BaseUrl,
                });
            }
        });

        app.MapPost("/public/crash", (JsonObject body) =>
        {
            lock (state.Gate)
            {
                body["received_at"] = DateTimeOffset.UtcNow;
                state.Crashes.Add(body);
                return Results.Ok(new { });
            }
        });

        app.MapGet("/public/i18n/overrides", (string? locale) =>
        {
            lock (state.Gate)
            {
                var strings = state.Overrides.GetValueOrDefault(locale ?? "") ?? [];
                // The version changes whenever the strings do, so a cached pack is replaced.
                var version = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\n', strings.OrderBy(s => s.Key)))))[..12];
                return Results.Ok(new { version, strings });
            }
        });

        app.MapPost("/auth/tickets", (HttpContext http) =>
        {
            lock (state.Gate)
            {
                if (Who(state, http, out var login) is { } refused) return refused;
                var ticket = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                state.Tickets[ticket] = login;
                return Results.Ok(new { ticket });
            }
        });

        app.UseWebSockets();
        app.Map("/notifications/ws", async (HttpContext http, string? ticket) =>
        {
            Login? login;
            lock (state.Gate)
                if (!state.Tickets.Remove(ticket ?? "", out login)) { http.Response.StatusCode = 401; return; }
            if (!http.WebSockets.IsWebSocketRequest) { http.Response.StatusCode = 400; return; }
            using var socket = await http.WebSockets.AcceptWebSocketAsync();
            lock (state.Gate) state.Sockets.Add((socket, login.UserId));
            var buffer = new byte[1024];
            try
            {
                // The client sends nothing; reading waits for its close.
                while (socket.State == WebSocketState.Open
                    && (await socket.ReceiveAsync(buffer, http.RequestAborted)).MessageType != WebSocketMessageType.Close) { }
            }
            catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
            lock (state.Gate) state.Sockets.RemoveAll(s => s.Socket == socket);
        });

        app.MapGet("/notifications", (HttpContext http, int? unread) =>
        {
            lock (state.Gate)
            {
                if (Who(state, http, out var login) is { } refused) return refused;
                var mine = state.Notifications.Where(n => n.UserId.Length == 0 || n.UserId == login.UserId).ToList();
                return Results.Ok(new
                {
                    unread = mine.Count(n => !n.Read),
                    notifications = mine.Where(n => unread != 1 || !n.Read).OrderByDescending(n => n.CreatedAt).Select(n => new
                    {
                        n.Key, n.Kind, n.Category, @params = new { at = n.CreatedAt }, n.Title, n.Body, n.Href, n.CreatedAt, n.Read,
                    }),
                });
            }
        });
    }

    static Device Pair(State state, Terminal terminal, JsonObject body)
    {
        var device = new Device
        {
            Id = Guid.NewGuid().ToString("N"), Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)),
            TerminalId = terminal.Id, Name = Json.Str(body, "device_name"), Platform = Json.Str(body, "platform"),
            LastSeen = DateTimeOffset.UtcNow,
        };
        state.Devices.Add(device);
        return device;
    }

    /// <summary>Signs the user in and sets the refresh cookie the client keeps.</summary>
    static string Start(State state, HttpContext http, User user, string deviceId)
    {
        var login = new Login(Guid.NewGuid().ToString("N"), user.Id, user.Role, deviceId);
        var refresh = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        state.Refreshes[refresh] = login;
        http.Response.Cookies.Append(RefreshCookie, refresh, new CookieOptions { HttpOnly = true, Path = "/auth" });
        return state.Issue(login);
    }

    static IResult SignedIn(State state, HttpContext http, User user) =>
        Results.Ok(new { access_token = Start(state, http, user, "") });

    static IResult Operator(State state, HttpContext http, User user, Device device) => Results.Ok(new
    {
        access_token = Start(state, http, user, device.Id),
        user = new { user.Id, user.Name, user.Role, avatar_url = "" },
    });

    static IResult SignOut(State state, HttpContext http)
    {
        lock (state.Gate)
        {
            if (state.Bearer(http) is { } login) state.Logins.Remove(login.Id);
            state.Refreshes.Remove(http.Request.Cookies[RefreshCookie] ?? "");
            http.Response.Cookies.Delete(RefreshCookie, new CookieOptions { Path = "/auth" });
            return Results.Ok(new { });
        }
    }

    static IResult Unavailable() => Api.Error(401, "device_unavailable", "This device is not paired with the store any more.");

    /// <summary>The paired device calling; null when its token is unknown or removed.</summary>
    static Device? Till(State state, HttpContext http, string? token = null) => state.DeviceOf(http, token);

    /// <summary>Null when a signed-in user calls, else the answer to send; a till's session ends with its device.</summary>
    public static IResult? Who(State state, HttpContext http, out Login login)
    {
        login = state.Bearer(http)!;
        if (login is null) return Api.Error(401, "unauthorized", "Sign in first.");
        var device = login.DeviceId;
        if (device.Length > 0 && state.Devices.All(d => d.Id != device)) return Unavailable();
        return null;
    }

    static IResult? Manager(State state, HttpContext http) =>
        Who(state, http, out var login) ?? (login.Role is "owner" or "manager" ? null : Api.Error(403, "forbidden", "Only an owner or manager may pair a till."));
}

/// <summary>RFC 6238 one-time codes (30 s steps, 6 digits, HMAC-SHA1), one step of clock drift allowed.</summary>
public static class Totp
{
    public static string Code(string secret, DateTimeOffset at)
    {
        var key = Base32(secret);
        var step = BitConverter.GetBytes(at.ToUnixTimeSeconds() / 30);
        if (BitConverter.IsLittleEndian) Array.Reverse(step);
        var hash = HMACSHA1.HashData(key, step);
        var o = hash[^1] & 0xF;
        var n = ((hash[o] & 0x7F) << 24 | hash[o + 1] << 16 | hash[o + 2] << 8 | hash[o + 3]) % 1_000_000;
        return n.ToString("D6");
    }

    public static bool Valid(string secret, string code, DateTimeOffset now) =>
        secret.Length > 0 && new[] { -30, 0, 30 }.Any(d => Code(secret, now.AddSeconds(d)) == code);

    static byte[] Base32(string text)
    {
        var bits = 0;
        var value = 0;
        var bytes = new List<byte>();
        foreach (var c in text.ToUpperInvariant().TrimEnd('='))
        {
            value = value << 5 | "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(c);
            if ((bits += 5) >= 8) bytes.Add((byte)(value >> (bits -= 8)));
        }
        return [.. bytes];
    }
}
