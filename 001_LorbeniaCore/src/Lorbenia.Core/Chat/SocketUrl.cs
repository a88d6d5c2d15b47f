using System.Text.Json;
using System.Text.Json.Nodes;
using Lorbenia.Core.Net;

namespace Lorbenia.Core.Chat;

/// <summary>One inbound socket frame. Payloads parse lazily so a frame type
/// nobody reads never costs more than the envelope.</summary>
public sealed record Frame(string Type, string ConversationId, JsonObject Payload)
{
    /// <summary>Parses one text frame; null for anything but a JSON object
    /// of a known frame type.</summary>
    public static Frame Parse(string text)
    {
        // Only malformed JSON is caught. Other exceptions from parsing still propagate.
        try
        {
            if (JsonNode.Parse(text) is not JsonObject body)
            {
                return null;
            }
            // A missing type turns into "", so it falls through as an unknown frame.
            var type = Json.Str(body, "type") ?? "";
            // Unknown frame types come back as null, so new server types are ignored instead of
            // failing.
            return type is "message.new" or "message.update" or "typing" or "read"
                or "conversation.update" or "presence"
                    ? new Frame(type, Json.Str(body, "conversation_id"), Json.Obj(body, "payload"))
                    : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The payload is parsed again on every access. Nothing is cached.
    /// </summary>
    public ChatMessage Message => ChatMessage.Parse(this.Payload);
    public Conversation Conversation => Conversation.Parse(this.Payload);

    /// <summary>Which side the frame is about.</summary>
    public string Side => Json.Str(this.Payload, "side");
    /// <summary>The display name carried by the frame.</summary>
    public string Name => Json.Str(this.Payload, "name");
    /// <summary>The typing state.</summary>
    public string State => Json.Str(this.Payload, "state");
    public bool Online => Json.Bool(this.Payload, "online");
    /// <summary>The stamp carried by the frame.</summary>
    public DateTimeOffset At => ChatMessage.Stamp(Json.Str(this.Payload, "at"));
}

public static class SocketUrl
{
    /// <summary>The socket URL: the same base as the API, scheme swapped to
    /// ws/wss, with the ticket in the query.</summary>
    public static Uri Chat(string baseUrl, string ticket)
    {
        var b = baseUrl.TrimEnd('/');
        var root = b.StartsWith("https://", StringComparison.Ordinal) ? "wss://" + b[8..]
            : b.StartsWith("http://", StringComparison.Ordinal) ? "ws://" + b[7..] : b;
        return new Uri($"{root}/support/chat/ws?ticket={Uri.EscapeDataString(ticket)}");
    }

    /// <summary>Client→server typing frame.</summary>
    public static string Typing(string conversationId, string state) =>
        new JsonObject { ["type"] = "typing", ["conversation_id"] = conversationId, ["state"] = state }
            .ToJsonString();
}

/// <summary>Result of inserting a message into a thread. Identity is the id
/// first, then the client's own reference.</summary>
public readonly record struct Placed(bool Changed, int Index, bool Replaced);

public static class Merge
{
    public static Placed Add(List<ChatMessage> log, ChatMessage next)
    {
        // A known server id means the message is already present. Nothing changes and Index is -1.
        if (next.Id.Length > 0 && log.Any(m => m.Id == next.Id))
        {
            return new Placed(false, -1, false);
        }
        // A matching client reference replaces the pending copy in place, so it keeps its
        // position.
        var pending = next.ClientRef.Length > 0 ? log.FindIndex(m => m.ClientRef == next.ClientRef) : -1;
        if (pending >= 0)
        {
            log[pending] = next;
            return new Placed(true, pending, true);
        }
        // A message without a server id goes last. Otherwise it goes after the last entry that is
        // pending or not newer. With stamps [1,3,5], a 4 lands at index 2, and equal stamps keep
        // arrival order.
        var at = next.Id.Length == 0
            ? log.Count
            : log.FindLastIndex(m => m.Id.Length == 0 || m.At <= next.At) + 1;
        log.Insert(at, next);
        return new Placed(true, at, false);
    }

    /// <summary>List updates land by id; unknown ones are added.</summary>
    public static List<Conversation> Upsert(IEnumerable<Conversation> list, Conversation next) =>
        list.Where(c => c.Id != next.Id).Append(next).OrderByDescending(c => c.LastAt).ToList();
}
