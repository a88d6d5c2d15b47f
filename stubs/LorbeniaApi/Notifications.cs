using System.Globalization;
using System.Text.Json.Nodes;
using Lorbenia.Core.Net;
using Lorbenia.Core.Notify;

namespace Lorbenia.Api;

/// <summary>The notification inbox of the stand-in: the list with its filters and cursor, read marks,
/// decisions on actionable notices, the event catalog (seeded) and each user's preferences with quiet
/// hours. State changes reach the tills on the notifications socket: a stock move (a sale's too) as a
/// change signal, and stock running low as a new notification.</summary>
public sealed partial class State
{
    /// <summary>The events a user may choose channels for: {kind, category, mandatory, label{lang}, channels{channel: bool}}.</summary>
    public List<JsonObject> NoticeEvents { get; set; } = [];
    internal readonly Dictionary<string, JsonObject> NoticePrefs = [];

    /// <summary>Tells the tills which data changed, so their open screens read it again.</summary>
    public void Changed(string[] areas, string store = "") =>
        Push(new { type = "change", payload = new { areas, stores = store.Length > 0 ? [store] : Array.Empty<string>() } });

    /// <summary>After each ledger row: the change signal, and a notice when the stock falls to its alert level.</summary>
    void Moved(Movement row)
    {
        Changed(row.Kind == "sale" ? [ChangeFrame.Stock, ChangeFrame.Sales] : [ChangeFrame.Stock], row.StoreId);
        if (row.Qty >= 0 || Product(row.ProductId) is not { StockAlert: > 0 } product) return;
        var left = Qty(row.StoreId, row.ProductId, row.VariantId);
        if (left <= product.StockAlert && left - row.Qty > product.StockAlert)
            Notify("", "stock_low", "business", $"{product.Name} is running low",
                $"{left.ToString(CultureInfo.InvariantCulture)} {product.Unit} left at {StoreOf(row.StoreId).Name}.", "/inventory");
    }

    /// <summary>One user's effective choices: every catalog event with each channel it offers,
    /// the stored choice over the default (in-app and push on, e-mail for mandatory events).</summary>
    public JsonObject Prefs(string userId)
    {
        var stored = NoticePrefs.GetValueOrDefault(userId) ?? [];
        var events = new JsonObject();
        foreach (var e in NoticeEvents)
        {
            var kind = e.Str("kind");
            var cells = new JsonObject();
            foreach (var channel in Lorbenia.Core.Notify.NoticePrefs.Channels.Where(c => e.Obj("channels").Bool(c)))
                cells[channel] = e.Bool("mandatory") && channel != "whatsapp"
                    || (stored.Obj("events").Obj(kind)[channel] is JsonValue v ? v.GetValue<bool>() : channel is "in_app" or "push");
            events[kind] = cells;
        }
        return new JsonObject
        {
            ["events"] = events,
            ["quiet"] = stored["quiet"]?.DeepClone() ?? new JsonObject { ["enabled"] = false, ["start"] = "22:00", ["end"] = "07:00" },
            ["whatsapp_ready"] = false,
        };
    }

    /// <summary>Whether a notice of this kind reaches the user without a sound: in-app switched off, or
    /// the user's quiet hours (tenant time) are on now.</summary>
    public bool Quiet(string userId, string kind, DateTimeOffset now)
    {
        var prefs = Prefs(userId);
        if (prefs.Obj("events").Obj(kind)["in_app"] is JsonValue v && !v.GetValue<bool>()) return true;
        var quiet = prefs.Obj("quiet");
        if (!quiet.Bool("enabled") || !TimeOnly.TryParse(quiet.Str("start"), CultureInfo.InvariantCulture, out var start)
            || !TimeOnly.TryParse(quiet.Str("end"), CultureInfo.InvariantCulture, out var end)) return false;
        var zone = TimeZoneInfo.TryFindSystemTimeZoneById(Tenant.Timezone, out var z) ? z : TimeZoneInfo.Utc;
        var at = TimeOnly.FromDateTime(TimeZoneInfo.ConvertTime(now, zone).DateTime);
        return at.IsBetween(start, end);
    }
}

public sealed partial class Notice
{
    /// <summary>The decision an actionable notice asks for (`approve`), its id, and where it stands (pending, approved, canceled).</summary>
    public string Action { get; set; } = "";
    public string ActionId { get; set; } = "";
    public string ActionState { get; set; } = "";
}

public static class NotificationEndpoints
{
    public static void MapNotifications(this WebApplication app, State state)
    {
        app.MapGet("/notifications/list", (HttpContext http, int? limit, string? cursor, string? category, string? status,
            string? from, string? to, string? q) => Signed(state, http, login =>
        {
            var day = (string? text) => DateOnly.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : (DateOnly?)null;
            var (first, last) = (day(from), day(to));
            var found = state.Notifications.Where(n => (n.UserId.Length == 0 || n.UserId == login.UserId)
                    && (category is null or "" || n.Category == category)
                    && (status switch { "unread" => !n.Read, "read" => n.Read, _ => true })
                    && (first is null || DateOnly.FromDateTime(n.CreatedAt.UtcDateTime) >= first)
                    && (last is null || DateOnly.FromDateTime(n.CreatedAt.UtcDateTime) <= last)
                    && (q is null or "" || (n.Title + " " + n.Body).Contains(q, StringComparison.OrdinalIgnoreCase)))
                .OrderByDescending(n => n.CreatedAt).ToList();
            var skip = int.TryParse(cursor, out var c) ? c : 0;
            var page = found.Skip(skip).Take(limit ?? 20).ToList();
            return Results.Ok(new
            {
                notifications = page.Select(n => new
                {
                    n.Key, n.Kind, n.Category, @params = new { at = n.CreatedAt }, n.Title, n.Body, n.Href, n.CreatedAt, n.Read,
                    n.Action, n.ActionId, n.ActionState,
                }),
                next_cursor = skip + page.Count < found.Count ? (skip + page.Count).ToString(CultureInfo.InvariantCulture) : "",
            });
        }));

        app.MapPost("/notifications/read", (HttpContext http, JsonObject body) => Signed(state, http, login =>
        {
            var key = Json.Str(body, "key");
            var all = Json.Bool(body, "all");
            foreach (var n in state.Notifications.Where(n => (n.UserId.Length == 0 || n.UserId == login.UserId) && (all || n.Key == key)))
                n.Read = true;
            return Results.Ok(new { });
        }));

        app.MapPost("/notifications/action/{id}", (HttpContext http, string id, JsonObject body) => Signed(state, http, login =>
        {
            if (state.Notifications.FirstOrDefault(n => n.ActionId == id && (n.UserId.Length == 0 || n.UserId == login.UserId)) is not { } notice)
                return Api.Error(404, "action_not_found", "No such request.");
            if (notice.ActionState != "pending") return Api.Error(409, "action_decided", "This request was already decided.");
            if (login.Role is not ("owner" or "manager")) return Api.Error(403, "forbidden", "Only an owner or manager may decide.");
            notice.ActionState = Json.Str(body, "action") == "approve" ? "approved" : "canceled";
            notice.Read = true;
            return Results.Ok(new { action_state = notice.ActionState });
        }));

        app.MapGet("/notifications/catalog", (HttpContext http) => Signed(state, http, _ => Results.Ok(new
        {
            categories = state.NoticeEvents.Select(e => Json.Str(e, "category")).Distinct(),
            events = state.NoticeEvents,
        })));

        app.MapGet("/notifications/preferences", (HttpContext http) => Signed(state, http, login => Results.Ok(state.Prefs(login.UserId))));

        app.MapPut("/notifications/preferences", (HttpContext http, JsonObject body) => Signed(state, http, login =>
        {
            var stored = state.NoticePrefs.TryGetValue(login.UserId, out var s) ? s : state.NoticePrefs[login.UserId] = [];
            foreach (var (kind, cells) in Json.Obj(body, "events"))
            {
                var e = state.NoticeEvents.FirstOrDefault(e => Json.Str(e, "kind") == kind);
                if (e is null) return Api.Error(422, "event_unknown", kind);
                var mine = stored["events"] as JsonObject ?? (JsonObject)(stored["events"] = new JsonObject());
                var row = mine[kind] as JsonObject ?? (JsonObject)(mine[kind] = new JsonObject());
                foreach (var (channel, on) in cells as JsonObject ?? [])
                {
                    if (!Json.Bool(Json.Obj(e, "channels"), channel)) return Api.Error(422, "channel_unavailable", channel);
                    if (Json.Bool(e, "mandatory")) return Api.Error(422, "event_mandatory", kind);
                    row[channel] = on?.DeepClone();
                }
            }
            if (body["quiet"] is JsonObject quiet)
            {
                if (!Lorbenia.Core.Notify.NoticePrefs.ValidTime(Json.Str(quiet, "start")) || !Lorbenia.Core.Notify.NoticePrefs.ValidTime(Json.Str(quiet, "end")))
                    return Api.Error(422, "quiet_invalid", "Quiet hours are HH:mm.");
                stored["quiet"] = quiet.DeepClone();
            }
            return Results.Ok(new { });
        }));
    }

    static IResult Signed(State state, HttpContext http, Func<Login, IResult> work)
    {
        lock (state.Gate) return AuthEndpoints.Who(state, http, out var login) ?? work(login);
    }
}
