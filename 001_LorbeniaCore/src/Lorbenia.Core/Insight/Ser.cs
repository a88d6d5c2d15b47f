namespace Lorbenia.Core.Insight;

/// <summary>One key the chart and its legend share, whatever key is being split.</summary>
public sealed record Ser(string Key, string Label);
