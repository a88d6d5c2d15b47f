namespace Lorbenia.Core.Insight;

/// <summary>What a cell is, aside from its text.</summary>
public enum Kind { Text, Money, Int, Num, Pct, Date, DateTime, Method, Status }
