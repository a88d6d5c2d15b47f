namespace Lorbenia.Driver.Agent;

/// <summary>One answer the agent can give.<para><paramref name="Stream"/> set means the body is produced after the headers go out, one flushed write at a time — the scanner's SSE.</para></summary>
public sealed record AgentResponse(
    int Status,
    object? Body = null,
    IReadOnlyDictionary<string, string>? Headers = null,
    Func<Stream, CancellationToken, Task>? Stream = null);
