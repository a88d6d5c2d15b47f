namespace Lorbenia.Core.Pos;

// quantity tier for one product/variant: the per-unit price from MinQty up
public sealed record Tier(string ProductId = "", string VariantId = "", double MinQty = 0, long UnitPrice = 0);
