using Lorbenia.Core.Text;
using System.Collections.Generic;

namespace Lorbenia.Desktop.ViewModels;

/// <summary>
/// One kitchen ticket: the table, the age, the 15-minute lateness flag and the
/// lines to cook. `Late` is computed once when the ticket is built.
/// </summary>
public sealed record KdsTicket(
    string Id, string Ref, string Table, string Status, string Age,
    bool Late, IReadOnlyList<KdsLine> Lines, string Note, string Station = "")
{
    public bool HasNote => Note.Length > 0;
    /// <summary>
    /// Label and Next text are looked up on each read, keyed by Station and Status.
    /// </summary>
    public string StationLabel => L.T("kds.station." + Station);
    public string Next => L.T("kds.next." + Status);
}
