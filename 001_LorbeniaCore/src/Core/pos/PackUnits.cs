namespace Lorbenia.Core.Pos;

/// <summary>A sale unit of a product; <c>Factor</c> is how many base pieces one unit is worth.</summary>
public sealed record PackUnit(string Id = "", string ProductId = "", string VariantId = "",
    string Name = "", double Factor = 1, long? Price = null, int Position = 0);

/// <summary>A barcode and the variant, unit and product it resolves to.</summary>
public sealed record BarcodeRow(string Code = "", string VariantId = "", string? UnitId = null,
    string ProductId = "");
