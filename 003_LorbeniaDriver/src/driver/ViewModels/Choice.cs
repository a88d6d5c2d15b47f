namespace Lorbenia.Driver.ViewModels;

/// <summary>A select option.</summary>
public sealed record Choice(string Value, string Label, string Hint = "");
