namespace Lorbenia.Desktop.ViewModels;

/// <summary>Een ster met zijn teken en of hij aan staat.</summary>
public sealed record StarRow(string Value, bool On);
