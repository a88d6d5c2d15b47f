using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Lorbenia.Core.Net;

namespace Lorbenia.Core.Chat;

/// <summary>An uploaded file: the protected file-proxy key plus the display
/// facts the bubble needs. <see cref="Raw"/> is the envelope object verbatim,
/// echoed to the server on send.</summary>
public sealed record Attachment(
    string Key, string Name, string Mime, long Size, int Duration, int Width, int Height, JsonObject Raw)
{
    public static Attachment Parse(JsonNode node)
    {
        // Without a key there is nothing the file proxy can serve, so the result is null and
        // callers must handle it. Raw keeps this same node rather than a copy.
        if (node is not JsonObject o || Json.Str(o, "key").Length == 0)
        {
            return null;
        }
        return new Attachment(
            Json.Str(o, "key"),
            Json.Str(o, "name"),
            Json.Str(o, "mime"),
            Json.Long(o, "size"),
            (int)Json.Long(o, "duration"),
            (int)Json.Long(o, "width"),
            (int)Json.Long(o, "height"),
            o);
    }
}
