using System.Text.Json;
using System.Text.Json.Nodes;
using Lorbenia.Core.Net;
using Lorbenia.Core.Text;

namespace Lorbenia.Core.Notify;

/// <summary>
/// One live in-app notification (<c>notification.new</c>). This is not a
/// change frame: it is a finished card addressed to the store's inbox.
/// </summary>
public sealed record NoticeFrame(
    string Id,
    string Kind,
    string Category,
    string Priority,
    string Title,
    string Body,
    string Href,
    bool Quiet,
    bool Merged)
{
    /// <summary>
    /// Returns null for malformed JSON, a non-object root, any other frame type or a non-object
    /// payload.
    /// </summary>
    public static NoticeFrame? Parse(string text)
    {
        JsonObject? root;
        try
        {
            root = JsonNode.Parse(text) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
        // Only notification.new is accepted here. Change frames belong to ChangeFrame.Parse.
        var payload = root?.Str("type") == "notification.new" ? root["payload"] as JsonObject : null;
        if (payload is null)
            return null;
        return new NoticeFrame(
            payload.Str("id"),
            payload.Str("kind"),
            payload.Str("category"),
            payload.Str("priority"),
            payload.Str("title"),
            payload.Str("body"),
            payload.Str("href"),
            payload.Bool("quiet"),
            payload.Bool("merged"));
    }
}
