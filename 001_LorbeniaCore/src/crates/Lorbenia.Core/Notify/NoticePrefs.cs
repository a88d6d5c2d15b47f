using System.Text.Json.Nodes;
using Lorbenia.Core.Net;
using Lorbenia.Core.Text;

namespace Lorbenia.Core.Notify;

/// <summary>One tray event with its operator choice, ready to render as a row.</summary>
public sealed record PrefEvent(
    string Kind,
    string Category,
    bool Mandatory,
    string Label,
    IReadOnlySet<string> Channels);

/// <summary>
/// The notification centre's preference model. Pure functions over the
/// server's catalog + prefs JSON — no widget, no I/O.
/// </summary>
public static class NoticePrefs
{
    /// <summary>
    /// Fixed column order for the preferences grid. Events tests each catalogue event against
    /// exactly these keys, so a channel absent here never appears in a row.
    /// </summary>
    public static readonly string[] Channels = ["in_app", "push", "email", "whatsapp"];

    /// <summary>Catalog events with their resolved labels (current language, else kind).</summary>
    public static IReadOnlyList<PrefEvent> Events(JsonObject catalog)
    {
        // Read once, so every row resolves its label in the same language even if the language
        // changes mid-build.
        var language = L.Language;
        List<PrefEvent> rows = [];
        rows.AddRange(catalog.List("events").Select(e =>
        {
            // The label object is keyed by language code. An empty result falls back to the kind.
            var label = e.Obj("label").Str(language);
            return new PrefEvent(
                e.Str("kind"),
                e.Str("category"),
                e.Bool("mandatory"),
                label.Length > 0 ? label : e.Str("kind"),
                Channels.Where(c => e.Obj("channels").Bool(c)).ToHashSet());
        }));
        // Read-only wrapper, so callers cannot add or drop rows.
        return rows.AsReadOnly();
    }

    /// <summary>Effective choice for one cell.</summary>
    public static bool On(JsonObject prefs, string kind, string channel) =>
        prefs.Obj("events").Obj(kind).Bool(channel);

    /// <summary>The exact body for one checkbox toggle.</summary>
    public static JsonObject Patch(string kind, string channel, bool on) => new()
    {
        ["events"] = new JsonObject { [kind] = new JsonObject { [channel] = on } },
    };

    /// <summary>The exact body for a quiet-hours change.</summary>
    public static JsonObject QuietPatch(bool enabled, string start, string end) => new()
    {
        ["quiet"] = new JsonObject { ["enabled"] = enabled, ["start"] = start, ["end"] = end },
    };

    /// <summary>Quiet hours travel as local <c>HH:mm</c>.</summary>
    public static bool ValidTime(string value) =>
        TimeOnly.TryParseExact(value, "HH:mm",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None,
            out _);
}
