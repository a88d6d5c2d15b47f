using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Lorbenia.Core.Text;

/// <summary>One locale's tenant overrides, as they arrive from the server: a version the cache is compared against and the strings to merge over the built-ins.</summary>
public sealed record Pack(string Version, Dictionary<string, string> Strings);

/// <summary>
/// The tenant's text overrides: the languages it lists and one pack of strings per locale.
/// </summary>
public sealed partial class Overrides(Lang[] languages, Dictionary<string, Pack> locales)
{
    public Lang[] Languages { get; } = languages;

    public Dictionary<string, Pack> Locales { get; } = locales;

    /// <summary>A placeholder is a name or index in braces, optionally with a comma-separated alignment and a colon-separated format, which is the whole of what .NET reads.</summary>
    [GeneratedRegex(@"\{([A-Za-z0-9_]{1,40})(?:,-?\d{1,3})?(?::[^{}]*)?\}")]
    private static partial Regex Slot();

    /// <summary>
    /// Two or three lowercase letters, then optionally a hyphen and 2–8 letters or digits: 'id' and
    /// 'pt-BR' pass, 'EN' and 'en_US' do not.
    /// </summary>
    [GeneratedRegex(@"^[a-z]{2,3}(-[A-Za-z0-9]{2,8})?$")]
    private static partial Regex Code();

    public static bool ValidCode(string? code) => code is not null && Code().IsMatch(code);

    /// <summary>No languages and no packs, for anyone who has nothing to add.</summary>
    public static readonly Overrides Empty = new([], []);

    /// <summary>Read the cache. A locale whose code is not valid or whose entry is not a pack is skipped, not failed: one bad entry must not withdraw the good ones.</summary>
    public static Overrides Parse(string? json)
    {
        try
        {
            // Null or unreadable text ends in the catch below, and JSON that is not an object
            // returns here; both give Empty.
            if (JsonNode.Parse(json ?? "") is not JsonObject root)
            {
                return Empty;
            }

            var locales = new Dictionary<string, Pack>();

            foreach (var (code, node) in root["locales"] as JsonObject ?? [])
            {
                if (!ValidCode(code)) continue;
                // A cached locale has the shape of a reply, so Reply reads it. Languages inside
                // one locale entry are ignored; only the top-level list counts.
                var pack = Reply(node?.ToJsonString()).Item1;
                if (pack is not null) locales[code] = pack;
            }

            // A cache without a 'languages' array means no tenant languages, not a failure.
            return new Overrides(ParseLanguages(root["languages"]) ?? [], locales);
        }
        catch (JsonException)
        {
            // A cache can be truncated by a crash; the product must still open, so it
            // borrows nothing.
            return Empty;
        }
    }

    /// <summary>The shape the cache is written in, so the next launch is right before the network answers.</summary>
    public string ToJson()
    {
        var locales = new JsonObject();
        foreach (var (code, pack) in Locales)
        {
            // Only version and strings are written per locale, which is exactly what Reply reads
            // back in Parse.
            locales[code] = new JsonObject { ["version"] = pack.Version, ["strings"] = JsonSerializer.SerializeToNode(pack.Strings) };
        }

        return new JsonObject
        {
            ["languages"] = new JsonArray([.. Languages.Select(l => new JsonObject { ["code"] = l.Code, ["name"] = l.Name })]),
            ["locales"] = locales,
        }.ToJsonString();
    }

    /// <summary>One locale's reply from the server, the same shape the cache keeps per locale: its pack and, when the reply lists them, the tenant's languages. (null, null) means the body is not a reply at all.</summary>
    public static (Pack?, Lang[]?) Reply(string? json)
    {
        try
        {
            if (JsonNode.Parse(json ?? "") is not JsonObject root || root["strings"] is not JsonObject strings)
            {
                return (null, null);
            }

            var bag = new Dictionary<string, string>();
            foreach (var (key, node) in strings)
            {
                // A value that is not a string, such as a number or an object, is dropped on its
                // own; the rest of the pack stays.
                if (node is JsonValue v && v.TryGetValue<string>(out var text)) bag[key] = text;
            }

            // A missing version becomes an empty string. Languages stay null when the reply has no
            // array, and Fetch then leaves the list alone; an empty array does replace it.
            return (new Pack(root["version"]?.ToString() ?? "", bag), ParseLanguages(root["languages"]));
        }
        catch (JsonException)
        {
            return (null, null);
        }
    }

    /// <summary>The language list is a property of the tenant rather than of one locale. An entry without a valid code or a name is dropped.</summary>
    private static Lang[]? ParseLanguages(JsonNode? node)
    {
        return node is not JsonArray languages ? null : [.. languages.OfType<JsonObject>().Select(o => new Lang(o["code"]?.ToString() ?? "", o["name"]?.ToString() ?? "")).Where(l => ValidCode(l.Code) && l.Name.Length > 0)];
    }

    /// <summary>
    /// Ask the server for each locale, and in the same fetch for every language a reply lists that was not asked for. Queued rather than recursive, and each locale is asked once.
    /// </summary>
    public static async Task<Overrides> Fetch(Overrides current, IEnumerable<string> locales, string app, Func<string, Task<string?>> get)
    {
        var languages = current.Languages;
        var packs = new Dictionary<string, Pack>(current.Locales);
        var queue = new Queue<string>(locales);
        var done = new HashSet<string>();

        while (queue.TryDequeue(out var code))
        {
            // Invalid codes are skipped before any request, so only letters, digits and a hyphen
            // reach the query string; done stops a reply that lists codes already asked from
            // asking again.
            if (!ValidCode(code) || !done.Add(code)) continue;
            var (pack, extra) = Reply(await get($"public/i18n/overrides?app={app}&locale={code}"));
            // A failed or malformed reply leaves that locale's previous pack in place.
            if (pack is null) continue;

            packs[code] = pack;
            if (extra is not null)
            {
                // The last reply that lists languages decides the list. Example: asking for 'id'
                // and 'en', a reply listing 'fr' queues it, and 'fr' is fetched once in the same
                // call.
                languages = extra;
                foreach (var l in extra) queue.Enqueue(l.Code);
            }
        }

        // A pack for a language the tenant no longer lists is dropped. 'id' and 'en' are the
        // product: they keep their packs whatever 'languages' says.
        foreach (var code in packs.Keys.Where(c => c != "id" && c != "en" && languages.All(l => l.Code != c)).ToList())
        {
            packs.Remove(code);
        }

        return new Overrides(languages, packs);
    }

    /// <summary>One locale's overrides laid over its bundled strings. Each value is checked against the bundled one, or against the English one when the locale lacks the key; a key that neither knows is not taken.</summary>
    public static Dictionary<string, string> Merge(Dictionary<string, string> bundled, Dictionary<string, string> english, IReadOnlyDictionary<string, string>? over)
    {
        // Copied because Build passes the shared bundled English table itself for 'en'; writing
        // into it would change the reference every later merge checks against.
        var merged = new Dictionary<string, string>(bundled);
        if (over is null) return merged;

        foreach (var (key, value) in over)
        {
            // A blank override is ignored, so an emptied field shows the bundled text.
            if (string.IsNullOrWhiteSpace(value)) continue;
            // A key the locale lacks is checked against English; a key neither has gives null and
            // is not taken.
            var reference = bundled.TryGetValue(key, out var own) ? own : english.GetValueOrDefault(key);
            if (reference is not null && Compatible(reference, value)) merged[key] = value;
        }

        return merged;
    }

    /// <summary>Whether a candidate may replace the reference: both must use the same placeholders, and a positional template must still format. A value that fails is not used at all, and the reference language's own value shows. An override that contains no braces never fails against a reference without any.</summary>
    public static bool Compatible(string reference, string candidate)
    {
        var slots = Slots(reference);
        // Only the set is compared, not the order: '{1} of {0}' may replace '{0} of {1}', but
        // '{0}' alone may not.
        if (!slots.SetEquals(Slots(candidate))) return false;

        // Named slots, or none at all: the set is the whole check.
        if (slots.Count == 0 || slots.Any(s => !int.TryParse(s, out _))) return true;

        // A stray brace the slot pattern does not see still breaks string.Format, so try it
        // once with as many arguments as the highest index needs.
        try
        {
            // A string argument ignores any format specifier, so this tests the braces, not the
            // formats. Slots {0} and {2} give three arguments.
            string.Format(CultureInfo.InvariantCulture, candidate, Enumerable.Repeat<object>("x", slots.Select(int.Parse).Max() + 1).ToArray());
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>Every distinct placeholder name or index a text uses, doubled braces cancelled first because they are escapes and not a slot of their own. Alignment and format are not compared.</summary>
    private static HashSet<string> Slots(string text)
    {
        // A match that began on a '{' freed by an escape would name a placeholder the finished
        // string does not contain, and would refuse every override that wrote a literal brace.
        return [.. Slot().Matches(text.Replace("{{", "").Replace("}}", "")).Select(m => m.Groups[1].Value)];
    }
}
