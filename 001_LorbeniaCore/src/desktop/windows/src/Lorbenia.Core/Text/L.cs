using System.Globalization;
using System.Text.Json;

namespace Lorbenia.Core.Text;

/// <summary>Localised text. <c>L.T(key)</c> reads the active locale and falls back to English, then to the key itself — a missing string is a visible identifier to report, never an empty field or a crash.</summary>
public static class L
{
    /// <summary>The last overrides the admin UI published, re-read on Start so a tenant override survives a restart that is offline.</summary>
    private const string CacheFile = "i18n-desktop.json";

    /// <summary>The path given to Start, so Refresh can write the cache again later.</summary>
    private static string? directory;

    /// <summary>
    /// Load the overrides this machine already knows about, so the first screen shows them before the network is awake. Bundled strings keep every key reachable when the cache is empty.
    /// </summary>
    public static void Start(string folder)
    {
        directory = folder;
        string? json = null;
        try
        {
            json = File.ReadAllText(Path.Combine(folder, CacheFile));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // No cache yet: the bundled strings are enough to start, and the directory does not
            // have to exist.
        }

        Apply(Overrides.Parse(json));
    }

    /// <summary>
    /// Fetch the overrides for every supported language and activate them, so a translation the tenant fixed reaches every running copy while it is running.
    /// </summary>
    public static async Task Refresh(string baseUrl, HttpMessageHandler? handler = null)
    {
        // Before Start there is no folder for the cache, so nothing is fetched.
        if (directory is null) return;
        try
        {
            // disposeHandler is true, so a handler passed in is disposed with this client and
            // cannot serve a second call.
            using var http = new HttpClient(handler ?? new HttpClientHandler(), disposeHandler: true)
            {
                BaseAddress = new Uri(baseUrl),
                Timeout = TimeSpan.FromSeconds(4),
            };
            // Starts from the installed overrides, so a locale whose request fails keeps what it
            // had.
            var next = await Overrides.Fetch(overrides, Supported, "desktop", async path =>
            {
                try
                {
                    // A locale that fails or times out yields null, which Fetch skips while
                    // keeping that locale's previous pack; the other locales still arrive.
                    using var response = await http.GetAsync(path);
                    return response.IsSuccessStatusCode
                        ? await response.Content.ReadAsStringAsync()
                        : null;
                }
                catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException) { return null; }
            });

            // An identical reply rebuilds no table and writes no file.
            if (next.ToJson() == overrides.ToJson()) return;
            // Applied before the write, so if the folder cannot be written this running copy still
            // uses the new strings; only the next launch misses them.
            Apply(next);

            // Write the cache Start reads, so a restart that is offline still opens on the same strings.
            var target = Path.Combine(directory, CacheFile);
            Directory.CreateDirectory(directory);
            // Written beside the target and then moved over it, so a crash mid-write leaves the
            // old cache whole rather than a truncated one for Start to read.
            File.WriteAllText(target + ".tmp", next.ToJson());
            File.Move(target + ".tmp", target, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or UriFormatException or InvalidOperationException)
        {
            // Offline or the per-user data folder is not writable: the bundled strings stay and
            // nothing else changes.
        }
    }

    /// <summary>The first run's language, while none was chosen (a chosen one is final): the system's
    /// interface language once the tenant's languages are known, else Indonesian in an Indonesian
    /// region, else English. True when that changed the active language.</summary>
    public static async Task<bool> Locate(string baseUrl, string chosen)
    {
        // A stored choice is never second-guessed by the system's settings.
        if (chosen.Length > 0) return false;
        // Refreshed first so a tenant language can match the system's; offline, Supported stays
        // the two built-ins.
        await Refresh(baseUrl);
        var os = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        // Example: with a system language of 'fr' that the tenant does not list and a region of
        // 'ID', this gives 'id'.
        var next = Supported.Contains(os) ? os : RegionInfo.CurrentRegion.TwoLetterISORegionName == "ID" ? "id" : "en";
        if (next == Language) return false;
        Use(next);
        return true;
    }

    /// <summary>Install overrides read by <c>Overrides.Fetch</c> or by the admin reply.</summary>
    public static void Apply(Overrides next)
    {
        overrides = next;
        // The languages the tenant added beyond the two bundled ones.
        var extra = next.Languages
            .Where(l => builtIn.All(b => b.Code != l.Code))
            .ToArray();
        // Languages order the built-ins first, because the choice control must not move
        // under the user's pointer when a new language arrives.
        Choices = [.. builtIn, .. extra];
        Supported = Choices.Select(c => c.Code).ToArray();
        // Both tables are rebuilt because the new overrides may change English as well as the
        // active language. Language itself is kept even when the tenant no longer lists it.
        fallback = Build("en");
        strings = Build(Language);
    }

    /// <summary>Pick a language. Anything that is not supported becomes Indonesian when the system's interface is Indonesian, and English otherwise.</summary>
    public static void Use(string language)
    {
        if (!Supported.Contains(language))
        {
            // The system's own culture is the best first guess, but not a fact the user stated.
            language = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "id" ? "id" : "en";
        }

        Language = language;
        strings = Build(language);
    }

    /// <summary>The text for a key in the scoped or active language, then in English, then the key itself.</summary>
    public static string T(string key)
    {
        // A scope, when set, replaces the active table entirely; a key missing there still falls
        // through to English, then to the key.
        return (scoped.Value ?? strings).TryGetValue(key, out var value) ? value : fallback.TryGetValue(key, out var fallbackValue) ? fallbackValue : key;
    }

    /// <summary>Run a piece of code as though <paramref name="language"/> were the active one, then put the old one back. A printer daemon prints for the customer's language, not the owner's, and this is how: <see cref="T"/> inside <paramref name="run"/> reads the scope and the active language never moves.</summary>
    public static TResult In<TResult>(string language, Func<TResult> run)
    {
        // Saving the outer scope lets calls nest: the inner one restores the outer language, not
        // the active one.
        var previous = scoped.Value;
        // An unsupported code becomes English here, not the system-based guess Use makes, and the
        // table is built fresh on every call.
        scoped.Value = Build(Supported.Contains(language) ? language : "en");
        try { return run(); }
        finally { scoped.Value = previous; }
    }

    /// <summary>Fill a translated template. The template is the reader's language. A broken template falls back to the English one, then to the key.</summary>
    public static string T(string key, params object?[] args)
    {
        try
        {
            // Arguments format with the invariant culture, not the reader's: 1234.5 as {0:N2}
            // gives 1,234.50 in every language.
            return string.Format(CultureInfo.InvariantCulture, T(key), args);
        }
        catch (FormatException)
        {
            // This retry uses the bundled English template, not an English override; if that one
            // fails too, the FormatException reaches the caller.
            return string.Format(CultureInfo.InvariantCulture, bundledEnglish.GetValueOrDefault(key, key), args);
        }
    }

    /// <summary>A language's bundled strings with the tenant's overrides for it laid over them.</summary>
    private static Dictionary<string, string> Build(string code)
    {
        // English merges over itself, so an English override is checked against the bundled
        // English value; other languages are read from the resources again on every call.
        return Overrides.Merge(code == "en" ? bundledEnglish : Load(code), bundledEnglish, overrides.Locales.GetValueOrDefault(code)?.Strings);
    }

    /// <summary>One language's strings, as written in the repository. JSON and not a resx so the admin UI can edit the same file the applications ship.</summary>
    private static Dictionary<string, string> Load(string code)
    {
        var assembly = System.Reflection.Assembly.GetExecutingAssembly();
        var json = new Dictionary<string, string>();
        // Every resource ending in '.<code>.json' contributes, and a key found in two of them
        // takes the value read last. A code with no resources yields an empty table, so T falls
        // through to English.
        foreach (var name in assembly.GetManifestResourceNames().Where(n => n.EndsWith("." + code + ".json", StringComparison.Ordinal)))
        {
            using var source = assembly.GetManifestResourceStream(name)!;
            foreach (var (key, value) in JsonSerializer.Deserialize<Dictionary<string, string>>(source) ?? [])
            {
                json[key] = value;
            }
        }

        return json;
    }

    /// <summary>Never replaced, so a translation that fails to read cannot take the built-in one with it.</summary>
    private static readonly Dictionary<string, string> bundledEnglish = Load("en");

    /// <summary>A language chosen for one piece of work, outside the interface. Asynchronous locals survive the awaits inside that work and stop at its end, so the daemon's printing language never becomes the owner's.</summary>
    private static readonly AsyncLocal<Dictionary<string, string>?> scoped = new();

    /// <summary>The two languages the product has always had, always in this order, so the choice control never moves under the pointer.</summary>
    private static readonly Lang[] builtIn = [new("id", "Bahasa Indonesia"), new("en", "English")];

    /// <summary>What the admin UI last published for this tenant; empty until Start reads the cache or Refresh is answered.</summary>
    private static Overrides overrides = Overrides.Empty;

    public static string Language { get; private set; } = "id";
    /// <summary>
    /// Static fields initialise in the order written, and Build reads bundledEnglish and overrides,
    /// so both must stay declared above this line or the first Build sees null.
    /// </summary>
    private static Dictionary<string, string> strings = Build("id");

    /// <summary>The fallback, so a key that is missing in the active language resolves to English and not to its own name.</summary>
    private static Dictionary<string, string> fallback = Build("en");

    public static string[] Supported { get; private set; } = ["id", "en"];

    /// <summary>The languages the user may choose between, in display order: Indonesian first because that is the product's first language, whatever the system's own is. Rebuilt by <see cref="Apply"/> when the tenant publishes a new locale.</summary>
    public static Lang[] Choices { get; private set; } = builtIn;
}

/// <summary>One language the user may choose.</summary>
/// <param name="Code">ISO 639-1 ('id', 'en'); the only thing that is stored and matched.</param>
/// <param name="Name">The name to show, written in that language, so it stays recognisable whatever the rest of the interface says.</param>
public sealed record Lang(string Code, string Name);
