using System.Text.Json.Nodes;
using Lorbenia.Core.Net;
using Lorbenia.Core.Text;

namespace Lorbenia.Core.Notify;

/// <summary>
/// The notification centre's text contract. Words the server sent always win;
/// when it sent none, the card is rendered here from <c>{ kind, params }</c>
/// through the localised catalogue template for that kind.
/// </summary>
public static class NoticeText
{
    public static string Resolve(JsonObject n, string field)
    {
        var given = n.Str(field);
        if (given.Length > 0) return given;
        // The catalogue returns the key itself when no template exists. That echo means there is
        // no template to fill.
        if (L.T("notif." + n.Str("kind") + (field == "title" ? ".title" : ".detail")) is var template
            && template != "notif." + n.Str("kind") + (field == "title" ? ".title" : ".detail"))
        {
            foreach (var (name, value) in n.Obj("params"))
            {
                var text = value?.ToString() ?? "";
                // An enumerated parameter value may have its own translation. Otherwise the raw
                // value is inserted.
                var shown = L.T("notif.value." + name + "." + text);
                template = template.Replace("{" + name + "}", shown == "notif.value." + name + "." + text ? text : shown);
            }
            // Placeholders without a matching parameter stay in the text.
            return template.Trim();
        }
        // Only a title gets a generic fallback. The detail is left empty.
        return field == "title" ? L.T("notifications.unknown") : "";
    }
}
