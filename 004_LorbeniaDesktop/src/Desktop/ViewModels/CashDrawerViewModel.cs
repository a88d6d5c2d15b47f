/*
 * Display row for a cash drawer movement, with localized label and inflow flag.
 */
using Lorbenia.Core.Text;

namespace Lorbenia.Desktop.ViewModels;

public sealed record MoveRow(string Kind, string Amount, string Note, string Who, string Time)
{
    public string Label => L.T("cash.kind." + Kind);

    public bool In => Kind == "in";
}
