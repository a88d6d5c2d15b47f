using System.Collections.Generic;

namespace Lorbenia.Driver.Agent;

/// <summary>
/// Every field has a default, so an item built without arguments prints one copy, with empty name
/// and code and zero price.
/// </summary>
public sealed record WireLabelItem(string Name = "", string Code = "", long Price = 0, int Copies = 1);

public sealed record LabelRequest(string? Id = null, string? Template = null, IReadOnlyList<WireLabelItem>? Items = null);

public sealed record PrintResult(string Id, string Status, string Reason = "", IReadOnlyList<string>? Warnings = null);

/// <summary>One print request of the web app: its kind names which of the typed requests it carries.</summary>
public sealed record WirePrintRequest(string? Id = null, string Kind = "receipt", string Function = "receipt",
    ReceiptRequest? Receipt = null, KitchenRequest? Kitchen = null, LabelRequest? Label = null);

public sealed record DisplayRequest(string Line1 = "", string Line2 = "");
