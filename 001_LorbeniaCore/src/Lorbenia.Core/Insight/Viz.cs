namespace Lorbenia.Core.Insight;

/// <summary>
/// One screen of the visual sequence: a headline, then the rows underneath it.
/// </summary>
public abstract record Viz(string Title, string Rows);
