using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;

using Lorbenia.Core.Net;

namespace Lorbenia.Core.Chat;

/// <summary>A radio-style suggestion carried by a `buttons` message.</summary>
public sealed record Suggestion(string Id, string Label);

/// <summary>A knowledge-base article carried by an `articles` message.</summary>
public sealed record Article(string Title, string Url, string Snippet);

/// <summary>
/// One message in a conversation, read from the server's JSON row (kind, body, meta and created_at
/// sit on the top-level object).
/// </summary>
public sealed record ChatMessage(
    string Id,
    string ConversationId,
    string Author,
    string AuthorName,
    string Kind,
    string Body,
    Attachment? File,
    JsonObject Meta,
    string ClientRef,
    DateTimeOffset At,
    IReadOnlyList<string>? Replies = null)
{
    /// <summary>Quick-reply chips suggested with this message (empty when none were sent).</summary>
    public IReadOnlyList<string> Quickies => Replies ?? [];
    /// <summary>Builds a message from its JSON form.</summary>
    public static ChatMessage Parse(JsonObject o)
    {
        // A missing or empty kind falls back to "text". Quick-reply chips come from the top-level
        // "suggestions" array, while the `buttons` choices are read from meta.
        return new ChatMessage(
            Id: Json.Str(o, "id"),
            ConversationId: Json.Str(o, "conversation_id"),
            Author: Json.Str(o, "author_kind"),
            AuthorName: Json.Str(o, "author_name"),
            Kind: Json.Str(o, "kind") is { Length: > 0 } kind ? kind : "text",
            Body: Json.Str(o, "body"),
            File: Attachment.Parse(o["attachment"]),
            Meta: Json.Obj(o, "meta"),
            ClientRef: Json.Str(o, "client_ref"),
            At: Stamp(Json.Str(o, "created_at")),
            Replies: Quick(o["suggestions"]));
    }

    /// <summary>Whether a staff agent or the automated agent wrote this message (renders as an incoming bubble).</summary>
    public bool Staff => Author is "staff" or "bot";

    /// <summary>Whether the local visitor wrote this message (renders as the outgoing bubble).</summary>
    public bool Mine => Author is "tenant" or "visitor";

    /// <summary>Whether this is a thread divider rather than a bubble.</summary>
    public bool Mark => Author is "system" || Kind is "system";

    /// <summary>The `action` value from the message's meta; empty when absent.</summary>
    public string Action => Json.Str(Meta, "action");

    /// <summary>The radio-style choices a `buttons` message offers (empty for any other kind).</summary>
    public IReadOnlyList<Suggestion> Suggestions =>
        Kind is not "buttons"
            ? []
            : [.. Json.List(Meta, "buttons").Select(b => new Suggestion(Json.Str(b, "id"), Json.Str(b, "label")))];

    /// <summary>The articles an `articles` message lists (empty for any other kind).</summary>
    public IReadOnlyList<Article> Articles =>
        Kind is not "articles"
            ? []
            : [.. Json.List(Meta, "articles").Select(a => new Article(Json.Str(a, "title"), Json.Str(a, "url"), Json.Str(a, "snippet")))];

    /// <summary>
    /// Turns a "suggestions" node into chip labels, so Replies is an empty list rather than null
    /// when the message came through Parse.
    /// </summary>
    private static IReadOnlyList<string> Quick(JsonNode? node)
    {
        // A missing, null or non-array node yields no chips instead of failing the whole message.
        if (node is not JsonArray a)
        {
            return [];
        }

        // Nulls and nested arrays or objects are skipped, and non-string values become blanks that
        // are dropped. Duplicates are removed after trimming, keeping first-seen order, so ["
        // Yes", "Yes", 3, "", "No"] gives ["Yes", "No"].
        return [.. a.OfType<JsonValue>()
            .Select(v => v.TryGetValue<string>(out var s) ? s.Trim() : "")
            .Where(s => s.Length > 0).Distinct()];
    }

    /// <summary>Parses an ISO-8601 stamp, or MinValue when missing/unreadable.</summary>
    public static DateTimeOffset Stamp(string? text) =>
        DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d) ? d : DateTimeOffset.MinValue;
}
