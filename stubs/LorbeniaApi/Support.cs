using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Lorbenia.Core.Chat;
using Lorbenia.Core.Net;

namespace Lorbenia.Api;

/// <summary>Stand-in for the support desk behind the chat bubble: conversations and their messages,
/// uploads, the help articles (seeded) and the chat socket. The desk's side is a plain stand-in too:
/// the assistant answers each message with the help articles its words find, and once a person is
/// asked for an agent comes online, takes the conversation over, answers, and resolves it when
/// thanked; each step is told on the socket (typing, read receipts, presence, updates), and an agent's
/// answer is a notification too.</summary>
public sealed partial class State
{
    public List<ChatTopic> ChatTopics { get; set; } = [];
    public List<HelpArticle> HelpArticles { get; set; } = [];
    public string AgentName { get; set; } = "Rina";
    internal readonly List<Chat> Chats = [];
    internal readonly Dictionary<string, (string Name, string Mime, byte[] Bytes)> Uploads = [];
    internal readonly List<WebSocket> ChatSockets = [];

    /// <summary>Sends one frame about a conversation to every open chat socket.</summary>
    public void Tell(string type, string conversation, JsonNode payload)
    {
        var bytes = Encoding.UTF8.GetBytes(new JsonObject { ["type"] = type, ["conversation_id"] = conversation, ["payload"] = payload }.ToJsonString());
        foreach (var socket in ChatSockets.ToList())
            if (socket.State == WebSocketState.Open)
                _ = socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None);
    }

    public bool AgentsOnline => Chats.Any(c => c.Status == "open");

    public JsonObject ChatConfig() => new()
    {
        ["enabled"] = true, ["ai"] = true, ["agents_online"] = AgentsOnline,
        ["topics"] = new JsonArray([.. ChatTopics.Select(t => (JsonNode)new JsonObject { ["id"] = t.Id, ["label"] = t.Label })]),
    };

    /// <summary>Help articles whose words hold every word of the query; all of them for none.</summary>
    public IEnumerable<HelpArticle> Search(string query)
    {
        var words = query.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return HelpArticles.Where(a => words.All(w => (a.Title + " " + a.Markdown).Contains(w, StringComparison.OrdinalIgnoreCase)));
    }
}

public sealed class ChatTopic
{
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
}

public sealed class HelpArticle
{
    public string Slug { get; set; } = "";
    public string Title { get; set; } = "";
    public string Markdown { get; set; } = "";
    public string Url => "/help/" + Slug;
    public string Snippet => Lorbenia.Core.Chat.Reader.Plain(Markdown.Split('\n').FirstOrDefault(l => l.Length > 0 && !l.StartsWith('#')) ?? "");
}

/// <summary>One conversation of the shop with the support desk.</summary>
public sealed class Chat
{
    public string Id { get; set; } = "";
    public string Status { get; set; } = "bot";
    public string Topic { get; set; } = "";
    public string Subject { get; set; } = "";
    public string UserId { get; set; } = "";
    public string UserName { get; set; } = "";
    public string UserEmail { get; set; } = "";
    public DateTimeOffset? TenantReadAt { get; set; }
    public DateTimeOffset? StaffReadAt { get; set; }
    public DateTimeOffset? HumanAt { get; set; }
    public int? Rating { get; set; }
    public string Comment { get; set; } = "";
    public List<JsonObject> Messages { get; } = [];

    public int Unread => Messages.Count(m => Json.Str(m, "author_kind") is not ("tenant" or "visitor")
        && (TenantReadAt is not { } read || ChatMessage.Stamp(Json.Str(m, "created_at")) > read));

    public JsonObject Wire()
    {
        var last = Messages.LastOrDefault();
        var preview = last is null ? "" : Json.Str(last, "body") is { Length: > 0 } body ? body
            : Json.Str(Json.Obj(last, "attachment"), "name");
        return new()
        {
            ["id"] = Id, ["status"] = Status, ["topic"] = Topic, ["subject"] = Subject,
            ["last_message_preview"] = preview.Length > 80 ? preview[..80] : preview,
            ["last_message_at"] = last?["created_at"]?.DeepClone(),
            ["tenant_read_at"] = TenantReadAt?.ToString("o"), ["staff_read_at"] = StaffReadAt?.ToString("o"),
            ["unread"] = Unread, ["user_name"] = UserName, ["rating"] = Rating,
            ["human_requested_at"] = HumanAt?.ToString("o"),
        };
    }
}

public static class SupportEndpoints
{
    const string Root = "/support/chat";
    const string Bot = "Lorbenia Assistant";

    public static void MapSupport(this WebApplication app, State state)
    {
        app.MapGet(Root + "/conversations", (HttpContext http, int? limit, int? offset) => Signed(state, http, _ =>
        {
            var all = state.Chats.OrderByDescending(c => Json.Str(c.Wire(), "last_message_at")).ToList();
            return Results.Ok(new JsonObject
            {
                ["conversations"] = new JsonArray([.. all.Skip(offset ?? 0).Take(limit ?? 20).Select(c => (JsonNode)c.Wire())]),
                ["total"] = all.Count, ["unread"] = all.Sum(c => c.Unread), ["config"] = state.ChatConfig(),
            });
        }));

        app.MapGet(Root + "/unread", (HttpContext http) => Signed(state, http, _ => Results.Ok(new { unread = state.Chats.Sum(c => c.Unread) })));

        app.MapGet(Root + "/conversations/{id}", (HttpContext http, string id) => Found(state, http, id, (chat, _) =>
        {
            var page = chat.Messages.TakeLast(50).ToList();
            return Results.Ok(new JsonObject
            {
                ["conversation"] = chat.Wire(), ["messages"] = Array(page),
                ["has_more"] = chat.Messages.Count > page.Count, ["config"] = state.ChatConfig(),
            });
        }));

        app.MapGet(Root + "/conversations/{id}/messages", (HttpContext http, string id, int? limit, string? before) => Found(state, http, id, (chat, _) =>
        {
            var end = chat.Messages.FindIndex(m => Json.Str(m, "id") == before);
            var older = chat.Messages.Take(end < 0 ? chat.Messages.Count : end).ToList();
            var page = older.TakeLast(limit ?? 50).ToList();
            return Results.Ok(new JsonObject { ["messages"] = Array(page), ["has_more"] = older.Count > page.Count });
        }));

        app.MapPost(Root + "/conversations", (HttpContext http, JsonObject body) => Signed(state, http, login =>
        {
            var user = state.Users.First(u => u.Id == login.UserId);
            var topic = Json.Str(body, "topic");
            var text = Json.Str(body, "body").Trim();
            var chat = new Chat
            {
                Id = "c" + Guid.NewGuid().ToString("N")[..10], Topic = topic, UserId = user.Id, UserName = user.Name,
                UserEmail = user.Email.Length > 0 ? user.Email : state.Owner.Email,
                Subject = text.Length > 60 ? text[..60] : text,
            };
            state.Chats.Add(chat);
            var label = state.ChatTopics.FirstOrDefault(t => t.Id == topic)?.Label;
            Say(chat, "bot", Bot, "buttons", $"Hi {user.Name}! " + (label is null ? "What can we help you with?" : $"Tell us about {label.ToLowerInvariant()}."),
                label is null ? Meta("topic", state.ChatTopics.Select(t => (t.Id, t.Label))) : new JsonObject());
            if (text.Length > 0) Answer(state, chat, Say(chat, "tenant", user.Name, "text", text, new JsonObject(), Json.Str(body, "client_ref")));
            return Results.Ok(new JsonObject { ["conversation"] = chat.Wire(), ["messages"] = Array(chat.Messages) });
        }));

        app.MapPost(Root + "/conversations/{id}/messages", (HttpContext http, string id, JsonObject body) => Found(state, http, id, (chat, login) =>
        {
            if (chat.Status == "resolved") return Api.Error(409, "conversation_resolved", "This conversation is closed.");
            var reference = Json.Str(body, "client_ref");
            if (reference.Length > 0 && chat.Messages.FirstOrDefault(m => Json.Str(m, "client_ref") == reference) is { } again)
                return Results.Ok(new JsonObject { ["message"] = again.DeepClone(), ["extra"] = new JsonArray(), ["conversation"] = chat.Wire(), ["duplicate"] = true });
            var text = Json.Str(body, "body").Trim();
            var file = body["attachment"] as JsonObject;
            if (text.Length == 0 && file is null) return Api.Error(422, "message_empty", "Write something first.");
            if (file is not null && !state.Uploads.ContainsKey(Json.Str(file, "key"))) return Api.Error(422, "attachment_unknown", "Upload the file first.");
            var name = state.Users.First(u => u.Id == login.UserId).Name;
            var topic = Json.Str(body, "topic");
            if (topic.Length > 0 && chat.Topic.Length == 0) chat.Topic = topic;
            var kind = file is null ? "text" : Json.Str(file, "mime").Split('/')[0] is var k && k is "image" or "video" or "audio" ? k : "file";
            var message = Say(chat, "tenant", name, kind, text, new JsonObject(), reference, file?.DeepClone() as JsonObject);
            if (chat.Subject.Length == 0 && text.Length > 0) chat.Subject = text.Length > 60 ? text[..60] : text;
            Answer(state, chat, message);
            return Results.Ok(new JsonObject { ["message"] = message.DeepClone(), ["extra"] = new JsonArray(), ["conversation"] = chat.Wire(), ["duplicate"] = false });
        }));

        app.MapPost(Root + "/conversations/{id}/read", (HttpContext http, string id) => Found(state, http, id, (chat, _) =>
        {
            chat.TenantReadAt = DateTimeOffset.UtcNow;
            state.Tell("read", chat.Id, new JsonObject { ["side"] = "tenant", ["at"] = chat.TenantReadAt?.ToString("o") });
            return Results.Ok(new JsonObject { ["conversation"] = chat.Wire() });
        }));

        app.MapPost(Root + "/conversations/{id}/human", (HttpContext http, string id) => Found(state, http, id, (chat, _) =>
        {
            if (chat.Status != "bot") return Api.Error(409, "human_requested", "A person is already on the way.");
            Human(state, chat);
            return Results.Ok(new JsonObject { ["conversation"] = chat.Wire() });
        }));

        app.MapPost(Root + "/conversations/{id}/rating", (HttpContext http, string id, JsonObject body) => Found(state, http, id, (chat, _) =>
        {
            var rating = (int)Json.Long(body, "rating");
            if (chat.Status != "resolved" || chat.Rating is not null) return Api.Error(409, "rating_closed", "This conversation cannot be rated.");
            if (rating is < 1 or > 5) return Api.Error(422, "rating_invalid", "Give one to five stars.");
            chat.Rating = rating;
            chat.Comment = Json.Str(body, "comment");
            return Results.Ok(new JsonObject { ["conversation"] = chat.Wire() });
        }));

        app.MapPost(Root + "/conversations/{id}/transcript", (HttpContext http, string id) => Found(state, http, id, (chat, _) =>
        {
            // The mail itself is the mailer's; the transcript it would carry is what is written here.
            var text = string.Join('\n', chat.Messages.Select(m => $"[{Json.Str(m, "created_at")}] {Json.Str(m, "author_name")}: {Json.Str(m, "body")}"));
            Console.WriteLine($"transcript of {chat.Id} to {chat.UserEmail}, {text.Length} characters");
            return Results.Ok(new { sent_to = chat.UserEmail });
        }));

        app.MapGet(Root + "/help", (HttpContext http, string? q) => Signed(state, http, _ => Results.Ok(new
        {
            results = state.Search(q ?? "").Select(a => new { a.Title, a.Url, a.Snippet }),
        })));

        app.MapGet(Root + "/help/article", (HttpContext http, string? path) => Signed(state, http, _ =>
            state.HelpArticles.FirstOrDefault(a => a.Url == path || a.Slug == path) is { } a
                ? Results.Ok(new { a.Title, a.Url, a.Markdown })
                : Api.Error(404, "article_not_found", "No such article.")));

        app.MapPost(Root + "/uploads", async (HttpContext http) =>
        {
            lock (state.Gate)
                if (AuthEndpoints.Who(state, http, out _) is { } refused) return refused;
            if (!http.Request.HasFormContentType) return Api.Error(415, "multipart_required", "Send the file as a form.");
            var form = await http.Request.ReadFormAsync();
            if (form.Files.Count == 0) return Api.Error(422, "file_missing", "No file was sent.");
            var part = form.Files[0];
            var verdict = Rules.Check(part.FileName, part.Length);
            if (verdict.Kind == Picked.Refused) return Api.Error(verdict.Refusal == "chat.refuse.size" ? 413 : 422, verdict.Refusal[5..].Replace('.', '_'), verdict.Detail);
            using var bytes = new MemoryStream();
            await part.CopyToAsync(bytes);
            var key = "chat/" + Guid.NewGuid().ToString("N") + Path.GetExtension(part.FileName).ToLowerInvariant();
            var mime = Mime(verdict.Kind, Path.GetExtension(part.FileName));
            lock (state.Gate) state.Uploads[key] = (part.FileName, mime, bytes.ToArray());
            return Results.Ok(new
            {
                attachment = new
                {
                    key, name = part.FileName, mime, size = part.Length,
                    duration = long.TryParse(form["duration"], out var ms) ? ms : 0, width = 0, height = 0,
                },
            });
        });

        app.MapGet(Root + "/file", (string? key, string? ticket) =>
        {
            lock (state.Gate)
            {
                if (!state.Tickets.Remove(ticket ?? "", out _)) return Api.Error(401, "ticket_invalid", "Ask for a new ticket.");
                return state.Uploads.TryGetValue(key ?? "", out var file)
                    ? Results.File(file.Bytes, file.Mime, file.Name)
                    : Api.Error(404, "file_not_found", "No such file.");
            }
        });

        app.Map(Root + "/ws", async (HttpContext http, string? ticket) =>
        {
            lock (state.Gate)
                if (!state.Tickets.Remove(ticket ?? "", out _)) { http.Response.StatusCode = 401; return; }
            if (!http.WebSockets.IsWebSocketRequest) { http.Response.StatusCode = 400; return; }
            using var socket = await http.WebSockets.AcceptWebSocketAsync();
            lock (state.Gate) state.ChatSockets.Add(socket);
            var buffer = new byte[4096];
            try
            {
                // The shop's typing frames are read and dropped; reading waits for the close.
                while (socket.State == WebSocketState.Open
                    && (await socket.ReceiveAsync(buffer, http.RequestAborted)).MessageType != WebSocketMessageType.Close) { }
            }
            catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
            lock (state.Gate) state.ChatSockets.Remove(socket);
        });
    }

    static IResult Signed(State state, HttpContext http, Func<Login, IResult> work)
    {
        lock (state.Gate) return AuthEndpoints.Who(state, http, out var login) ?? work(login);
    }

    static IResult Found(State state, HttpContext http, string id, Func<Chat, Login, IResult> work) => Signed(state, http, login =>
        state.Chats.FirstOrDefault(c => c.Id == id) is { } chat ? work(chat, login) : Api.Error(404, "conversation_not_found", "No such conversation."));

    static JsonArray Array(IEnumerable<JsonObject> messages) => new([.. messages.Select(m => m.DeepClone())]);

    static JsonObject Meta(string action, IEnumerable<(string Id, string Label)> buttons) => new()
    {
        ["action"] = action,
        ["buttons"] = new JsonArray([.. buttons.Select(b => (JsonNode)new JsonObject { ["id"] = b.Id, ["label"] = b.Label })]),
    };

    static string Mime(Picked kind, string extension) => kind switch
    {
        Picked.Image => "image/" + (extension.ToLowerInvariant() is ".jpg" or ".jpeg" ? "jpeg" : extension.TrimStart('.').ToLowerInvariant()),
        Picked.Video => "video/" + extension.TrimStart('.').ToLowerInvariant(),
        Picked.Audio => "audio/" + extension.TrimStart('.').ToLowerInvariant(),
        _ => extension.ToLowerInvariant() is ".pdf" ? "application/pdf" : extension.ToLowerInvariant() is ".txt" or ".log" or ".csv" ? "text/plain" : "application/octet-stream",
    };

    /// <summary>Adds one message to the conversation and tells the sockets.</summary>
    static JsonObject Say(Chat chat, string author, string name, string kind, string body, JsonObject meta,
        string reference = "", JsonObject? attachment = null, IEnumerable<string>? suggestions = null)
    {
        var message = new JsonObject
        {
            ["id"] = "m" + Guid.NewGuid().ToString("N")[..12], ["conversation_id"] = chat.Id, ["author_kind"] = author,
            ["author_name"] = name, ["kind"] = kind, ["body"] = body, ["attachment"] = attachment, ["meta"] = meta,
            ["client_ref"] = reference, ["created_at"] = DateTimeOffset.UtcNow.ToString("o"),
            ["suggestions"] = new JsonArray([.. (suggestions ?? []).Select(s => (JsonNode)JsonValue.Create(s))]),
        };
        chat.Messages.Add(message);
        return message;
    }

    /// <summary>Said by the desk: the message, then the conversation as it now stands.</summary>
    static void Post(State state, Chat chat, string author, string name, string kind, string body, JsonObject meta, IEnumerable<string>? suggestions = null)
    {
        var message = Say(chat, author, name, kind, body, meta, suggestions: suggestions);
        state.Tell("message.new", chat.Id, message.DeepClone());
        state.Tell("conversation.update", chat.Id, chat.Wire());
    }

    static void Human(State state, Chat chat)
    {
        chat.Status = "waiting";
        chat.HumanAt = DateTimeOffset.UtcNow;
        Post(state, chat, "system", "", "system", "A person from support has been asked to join.", new JsonObject());
        Later(state, 2, () =>
        {
            if (chat.Status != "waiting") return;
            chat.Status = "open";
            chat.StaffReadAt = DateTimeOffset.UtcNow;
            state.Tell("presence", chat.Id, new JsonObject { ["online"] = true });
            Post(state, chat, "system", "", "system", $"{state.AgentName} joined the conversation.", new JsonObject());
            Reply(state, chat, $"Hello, this is {state.AgentName}. I have read the conversation so far; how can I help?");
        });
    }

    /// <summary>The desk reads the shop's message and answers it: the assistant with the help articles
    /// its words find, the agent in person; thanks end the conversation.</summary>
    static void Answer(State state, Chat chat, JsonObject message)
    {
        var text = Json.Str(message, "body");
        Later(state, 1, () =>
        {
            chat.StaffReadAt = DateTimeOffset.UtcNow;
            state.Tell("read", chat.Id, new JsonObject { ["side"] = "staff", ["at"] = chat.StaffReadAt?.ToString("o") });
            if (chat.Status is "waiting") return;
            state.Tell("typing", chat.Id, new JsonObject { ["side"] = "staff", ["name"] = chat.Status == "open" ? state.AgentName : Bot, ["state"] = "start" });
        });
        Later(state, 3, () =>
        {
            if (chat.Status is "waiting" or "resolved") return;
            if (text.Contains("thank", StringComparison.OrdinalIgnoreCase) || text.Contains("terima kasih", StringComparison.OrdinalIgnoreCase))
            {
                if (chat.Status == "open") Reply(state, chat, "You're welcome! I'm marking this conversation as resolved.");
                chat.Status = "resolved";
                Post(state, chat, "system", "", "system", "Conversation resolved.", new JsonObject());
                state.Tell("presence", chat.Id, new JsonObject { ["online"] = state.AgentsOnline });
                return;
            }
            if (chat.Status == "open")
            {
                Reply(state, chat, text.Length > 0 ? $"Noted: \"{text}\". Let me check that for you." : $"Thanks, I received {Json.Str(Json.Obj(message, "attachment"), "name")}.");
                return;
            }
            var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Where(w => w.Length > 3);
            var hits = state.HelpArticles.Where(a => words.Any(w => (a.Title + " " + a.Markdown).Contains(w, StringComparison.OrdinalIgnoreCase))).Take(3).ToList();
            if (hits.Count > 0)
                Post(state, chat, "bot", Bot, "articles", "These articles may help:", new JsonObject
                {
                    ["articles"] = new JsonArray([.. hits.Select(a => (JsonNode)new JsonObject { ["title"] = a.Title, ["url"] = a.Url, ["snippet"] = a.Snippet })]),
                });
            Post(state, chat, "bot", Bot, "buttons", hits.Count > 0 ? "Still stuck?" : "I found nothing in the help for that.",
                Meta("human", [("human", "Talk to a person")]), hits.Count > 0 ? ["Thanks, that helps"] : null);
        });
    }

    /// <summary>An agent's answer, also a notice to the one who asked, so it is heard with the chat closed.</summary>
    static void Reply(State state, Chat chat, string body)
    {
        Post(state, chat, "staff", state.AgentName, "text", body, new JsonObject());
        state.Notify(chat.UserId, "chat_reply", "system", $"{state.AgentName} replied in support chat", body, "support:" + chat.Id);
    }

    static void Later(State state, int seconds, Action step) => _ = Task.Delay(TimeSpan.FromSeconds(seconds)).ContinueWith(_ =>
    {
        lock (state.Gate) step();
    });
}
