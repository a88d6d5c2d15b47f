/*
 * Turns one tab's JSON rows into a fixed sheet of header, body rows and an optional totals line,
 * all computed once in the constructor. Each row from the tab's list goes through the caller's
 * prep function before formatting. One width array is shared by every line so columns align.
 */
using System;
using Lorbenia.Core.Insight;
using Lorbenia.Desktop.Controls;
using Lorbenia.Desktop.Infrastructure;
using Avalonia.Controls.Primitives;
using Lorbenia.Core.Net;
using Lorbenia.Core.Text;
using System.Linq;
using System.Text.Json.Nodes;

namespace Lorbenia.Desktop.ViewModels;

public sealed class TableViewModel : ViewModelBase
{
    /// <summary>
    /// Only the body is capped; the row count, the totals and the note use every prepared row.
    /// </summary>
    public const int Cap = 300;

    public TableViewModel(Tab tab, Func<JsonObject, JsonObject> prep, JsonObject data)
    {
        var rows = Json.List(data, tab.Rows).Select(prep).ToList();
        var widths = tab.Cols.Select((c, i) => InsightFormat.Width(c, i == 0)).ToArray();

        Title = tab.Title != null ? L.T(tab.Title) : "";
        Count = L.T("ins.rep_rows", rows.Count);
        Header = new SheetLine(tab.Cols.Select(c => new SheetCell(L.T(c.Label), InsightFormat.Numeric(c.Kind), "")).ToArray(), widths);
        Rows = rows.Take(Cap).Select(row =>
            new SheetLine(tab.Cols.Select(c => Cell(c, row)).ToArray(), widths)).ToArray();
        // Needs at least one row: the first cell holds the label, and later cells hold a sum only
        // where the column asks for one.
        Totals = tab.Totals && rows.Count > 0
            ? new SheetLine(tab.Cols.Select((c, i) => new SheetCell(
                i == 0 ? L.T("ins.rep_totals")
                    : c.Sum ? InsightFormat.Cell(c.Kind, JsonValue.Create(Specs.Total(rows, c))) : "",
                InsightFormat.Numeric(c.Kind) && i > 0, "")).ToArray(), widths)
            : null;
        // With 450 rows, 300 are shown and the note cites 300 and 450.
        Note = rows.Count > Cap ? L.T("ins.rows_cap", Cap, rows.Count) : "";
        Scroll = widths.Sum() > 1400 ? ScrollBarVisibility.Hidden : ScrollBarVisibility.Disabled;
    }

    public string Title { get; }
    public bool HasTitle => Title.Length > 0;
    public string Count { get; }
    public SheetLine Header { get; }
    public SheetLine[] Rows { get; }
    public SheetLine? Totals { get; }
    public bool HasTotals => Totals is not null;
    public bool IsEmpty => Rows.Length == 0;
    public string Note { get; }
    public bool HasNote => Note.Length > 0;
    public ScrollBarVisibility Scroll { get; }

    private static SheetCell Cell(Col col, JsonObject row)
    {
        var v = Json.At(row, col.Key);
        // A status cell whose plain text is empty stays blank with no tone.
        if (col.Kind == Kind.Status)
        {
            return Json.Plain(v).Length == 0
                ? new SheetCell("", false, "")
                : new SheetCell(InsightFormat.Cell(col.Kind, v), false, InsightFormat.Tone(Json.Plain(v)));
        }
        var text = InsightFormat.Cell(col.Kind, v);
        // Empty formatted text is shown as "-".
        return new SheetCell(text.Length == 0 ? "-" : text, InsightFormat.Numeric(col.Kind), "");
    }
}
