namespace Lorbenia.Core.Insight;

/// <summary>
/// A table under a title, made of typed columns, with optional totals.
/// </summary>
public sealed record Tab(string Title, string Rows, Col[] Cols, bool Totals = true);

/// <summary>
/// One column of a <c>Tab</c>: what it means (<see cref="Kind"/>) and whether it is summed (<see cref="Sum"/>).
/// </summary>
public sealed record Col(string Key, string Label, Kind Kind = Kind.Money, bool Sum = true);

/// <summary>
/// A widget: one figure, not a picture.
/// </summary>
public sealed record Wid(string Path, string Label, Kind Kind = Kind.Money);
