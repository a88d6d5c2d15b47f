namespace Lorbenia.Driver.Agent;

/// <summary>Who may call the agent at all.</summary>
public static class Origins
{
    /// <summary>The counter's web app, and local copies of it used in testing.</summary>
    public static readonly string[] Allowed = ["https://app.lorbenia.com", "http://localhost:3121", "http://127.0.0.1:3121"];

    /// <summary>
    /// Exact match ignoring case, with no prefixes or wildcards.
    /// </summary>
    public static bool Permits(string origin) => Allowed.Contains(origin, StringComparer.OrdinalIgnoreCase);

    /// <summary>True when the host, port aside, names the loopback address.</summary>
    public static bool Loopback(string host) => host.Split(':')[0] is "127.0.0.1" or "localhost";
}
