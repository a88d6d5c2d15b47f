namespace Lorbenia.Core.Insight;

/// <summary>
/// One quantity compared across categories, one bar per category.
/// </summary>
public sealed record Bars(string Title, string Rows, string Label, Ser[] Series, Kind LabelKind = Kind.Text, Kind Kind = Kind.Money) : Viz(Title, Rows);

/// <summary>
/// One or more <b>Series</b> of a quantity over something else; <see cref="LabelKind"/> says what the points are.
/// </summary>
public sealed record Lines(string Title, string Rows, string Label, Ser[] Series, Kind LabelKind = Kind.Date, Kind Kind = Kind.Money) : Viz(Title, Rows);

/// <summary>
/// A ranking by a <b>Value</b> other than its <b>Label</b>.
/// </summary>
public sealed record Top(string Title, string Rows, string Label, string Value, Kind Kind = Kind.Money) : Viz(Title, Rows);

/// <summary>
/// A split, where each <b>Value</b> sits beside its <b>Label</b>.
/// </summary>
public sealed record Mix(string Title, string Rows, string Label, string Value) : Viz(Title, Rows);
