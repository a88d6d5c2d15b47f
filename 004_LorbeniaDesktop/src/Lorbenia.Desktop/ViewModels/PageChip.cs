namespace Lorbenia.Desktop.ViewModels;

/// <summary>One chip in the pager — the page it goes to, its label, and whether you are on it.</summary>
public sealed record PageChip(int Index, string Label, bool On);
