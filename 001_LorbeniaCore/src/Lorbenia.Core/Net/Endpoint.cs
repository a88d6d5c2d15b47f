using System.Net.Http;
using System.Reflection;

namespace Lorbenia.Core.Net;

/// <summary>
/// Where the API is: baked in per build as assembly metadata, so a binary cannot be
/// pointed at a board it never shipped with.
/// </summary>
public static class Endpoint
{
    /// <summary>
    /// Resolved once, when the class is first touched. Single throws if the key is missing or
    /// repeated, so a mis-built binary fails at start instead of calling some other host.
    /// </summary>
    public static string Base { get; } = Resolve();

    /// <summary>The API's scheme and authority, without its path.</summary>
    public static string Origin => new Uri(Base).GetLeftPart(UriPartial.Authority);

    /// <summary>Managing the subscription from the app always means the web.</summary>
    public static string Billing => PortalOf(Origin) + "/settings/billing";

    /// <summary>The working board's portal for an API origin: 3110→3121 locally, api.→app. live.</summary>
    public static string PortalOf(string origin) => origin.Contains("//api.", StringComparison.Ordinal)
        ? origin.Replace("//api.", "//app.", StringComparison.Ordinal)
        : origin.Replace(":3110", ":3121", StringComparison.Ordinal);

    /// <summary>Diagnostic only: a Development build shows the resolved origin on the error screen.</summary>
    public static bool IsDevelopment =>
        false;

    private static string Resolve()
    {
        // The board is fixed at build time, so nothing is ever probed or sought at run time.
        var value = typeof(Endpoint).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .Single(a => a.Key == "LorbeniaApiUrl").Value!;
        // Exactly one trailing slash is kept, so relative paths append beneath the base rather
        // than replacing its last segment.
        return value.Trim().TrimEnd('/') + "/";
    }
}
