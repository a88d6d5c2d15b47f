/*
 * Turns one supplier JSON object into ready-to-show fields for a list row.
 */
using System.Text.Json.Nodes;
using Lorbenia.Core.Net;
using Lorbenia.Core.Text;
using Lorbenia.Desktop.Infrastructure;

namespace Lorbenia.Desktop.ViewModels;

public sealed class SupplierRow {
  public SupplierRow(JsonObject s) {
    Id = Json.Str(s, "id");
    Source = s;
    Name = Json.Str(s, "name");
    // Empty code, phone or city values are skipped, so the separator never doubles.
    Meta = string.Join(" · ", new[] { Json.Str(s, "code"), Json.Str(s, "phone"), Json.Str(s, "city") }.Where(x => x.Length > 0));
    Active = Json.Bool(s, "status");
    // Text is set only for an amount above zero. Zero or less gives "", which makes HasOutstanding
    // false.
    Outstanding = Json.Long(s, "outstanding") > 0 ? L.T("buy.owed.line", Fmt.Money(Json.Long(s, "outstanding"))) : "";
  }
  public string Id { get; }
  public JsonObject Source { get; }
  public string Name { get; }
  public string Meta { get; }
  public bool Active { get; }
  public bool Inactive => !Active;
  public string Outstanding { get; }
  public bool HasOutstanding => Outstanding.Length > 0;
}
