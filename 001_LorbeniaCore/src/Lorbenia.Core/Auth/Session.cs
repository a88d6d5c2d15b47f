using System.Text.Json.Nodes;
using CommunityToolkit.Mvvm.ComponentModel;
using Lorbenia.Core.Net;
using Lorbenia.Core.Pos;
using Lorbenia.Core.Shell;

namespace Lorbenia.Core.Auth;

public enum Stage { Loading, Unbound, Unreadable, Locked, Ready, DeviceLost }

/// <summary>The two things the machine has to remember: which store this till is bound to, and
/// who is at it. Pairing writes the binding; PIN or badge entry attaches an operator to it.</summary>
public sealed partial class Session : ObservableObject
{
    readonly ApiClient api;
    readonly DeviceStore store;

    // A till is in exactly one stage: Unbound → pair → Locked → PIN → Ready → sign out → Locked,
    // or Unpair → Unbound. The binding is saved before the stage advances.
    [ObservableProperty] Stage stage;
    [ObservableProperty] Binding? binding;
    // Who is at the till. Nothing of an operator's is stored.
    [ObservableProperty] Operator? current;
    /// <summary>
    /// Placeholder selling context until a sign-in reads the real one.
    /// </summary>
    [ObservableProperty] TxContext context = new("IDR", "UTC", "", "", "");
    [ObservableProperty] bool screenLocked;

    /// <summary>The tenant's settings as /settings/tenant returns them: its `settings` object with
    /// `profile` and `platform` added.</summary>
    [ObservableProperty] JsonObject tenantSettings = new();

    /// <summary>The grants of the signed-in role as /auth/native/context returns them (`role`,
    /// `grants`); null until read, and then every check falls back to the role's own rules.</summary>
    [ObservableProperty] Permissions? permissions;
    DateTime permissionsRead;

    /// <summary>Each /auth/native/context reply as read; it carries the billing warning.</summary>
    public event Action<JsonObject>? ContextRead;

    public ApiClient Api => api;

    public Session(ApiClient api, DeviceStore store)
    {
        this.api = api;
        this.store = store;
        // The server no longer accepts this device: forget the binding before announcing it.
        api.DeviceUnavailable += () => { Forget(); Stage = Stage.DeviceLost; };
        api.SessionExpired += () =>
        {
            // Only a signed-in till walks back to Locked; anything else is left to its own page.
            if (Stage != Stage.Ready) return;
            // Only the access token goes; the device token and binding remain.
            api.AccessToken = "";
            Current = null;
            Stage = Stage.Locked;
        };
    }

    public void Start()
    {
        try
        {
            Binding = store.Read();
            // With no binding the device token is emptied, not left from before.
            api.DeviceToken = Binding?.Token ?? "";
            // An unreadable binding throws before Stage is set here; the catch sets Unreadable
            // instead.
            Stage = Binding is null ? Stage.Unbound : Stage.Locked;
        }
        catch (UnreadableBinding)
        {
            // The stored binding exists but cannot be read; Recover decides what happens to it.
            Stage = Stage.Unreadable;
        }
    }

    /// <summary>Deletes a binding that could not be read and returns to the unbound state. No
    /// request is made on its behalf.</summary>
    public void Recover()
    {
        store.Clear();
        Forget();
        Stage = Stage.Unbound;
    }

    /// <summary>The shape of a terminal binding, whichever way it arrived. The store id falls back
    /// from the terminal to the store object; the store code from the store object to the
    /// terminal.</summary>
    static Binding Read(JsonObject body, string role)
    {
        var terminal = Json.Obj(body, "terminal");
        var store = Json.Obj(body, "store");
        var tenant = Json.Obj(body, "tenant");
        var storeId = Json.Str(terminal, "store_id");
        var code = Json.Str(store, "code");
        return new Binding(
            Token: Json.Str(body, "device_token"),
            DeviceId: Json.Str(body, "device_id"),
            TerminalId: Json.Str(terminal, "id"),
            TerminalName: Json.Str(terminal, "name"),
            TerminalCode: Json.Str(terminal, "code"),
            StoreId: storeId.Length > 0 ? storeId : Json.Str(store, "id"),
            StoreName: Json.Str(store, "name"),
            TenantId: Json.Str(tenant, "id"),
            TenantName: Json.Str(tenant, "name"),
            BusinessType: Json.Str(tenant, "business_type"),
            Role: role,
            StoreCode: code is { Length: > 0 } ? code : Json.Str(terminal, "store_code"));
    }

    void Bind(Binding next)
    {
        // Saved first: if Save throws, the binding, tokens and stage all stay as they were.
        store.Save(next);
        Binding = next;
        api.DeviceToken = next.Token;
        api.AccessToken = "";
        Current = null;
        Stage = Stage.Locked;
    }

    /// <summary>Pair with a code the terminal displayed, typed here. The code names a terminal;
    /// the role is the device's own choice.</summary>
    public async Task PairWithCode(string raw, string role, CancellationToken token = default)
    {
        // Everything but letters and digits is dropped, so a hyphenated label still matches.
        var code = new string(raw.ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
        var body = await api.Post("/device/terminal/pair", new JsonObject
        {
            ["code"] = code,
            ["device_name"] = Machine.Name,
            ["platform"] = "windows",
        }, token);
        Bind(Read(body, role));
    }

    LoginStep Accept(JsonObject body)
    {
        // Password change or enrolment wins over TOTP. Neither step, nor TOTP, stores an access
        // token; only Done does.
        if (Json.Bool(body, "password_change_required") || Json.Bool(body, "enrol")) return new LoginStep.SecuritySetup();
        if (Json.Bool(body, "totp_required"))
            return new LoginStep.Totp(Json.Str(body, "challenge"));
        api.AccessToken = Json.Str(body, "access_token");
        return new LoginStep.Done();
    }

    /// <summary>Sign in with an operator's identity and password.</summary>
    public async Task<LoginStep> Login(string identity, string password,
        CancellationToken token = default) => Accept(await api.Post("/auth/login", new JsonObject
        {
            ["identity"] = identity,
            ["password"] = password,
        }, token));

    /// <summary>
    /// Answers the challenge returned by a TOTP step, and can itself lead to any step.
    /// </summary>
    public async Task<LoginStep> Totp(string challenge, string code,
        CancellationToken token = default) => Accept(await api.Post("/auth/login/totp", new JsonObject
        {
            ["challenge"] = challenge,
            ["code"] = code,
        }, token));

    /// <summary>Google sign-in through the system browser and a loopback redirect.</summary>
    public async Task<LoginStep> Google(CancellationToken token = default) =>
        Accept(await GoogleLoopback.SignIn(api, token));

    /// <summary>The role in the access token's claims, read without a round trip. The server signs
    /// the token, so it is only read here, not verified.</summary>
    public string SignedInRole()
    {
        try
        {
            // base64url, not base64: the payload part may contain '-' and '_'.
            var seg = api.AccessToken.Split('.')[1].Replace('-', '+').Replace('_', '/');
            // Pads to a multiple of four, which Convert.FromBase64String requires. A 10-character
            // segment gets (4 - 2) % 4 = 2 '=' signs and becomes 12. An 8-character one gets (4 -
            // 0) % 4 = 0 and stays as it is.
            seg = seg.PadRight(seg.Length + (4 - seg.Length % 4) % 4, '=');
            // An unreadable token answers "" (fail closed).
            return Json.Str(JsonNode.Parse(System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(seg))), "role");
        }
        catch (Exception e) when (e is FormatException or System.Text.Json.JsonException or IndexOutOfRangeException)
        { return ""; }
    }

    public async Task<List<JsonObject>> Terminals(CancellationToken token = default) =>
        Json.List(await api.Get("/terminals", token), "terminals").ToList();

    /// <summary>Connect a terminal picked by the signed-in operator. The pair reply carries no
    /// tenant, so the store and tenant are read from the native context (store name and code fall
    /// back to the terminal list), then the operator session is closed and the till bound.</summary>
    public async Task PairWithLogin(string terminalId, string role, CancellationToken token = default)
    {
        var body = await api.Post($"/terminals/{terminalId}/pair",
            new JsonObject { ["device_name"] = Machine.Name }, token);
        var terminal = Json.Obj(body, "terminal");
        JsonObject? ctx = null;
        // A failed read leaves ctx null. The store name and code then come from the terminal list.
        try { ctx = await api.Get("/auth/native/context", token); } catch (ApiException) { }
        var combined = new JsonObject
        {
            ["device_token"] = Json.Str(body, "device_token"),
            ["device_id"] = Json.Str(body, "device_id"),
            ["terminal"] = terminal.DeepClone(),
            ["store"] = new JsonObject {
                ["id"] = Json.Str(terminal, "store_id"),
                ["name"] = Json.Str(ctx, "store_name") is { Length: > 0 } storeName ? storeName
                    : await StoreField(Json.Str(terminal, "store_id"), "store_name", token),
                ["code"] = Json.Str(ctx, "store_code") is { Length: > 0 } storeCode ? storeCode
                    : await StoreField(Json.Str(terminal, "store_id"), "store_code", token) },
            ["tenant"] = new JsonObject {
                ["id"] = Json.Str(ctx, "tenant_id"),
                ["name"] = Json.Str(ctx, "tenant_name"),
                ["business_type"] = Json.Str(ctx, "business_type") },
        };
        // The signed-in operator's session exists only to pick the terminal. It is closed and its
        // cookies dropped before the till is bound.
        try { await api.Post("/auth/logout", null, token); }
        catch (ApiException) { }
        api.ClearCookies();
        Bind(Read(combined, role));
    }

    async Task<string> StoreField(string storeId, string field, CancellationToken token)
    {
        try
        {
            var row = (await Terminals(token)).FirstOrDefault(t => Json.Str(t, "store_id") == storeId);
            // With no terminal in the store, or on an API failure, the answer is "".
            return (row is null ? null : Json.Str(row, field)) ?? "";
        }
        catch (ApiException) { return ""; }
    }

    /// <summary>The operators who may sign in at this terminal, each with their own role.</summary>
    public async Task<List<Operator>> Operators(CancellationToken token = default) =>
        Json.List(await api.Get("/auth/native/operators", token), "operators")
            .Select(o => new Operator(Json.Str(o, "id"), Json.Str(o, "name"), Json.Str(o, "role"),
                Json.Str(o, "avatar_url")))
            .ToList();

    /// <summary>Completes either sign-in method to the signed-in state POS runs on, and reads the
    /// selling context the cashier is entitled to see.</summary>
    async Task Enter(JsonObject body, CancellationToken token)
    {
        api.AccessToken = Json.Str(body, "access_token");
        var user = Json.Obj(body, "user");
        // Another operator's grants never carry over; the same operator back from the lock keeps them.
        if (Current?.Id != Json.Str(user, "id")) Permissions = null;
        Current = new Operator(
            Id: Json.Str(user, "id"),
            Name: Json.Str(user, "name"),
            Role: Json.Str(user, "role"),
            Avatar: Json.Str(user, "avatar_url"));
        try
        {
            var ctx = await api.Get("/auth/native/context", token);
            Adopt(ctx);
            var currency = Json.Str(ctx, "currency");
            var timeZone = Json.Str(ctx, "timezone");
            Context = new TxContext(
                // Blank from the server means "IDR / UTC".
                Currency: currency.Length > 0 ? currency : "IDR",
                Timezone: timeZone.Length > 0 ? timeZone : "UTC",
                StoreName: Json.Str(ctx, "store_name"),
                TenantName: Json.Str(ctx, "tenant_name"),
                BusinessType: Json.Str(ctx, "business_type"));
            // A binding without a store code takes the context's and saves it.
            if (Binding is { } b && b.StoreCode is { Length: 0 } &&
                Json.Str(ctx, "store_code") is { Length: > 0 } scode)
            {
                // The record is copied with the new code and saved, so later starts read it from
                // the store.
                Binding = b with { StoreCode = scode };
                store.Save(Binding);
            }
        }
        catch (ApiException)
        {
        }
        // Tenant settings are read whether or not the context read succeeded.
        await RefreshTenant(token);
        // Any sign-in clears a screen lock left from before.
        ScreenLocked = false;
        Stage = Stage.Ready;
    }

    /// <summary>Re-reads the context for the signed-in role's grants (and the billing warning it
    /// carries). Unforced reads are skipped within a minute of the last one; a failure keeps the
    /// grants already held.</summary>
    public async Task RefreshPermissions(bool force = false)
    {
        // Skipped with no access token. permissionsRead starts at DateTime.MinValue, so the first
        // unforced read always goes through.
        if (api.AccessToken.Length == 0 || (!force && DateTime.UtcNow - permissionsRead < TimeSpan.FromMinutes(1))) return;
        try { Adopt(await api.Get("/auth/native/context")); }
        catch (ApiException) { }
    }

    void Adopt(JsonObject ctx)
    {
        permissionsRead = DateTime.UtcNow;
        var next = Permissions.Parse(ctx);
        // Assigns only when Raw differs, so a re-read that returns the same grants raises no
        // property change. ContextRead still fires on every read.
        if (next?.Raw != Permissions?.Raw) Permissions = next;
        ContextRead?.Invoke(ctx);
    }

    /// <summary>Reads /settings/tenant and keeps its `settings` object, with `profile` and
    /// `platform` added, in TenantSettings — replaced only when it changed. An API failure leaves
    /// the previous value in place.</summary>
    public async Task RefreshTenant(CancellationToken token = default)
    {
        try
        {
            var body = await api.Get("/settings/tenant", token);
            var settings = Json.Obj(body, "settings");
            settings["profile"] = body["profile"]?.DeepClone();
            settings["platform"] = body["platform"]?.DeepClone();
            // Compares the serialized JSON so that an identical reply leaves the same instance in
            // place and raises no change notification.
            if (settings.ToJsonString() != TenantSettings.ToJsonString()) TenantSettings = settings;
        }
        catch (ApiException) { }
    }

    /// <summary>Sign in with the PIN typed on the keypad; `userId` optionally names the operator
    /// who typed it.</summary>
    public async Task LoginPin(string pin, string? userId = null,
        CancellationToken token = default)
    {
        var body = await api.Post("/auth/native/login", new JsonObject
        {
            ["device_token"] = Binding!.Token,
            ["pin"] = pin,
            ["user_id"] = userId ?? "",
        }, token);
        await Enter(body, token);
    }

    /// <summary>Sign in with a scanned badge UID.</summary>
    public async Task LoginBadge(string uid, CancellationToken token = default)
    {
        var body = await api.Post("/auth/native/badge", new JsonObject
        {
            ["device_token"] = Binding!.Token,
            ["uid"] = uid.Trim(),
        }, token);
        await Enter(body, token);
    }

    /// <summary>Locks the screen without changing who is signed in.</summary>
    public void LockScreen() => ScreenLocked = true;

    public void UnlockScreen() => ScreenLocked = false;

    /// <summary>End the session for whoever is at the till; the binding remains. A failed logout
    /// request still clears the session here.</summary>
    public async Task SignOut()
    {
        try { await api.Post("/auth/native/logout", null, default); }
        catch (ApiException) { }
        api.AccessToken = "";
        api.ClearCookies();
        Current = null;
        ScreenLocked = false;
        // Without a binding, signing out lands in Unbound rather than Locked.
        Stage = Binding is null ? Stage.Unbound : Stage.Locked;
    }

    /// <summary>Unpair: drain queued sales first, then delete the device slot and stop operating
    /// as this binding. The return value is the number of sales still unsynced; while it is not
    /// zero the binding is kept, because forgetting it takes the offline queue with it.</summary>
    public async Task<int> Unpair(Func<Task>? confirm = null)
    {
        var bound = Binding;
        if (bound is not null)
        {
            // The local database is disposed when the if block ends, before the device slot is
            // deleted.
            using var db = LocalDb.Open(bound);
            // Drains only when something is queued. The count is read again afterwards, because
            // the drain may leave sales pending or failed.
            if (db.Pending + db.Failed > 0)
                await new Outbox(api, db).Drain();
            var unsynced = db.Pending + db.Failed;
            // Returning here skips confirm, the device delete and the clearing, so the local queue
            // survives.
            if (unsynced > 0) return unsynced;
        }
        // Confirmed before anything irreversible is done.
        if (confirm is not null) await confirm();
        // A failed delete is ignored; the local binding is cleared regardless.
        try { await api.Delete("/device/self"); }
        catch (ApiException) { }
        store.Clear();
        Forget();
        Stage = Stage.Unbound;
        return 0;
    }

    /// <summary>This binding is gone — unpaired, unreadable, or no longer accepted by the server:
    /// cookies, tokens, the binding and the operator are cleared.</summary>
    void Forget()
    {
        api.ClearCookies();
        api.AccessToken = "";
        api.DeviceToken = "";
        Binding = null;
        Current = null;
    }
}
