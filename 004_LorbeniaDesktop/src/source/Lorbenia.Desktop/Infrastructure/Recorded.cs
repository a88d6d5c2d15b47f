namespace Lorbenia.Desktop.Infrastructure;

/// <summary>Finalized clip path and its length in milliseconds.</summary>
public sealed record Recorded(string Path, long Ms);
