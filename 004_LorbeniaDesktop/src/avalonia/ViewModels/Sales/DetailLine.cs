using System.Collections.Generic;
using System.Text.Json.Nodes;
using Lorbenia.Core.Net;
using Lorbenia.Core.Pos;
using Lorbenia.Core.Text;
using Lorbenia.Desktop.Infrastructure;

namespace Lorbenia.Desktop.ViewModels;

/// <summary>One row of a sale being checked back over.</summary>
public sealed record DetailLine(string Name, string Qty, string Unit, string Total,
	string Note, IReadOnlyList<string> Mods = null)
{
	/// <summary>
	/// Note must not be null, because HasNote reads its Length.
	/// </summary>
	public bool HasNote => Note.Length > 0;
	/// <summary>
	/// A null Mods counts the same as an empty list.
	/// </summary>
	public bool HasMods => Mods is { Count: > 0 };
	/// What was bought: the count of the base unit, and in the unit sold by.
	/// A plain line has no `unit_qty`, so this is just the count.
	public static string QtyOf(JsonObject line) => Json.Str(line, "unit").Length > 0
		? L.T("sales.unit.line", Json.Str(line, "unit_qty"), Json.Str(line, "unit"))
		: Json.Str(line, "qty");

	/// A precious line's identity (kept even over what's been sent back).
	public static IReadOnlyList<string> SerialsOf(JsonObject line)
	{
		// Net of what's been sent back: the packaging matching the refund has
		// to name what was actually returned, not what the bill says was
		// ordered.
		IReadOnlyList<string> all = Serials.Read(line, "serials"), back = Serials.Read(line, "returned_serials");
		// Each serial is kept unless it appears in the returned list. For example, A, B and C with
		// B returned give kept A, C and returned B.
		var kept = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(all, n => !System.Linq.Enumerable.Contains(back, n)));
		var parts = new List<string>();
		// With no serials either way the list is empty, so a plain line shows no serial rows.
		if (kept.Count > 0)
			parts.Add(L.T("pos.serial.line", string.Join(", ", kept)));
		if (back.Count > 0)
			parts.Add(L.T("sales.serial.returned", string.Join(", ", back)));
		return parts;
	}

	/// <summary>
	/// A zero or negative price shows only the modifier name.
	/// </summary>
	public static IReadOnlyList<string> ModsOf(JsonObject line) =>
		[.. System.Linq.Enumerable.Select(Json.List(line, "modifiers"),
			m => Json.Long(m, "price") > 0
				? $"+ {Json.Str(m, "name")} · {Fmt.Money(Json.Long(m, "price"))}"
				: $"+ {Json.Str(m, "name")}")];
}
