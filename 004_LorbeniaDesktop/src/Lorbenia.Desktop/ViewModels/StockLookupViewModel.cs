namespace Lorbenia.Desktop.ViewModels;

/// <summary>One shelf line: store and quantity.</summary>
public sealed record StockRow(string Store, string Qty);
