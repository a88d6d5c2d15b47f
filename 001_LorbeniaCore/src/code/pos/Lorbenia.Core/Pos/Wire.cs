using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lorbenia.Core.Pos;

/// <summary>
/// Options also serialize LocalDb's kv values. Changing them can make stored values read back as
/// default.
/// </summary>
public static class Wire
{

    // Wire contract: snake_case both ways.
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true
    };
}

// A sale the backend refused. code is the stable machine key; error is the human sentence.
public sealed record FailedSale(string Id, string ClientRef, string Body, string Error, int Status, string CreatedAt, string ConflictId = "", string Code = "");

internal sealed record OutboxRow(string ClientRef, string Body);
