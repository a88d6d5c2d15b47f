namespace Lorbenia.Desktop.ViewModels;

/// <summary>A payment method's label and formatted total for today.</summary>
public sealed record TodayMethod(string Label, string Total);
