/*
 * Wraps the support chat HTTP routes under Root. Each method builds a route, escaping ids and
 * query values, and calls the shared ApiClient's Get, Post, Upload or Download. It then turns the
 * returned JSON object into chat models through Conversation.Parse, ChatMessage.Parse or small
 * records. Upload yields the attachment object that a later Send passes back unchanged. Fetch must
 * first obtain a "file" ticket through Ticket before it can stream the proxied file.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Globalization;
using System.Linq;
using Lorbenia.Core.Net;

namespace Lorbenia.Core.Chat;

/// <summary>The client-facing support chat API.</summary>
public sealed class ChatClient
{
    /// <summary>Common prefix of the support chat routes.</summary>
    public const string Root = "/support/chat/";

    /// <summary>
    /// The only state the client holds; every route goes through this one ApiClient.
    /// </summary>
    private readonly ApiClient api;

    public ChatClient(ApiClient api) { this.api = api; }

    // -- conversations -------------------------------------------------------

    /// <summary>One page of conversations, plus the totals and the chat
    /// config.</summary>
    public async Task<Listing> List(int limit, int offset, CancellationToken token = default)
    {
        // Offset paging: with limit 20 and offset 40 the request is
        // "conversations?limit=20&offset=40", the third page of twenty.
        var body = await this.api.Get($"{Root}conversations?limit={limit}&offset={offset}", token);
        var items = new List<Conversation>();
        items.AddRange(Json.List(body, "conversations").Select(Conversation.Parse));
        // The totals are read as long values and narrowed to int. The config object is passed as
        // null when the body has no "config" object.
        return new Listing(items, (int)Json.Long(body, "total"), (int)Json.Long(body, "unread"),
            ChatConfig.Parse(body["config"] as JsonObject));
    }

    public async Task<int> Unread(CancellationToken token = default)
    {
        var body = await this.api.Get($"{Root}unread", token);
        return (int)Json.Long(body, "unread");
    }

    /// <summary>Conversation header plus its newest page of messages.</summary>
    public async Task<Opened> Open(string id, CancellationToken token = default)
    {
        // The id is escaped so characters such as '/' or '?' inside it stay part of one path
        // segment.
        var body = await this.api.Get($"{Root}conversations/{Uri.EscapeDataString(id)}", token);
        return new Opened(
            Conversation.Parse(Json.Obj(body, "conversation")),
            Messages(body),
            Json.Bool(body, "has_more"),
            ChatConfig.Parse(body["config"] as JsonObject));
    }

    /// <summary>The page older than <paramref name="before"/>.</summary>
    public async Task<(IReadOnlyList<ChatMessage> Messages, bool More)> Before(
        string id, string before, CancellationToken token = default)
    {
        // The page size is fixed at 50. The caller pages back by passing an older cursor as long
        // as "has_more" comes back true.
        var body = await this.api.Get(
            $"{Root}conversations/{Uri.EscapeDataString(id)}/messages?limit=50&before={Uri.EscapeDataString(before)}",
            token);
        return (Messages(body), Json.Bool(body, "has_more"));
    }

    /// <summary>Opens a conversation with its first message.</summary>
    public async Task<(Conversation Conversation, IReadOnlyList<ChatMessage> Messages)> Create(
        string topic, string text, JsonObject context, CancellationToken token = default)
    {
        // The caller's context object is attached to the request body as given.
        var body = new JsonObject { ["topic"] = topic, ["body"] = text, ["context"] = context };
        var root = await this.api.Post(Root + "conversations", body, token);
        return (Conversation.Parse(Json.Obj(root, "conversation")), Messages(root));
    }

    /// <summary>Sends a message tagged with the client's
    /// <paramref name="clientRef"/>; <see cref="Sent.Duplicate"/> reports
    /// what the server said about duplicates.</summary>
    public async Task<Sent> Send(
        string id, string text, JsonObject attachment, string clientRef,
        string topic, CancellationToken token = default)
    {
        var body = new JsonObject { ["body"] = text, ["client_ref"] = clientRef };
        // A JsonNode can belong to only one parent, so the caller's object (for example
        // Attachment.Raw, which already sits in a parsed tree) is deep-cloned before it is added.
        // The caller's own object is left untouched.
        if (attachment != null)
        {
            body["attachment"] = attachment.DeepClone();
        }
        // An empty topic means the field is omitted. Because topic.Length is read, the topic must
        // not be null.
        if (topic.Length > 0)
        {
            body["topic"] = topic;
        }
        var root = await this.api.Post($"{Root}conversations/{Uri.EscapeDataString(id)}/messages", body,
            token);
        // "message" and "conversation" may be absent, giving null. Messages in "extra" are parsed
        // the same way. All of them are tagged with this conversation's id.
        return new Sent(
            root["message"] as JsonObject is { } message ? ChatMessage.Parse(TagConversation(message, id)) : null,
            new List<ChatMessage>(Json.List(root, "extra")
                .Select(m => ChatMessage.Parse(TagConversation(m, id)))),
            root["conversation"] as JsonObject is { } c ? Conversation.Parse(c) : null,
            Json.Bool(root, "duplicate"));
    }

    public async Task<Conversation> Read(string id, CancellationToken token = default)
    {
        // This route is posted with no body, unlike Human and Transcript, which send an empty
        // object.
        var body = await this.api.Post($"{Root}conversations/{Uri.EscapeDataString(id)}/read", null, token);
        return Conversation.Parse(Json.Obj(body, "conversation"));
    }

    /// <summary>Asks for a human agent.</summary>
    public async Task<Conversation> Human(string id, CancellationToken token = default)
    {
        var body = await this.api.Post($"{Root}conversations/{Uri.EscapeDataString(id)}/human",
            new JsonObject(), token);
        return Conversation.Parse(Json.Obj(body, "conversation"));
    }

    /// <summary>Rates the conversation.</summary>
    public async Task<Conversation> Rate(string id, int stars, string comment, CancellationToken token = default)
    {
        var body = await this.api.Post($"{Root}conversations/{Uri.EscapeDataString(id)}/rating",
            new JsonObject { ["rating"] = stars, ["comment"] = comment }, token);
        return Conversation.Parse(Json.Obj(body, "conversation"));
    }

    /// <summary>The address the transcript was sent to.</summary>
    public async Task<string> Transcript(string id, CancellationToken token = default)
    {
        var body = await this.api.Post($"{Root}conversations/{Uri.EscapeDataString(id)}/transcript",
            new JsonObject(), token);
        return Json.Str(body, "sent_to");
    }

    /// <summary>
    /// Each entry in "results" becomes a Hit, in the order the server returns them.
    /// </summary>
    public async Task<IReadOnlyList<Hit>> Help(string query, string locale, CancellationToken token = default)
    {
        var body = await this.api.Get(
            $"{Root}help?q={Uri.EscapeDataString(query)}&locale={Uri.EscapeDataString(locale)}",
            token);
        var hits = new List<Hit>();
        hits.AddRange(Json.List(body, "results").Select(r =>
            new Hit(Json.Str(r, "title"), Json.Str(r, "url"), Json.Str(r, "snippet"))));
        return hits;
    }

    public async Task<Doc> Article(string path, CancellationToken token = default)
    {
        var body = await this.api.Get($"{Root}help/article?path={Uri.EscapeDataString(path)}", token);
        return new Doc(Json.Str(body, "title"), Json.Str(body, "url"), Json.Str(body, "markdown"));
    }

    // -- uploads -------------------------------------------------------------

    /// <summary>Uploads one attachment and returns the envelope's
    /// <c>attachment</c> object for a later <see cref="Send"/>.</summary>
    public async Task<JsonObject> Upload(string name, Stream file, Picked kind, int duration = 0,
        CancellationToken token = default)
    {
        // The picked kind is sent as the word Rules.KindWord gives for it.
        var fields = new Dictionary<string, string> { ["kind"] = Rules.KindWord(kind) };
        // Forwarded only when the client measured it.
        if (duration > 0)
        {
            fields["duration"] = duration.ToString(CultureInfo.InvariantCulture);
        }
        // A duration of zero or less is not sent at all. A measured 42 is sent as "42", formatted
        // with the invariant culture.
        var root = await this.api.Upload($"{Root}uploads", fields, name, file, token);
        return Json.Obj(root, "attachment");
    }

    /// <summary>Requests a ticket for the given purpose, optionally bound to
    /// a file key.</summary>
    public async Task<string> Ticket(string purpose, string key, CancellationToken token = default)
    {
        var body = new JsonObject { ["purpose"] = purpose };
        // An empty key requests a ticket bound to no file. The key must not be null.
        if (key.Length > 0)
        {
            body["key"] = key;
        }
        return Json.Str(await this.api.Post("/auth/tickets", body, token), "ticket");
    }

    /// <summary>Streams the protected file proxy into <paramref name="into"/>.</summary>
    public async Task Fetch(string key, Stream into, CancellationToken token = default)
    {
        // A fresh ticket bound to this key is requested before each download, and both the key and
        // the ticket travel escaped in the query.
        var ticket = await Ticket("file", key, token);
        await this.api.Download(
            $"{Root}file?key={Uri.EscapeDataString(key)}"
            + $"&ticket={Uri.EscapeDataString(ticket)}",
            into, token);
    }

    private static IReadOnlyList<ChatMessage> Messages(JsonObject body)
    {
        var list = new List<ChatMessage>();
        // Shared by Open, Before and Create so that every "messages" array is parsed the same way.
        list.AddRange(Json.List(body, "messages").Select(m => ChatMessage.Parse(m)));
        return list;
    }

    /// <summary>Single-message bodies omit the conversation id.</summary>
    private static JsonObject TagConversation(JsonObject m, string id)
    {
        // The id is filled in only when the message has none of its own. The server's JsonObject
        // is changed in place before it is parsed.
        if (Json.Str(m, "conversation_id").Length == 0)
        {
            m["conversation_id"] = id;
        }
        return m;
    }
}
