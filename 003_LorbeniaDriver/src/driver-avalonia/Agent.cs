using System.Text.Encodings.Web;
using System.Text.Json;
using Lorbenia.Core;
using Lorbenia.Core.Shell;

namespace Lorbenia.Driver.Agent;

/// <summary>
/// Body holds the raw request bytes, undecoded; a header that is absent reads as an empty string.
/// </summary>
public sealed record AgentRequest(
    string Method,
    string Path,
    IReadOnlyDictionary<string, string> Headers,
    byte[] Body)
{
    /// <summary>Header lookup ignoring case; HTTP/1.1 leaves case out of the contract.</summary>
    public string Header(string name) =>
        Headers.FirstOrDefault(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase)).Value ?? "";
}
