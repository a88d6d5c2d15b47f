using System.Text.Json.Nodes;
using Lorbenia.Core.Net;

namespace Lorbenia.Core.Chat;

/// <summary>One conversation on the support ledger — one thread of one topic.
/// @see api/definitions/support/type.conversation.yaml (and ./message.cs).</summary>
/// <param name="Id">The conversation ID this record describes.</param>
/// <param name="Status">Where it stands — a .conversation.status.* label.</param>
/// <param name="Topic">The list key this thread sorted under.</param>
/// <param name="Subject">The free-text subject the customer fell into.</param>
/// <param name="Preview">The latest words said in it.</param>
/// <param name="LastAt">When it last moved.</param>
/// <param name="TenantReadAt">When the customer read it to the end — null if they never have.</param>
/// <param name="StaffReadAt">When the staff last read it.</param>
/// <param name="Unread">How many things are unread in it.</param>
/// <param name="UserName">The customer's name.</param>
/// <param name="Rating">The customer's rating — null while it is unrated.</param>
/// <param name="Human">True once a person has been asked for.</param>
public sealed record Conversation(
    string Id,
    string Status,
    string Topic,
    string Subject,
    string Preview,
    DateTimeOffset LastAt,
    DateTimeOffset? TenantReadAt,
    DateTimeOffset? StaffReadAt,
    int Unread,
    string UserName,
    int? Rating,
    bool Human)
{
    /// <summary>Reads a conversation out of the JSON the backend sent.</summary>
    public static Conversation Parse(JsonObject o) => new(
        Json.Str(o, "id"),
        Json.Str(o, "status"),
        Json.Str(o, "topic"),
        Json.Str(o, "subject"),
        Json.Str(o, "last_message_preview"),
        ChatMessage.Stamp(Json.Str(o, "last_message_at")),
        Moment(o, "tenant_read_at"),
        Moment(o, "staff_read_at"),
        (int)Json.Long(o, "unread"),
        Json.Str(o, "user_name"),
        o["rating"] is not JsonValue ? null : (int)Json.Long(o, "rating"),
        Json.Str(o, "human_requested_at").Length > 0);

    /// <summary>True once the thread is filed away — closed, but the history stays.</summary>
    public bool Resolved => Status == "resolved";

    /// <summary>True while the customer may still rate it — once it is over, and only ever once.</summary>
    public bool Rateable => Resolved && Rating is null;

    /// <summary>True while a person can be asked for — only while the AI is still in charge.</summary>
    public bool CanAskHuman => Status == "bot";

    /// <summary>True once an agent is on it.</summary>
    public bool WithAgent => Status is "waiting" or "open";

    /// <summary>The same thread, read to the end: the unread count clears.</summary>
    public Conversation Read() => this with { Unread = 0 };

    /// <summary>A stamp, or null when the key holds nothing.</summary>
    static DateTimeOffset? Moment(JsonObject o, string key)
    {
        var s = Json.Str(o, key);
        // A missing stamp and an empty one both read as null.
        return string.IsNullOrEmpty(s) ? null : ChatMessage.Stamp(s);
    }
}

/// <summary>One topic a conversation may sort under.
/// @see api/definitions/support/type.topic.yaml.</summary>
/// <param name="Id">The key a messages carries.</param>
/// <param name="Label">The words the customer reads.</param>
public sealed record Topic(string Id, string Label);

/// <summary>The chat rail's view of the support feature.
/// @see api/definitions/support/type.section.chat.yaml.</summary>
/// <param name="Enabled">The one switch that decides whether the rail shows at all.</param>
/// <param name="Ai">True when AI replies are set up on the server.</param>
/// <param name="AgentsOnline">True when a human is watching right now.</param>
/// <param name="Topics">The list a new conversation picks from.</param>
public sealed record ChatConfig(
    bool Enabled,
    bool Ai,
    bool AgentsOnline,
    IReadOnlyList<Topic> Topics)
{
    /// <summary>The fallback when nothing was sent: the switch on, no AI, no agents online and no topics.
    /// A failed read never switches the rail off — that is why <see cref="Parse"/> reads a missing switch
    /// as on.</summary>
    public static readonly ChatConfig None = new(Enabled: true, Ai: false, AgentsOnline: false, Array.Empty<Topic>());

    /// <summary>Reads the config out of the JSON the backend sent — the fallback, when it sent none.</summary>
    public static ChatConfig Parse(JsonObject? o)
    {
        // An empty object is read the same as a missing one, so the rail stays on.
        if (o is null || o.Count == 0)
            return None;

        // A switch that is absent is on.
        var enabled = o["enabled"] is not JsonValue || Json.Bool(o, "enabled");
        var topics = new List<Topic>();
        topics.AddRange(Json.List(o, "topics").Select(t => new Topic(Json.Str(t, "id"), Json.Str(t, "label"))));

        return new ChatConfig(enabled, Json.Bool(o, "ai"), Json.Bool(o, "agents_online"), topics.AsReadOnly());
    }
}

/// <summary>One stretch of an AI reply, read out as its own thing.
/// <para>
/// A reply is parsed over its markdown once the whole reply is here. See
/// qr/docs/ui/01-reading-what-ai-writes.md.
/// @see Reader.Read.</para>
/// </summary>
/// <param name="Kind">Which stretch this is — decides whether its words sit in a bubble.</param>
/// <param name="Text">What was written, marks already taken off.</param>
public sealed record Piece(Block Kind, string Text);

/// <summary>Splits an AI reply into the stretches it may hold — <see cref="Piece"/> — and says what each is.
/// <para>
/// One place, so <c>ChatView</c> reads the same way the Orders viewer already does
/// (Lorbenia.MAUI ReadingSample / qr/docs/ui/01-reading-what-ai-writes.md) rather than carrying a copy of it.
/// @see Piece — what it is shaped as; ChatView._reading — what reads it.</para>
/// </summary>
public static partial class Reader
{
    /// <summary>Reads one whole reply out, stretch by stretch, in the order it was said.</summary>
    public static IReadOnlyList<Piece> Read(string? markdown)
    {
        var pieces = new List<Piece>();
        var paragraph = new List<string>();

        // A stretch of words running together is one paragraph, set the way they were written. A fence,
        // a heading, a list item, a quote or a table ends it: each of those is a different-shaped stretch
        // and reads in its own shape.
        void Flush()
        {
            if (paragraph.Count > 0)
                pieces.Add(new Piece(Block.Paragraph, Plain(string.Join(' ', paragraph))));
            paragraph.Clear();
        }

        var code = new List<string>();
        var inCode = false;

        // Carriage returns are dropped so CRLF and LF input split the same way; a null reply reads
        // as empty and gives no pieces.
        foreach (var raw in (markdown ?? "").Replace("\r", "").Split('\n'))
        {
            // Only the end is trimmed here, so code lines keep their leading indentation.
            var line = raw.TrimEnd();

            // A fence toggles the code block on its own line, so a code block never reaches this far as
            // prose.
            if (line.TrimStart().StartsWith("```", StringComparison.Ordinal))
            {
                // The running paragraph is emitted before the fence, so pieces keep the order they
                // were written in.
                Flush();
                // An empty block between two fences adds no piece, and an opening fence starts
                // from an empty buffer.
                if (inCode && code.Count > 0)
                    pieces.Add(new Piece(Block.Code, string.Join('\n', code)));
                code.Clear();
                inCode = !inCode;
                // The fence line itself is never shown, and neither is anything after the
                // backticks on it.
                continue;
            }

            if (inCode)
            {
                // Blank lines inside a fence are kept too, because this runs before the blank-line
                // check.
                code.Add(line);
                continue;
            }

            var t = line.Trim();
            // A blank line ends the running paragraph, and the blank line itself adds nothing.
            if (t.Length == 0)
            {
                Flush();
                continue;
            }

            // A heading reads as its words, every leading # taken off.
            if (t.StartsWith('#'))
            {
                Flush();
                pieces.Add(new Piece(Block.Heading, Plain(t.TrimStart('#'))));
                continue;
            }

            if (ListMark().Match(t) is { Success: true } m)
            {
                Flush();
                // The marker match is anchored at the start, so its length covers the marker and
                // its spaces: "12.  text" leaves "text".
                pieces.Add(new Piece(Block.Item, Plain(t[m.Length..])));
                continue;
            }

            if (t.StartsWith('>'))
            {
                Flush();
                // Every leading ">" is taken off, so ">> x" reads as "x".
                pieces.Add(new Piece(Block.Quote, Plain(t.TrimStart('>'))));
                continue;
            }

            // A table row or a rule ends whatever stretch is running and is not shown.
            if (t.StartsWith('|') || t.StartsWith("---", StringComparison.Ordinal))
            {
                Flush();
                continue;
            }

            paragraph.Add(t);
        }

        Flush();
        // A fence that is never closed still gives its lines as code once the reply ends.
        if (inCode && code.Count > 0)
            pieces.Add(new Piece(Block.Code, string.Join('\n', code)));

        // Stretches that come out empty are dropped, so a bare "###" or a quote line holding only
        // ">" adds no piece.
        return [.. pieces.Where(p => p.Text.Length > 0)];
    }

    /// <summary>Takes the marks in words for reading, keeping the words — a <c>**bold**</c> run reads as
    /// its words, a link as its text, an image as its alt text. Raw HTML tags are dropped.</summary>
    public static string Plain(string text)
    {
        // Image runs before Link because the link pattern would also match the bracket and parens
        // inside an image, leaving a stray "!" before the alt text.
        text = Image().Replace(text, "$1");
        text = Link().Replace(text, "$1");
        text = Tag().Replace(text, "");
        text = Code().Replace(text, "$1");
        // Group 1 is the marker and must close with the same marker; "$2" keeps only the words
        // between, so "**a**" reads as "a".
        text = Mark().Replace(text, "$2");
        return text.Trim();
    }

    /// <summary>A bulleted or numbered list item's marker — <c>- </c>, <c>* </c>, or <c>1. </c> /
    /// <c>1) </c>.</summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^([-*+]|\d+[.)])\s+")]
    private static partial System.Text.RegularExpressions.Regex ListMark();

    /// <summary><c>![alt](url)</c>, kept to its alt text.</summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"!\[([^\]]*)\]\([^)]*\)")]
    private static partial System.Text.RegularExpressions.Regex Image();

    /// <summary><c>[text](url)</c>, kept to its text.</summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"\[([^\]]+)\]\([^)]*\)")]
    private static partial System.Text.RegularExpressions.Regex Link();

    /// <summary>A raw HTML tag, opening or closing, with what is inside it — it closes at the first
    /// <c>></c>.</summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"</?[A-Za-z][^>]*>")]
    private static partial System.Text.RegularExpressions.Regex Tag();

    /// <summary>Inline code, <c>`like this`</c> — kept for its words, the backticks left off.</summary>
    [System.Text.RegularExpressions.GeneratedRegex("`([^`]+)`")]
    private static partial System.Text.RegularExpressions.Regex Code();

    /// <summary><c>**bold**</c> or <c>*italic*</c> (and the <c>__</c> / <c>_</c> forms of each), kept for
    /// its words. The <c>(?&lt;!\w)</c> / <c>(?!\w)</c> bounds are what hold word-internal underscores to
    /// account.</summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"(?<!\w)(\*\*|__|\*|_)(?=\S)(.+?)(?<=\S)\1(?!\w)")]
    private static partial System.Text.RegularExpressions.Regex Mark();
}
