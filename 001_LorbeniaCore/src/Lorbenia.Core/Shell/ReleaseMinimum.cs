using System.Globalization;
using System.Text.Json.Nodes;
using Lorbenia.Core.Net;

namespace Lorbenia.Core.Shell;

// The release manifest, read the same way by every surface: the minimum everyone must
// reach, the newest version offered, and the rule for deciding between them. A missing
// field is the same as asking for nothing.
public static class ReleaseMinimum
{
    public static string Of(JsonObject releases) => Json.Str(Json.Obj(releases, "minimum"), "desktop").Trim();

    // Numbers, so 10 ranks above 9. A part that is not a number counts as zero, which keeps
    // the comparison from climbing past a version it could not read.
    public static int[] Parts(string version) => version
        .Trim().TrimStart('v', 'V')
        .Split(['.', '-', '+'])
        .Select(p => int.TryParse(p, NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : 0)
        .ToArray();

    public static bool Below(string current, string minimum)
    {
        // A blank version on either side never counts as below, so it neither blocks nor prompts.
        if (minimum.Trim().Length == 0 || current.Trim().Length == 0) return false;
        var a = Parts(current);
        var b = Parts(minimum);
        // The shorter version is padded with zeros, so "1.2" equals "1.2.0" and "1.10" is above
        // "1.9".
        for (var i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            var x = i < a.Length ? a[i] : 0;
            var y = i < b.Length ? b[i] : 0;
            if (x != y) return x < y;
        }
        return false;
    }

    // The newest version offered on one channel.
    public static string Latest(JsonObject releases, string channel) =>
        Json.Str(Json.Obj(Json.Obj(releases, "channels"), channel), "version").Trim();

    // Where a prompt aims: the newest build on the channel, or the minimum when the
    // newest is not above it.
    public static string Target(JsonObject releases, string channel)
    {
        var minimum = Of(releases);
        var latest = Latest(releases, channel);
        // Minimum "2.0" and latest "2.3" aim at "2.3". A blank or lower latest falls back to the
        // minimum.
        return Below(minimum, latest) ? latest : minimum;
    }

    // Whether this launch should ask: only when nothing holds the prompt back and the
    // build is below the target.
    public static bool Prompts(string current, string target, int holds) =>
        holds == 0 && Below(current, target);

    /// <summary>
    /// Only the minimum blocks; a newer offered build never does.
    /// </summary>
    public static bool Blocks(string current, JsonObject releases) => Below(current, Of(releases));
}
