/*
 * A terminal entry with an empty Reason counts as available; otherwise it is dimmed and carries a
 * note.
 */
using Lorbenia.Core.Text;

namespace Lorbenia.Desktop.ViewModels;

public sealed record TerminalItem(string Id, string Name, string Code, string Store, bool Base, string Reason = "")
{
    public bool Available => Reason.Length == 0;
    /// <summary>
    /// Reason becomes the suffix of a localization key.
    /// </summary>
    public string Note => Available ? "" : L.T("activation.terminal." + Reason);
    public double Dim => Available ? 1.0 : 0.55;
}
