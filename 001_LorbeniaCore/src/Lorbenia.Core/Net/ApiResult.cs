using System.Text.Json.Nodes;

namespace Lorbenia.Core.Net;

/// <summary>
/// A failure from the API, with its machine <see cref="Code"/> and
/// <see cref="Detail"/>; <see cref="Friendly"/> resolves the code to operator
/// language through the catalogue.
/// </summary>
public sealed class ApiException(int status, string code, string message,
    string detail = "", JsonObject? body = null) : Exception(message)
{
    /// <summary>The whole error envelope — structured per-field details live here.</summary>
    public JsonObject? Body { get; } = body;

    /// <summary>HTTP status, or 0 when the server was unreachable.</summary>
    public int Status { get; } = status;

    /// <summary>Machine error code; empty when the reply carried none.</summary>
    public string Code { get; } = code;

    /// <summary>
    /// Free-text detail from the reply. Friendly uses it only when Code is empty, and falls back to
    /// the plain message after that.
    /// </summary>
    public string Detail { get; } = detail;

    /// <summary>
    /// Status 0 is reserved for an unreachable server, so this separates a network failure from any
    /// HTTP error reply.
    /// </summary>
    public bool Offline => Status == 0;

    /// <summary>The message to show the operator, in their own language.</summary>
    public string Friendly => Code.Length > 0
        ? Text.L.T("code." + Code) is var key && key != "code." + Code ? key : Message
        : Detail.Length > 0 ? Detail : Message;
}
