namespace Lorbenia.Core.Insight;

/// <summary>A report's date range choice.</summary>
public enum Preset { Today, Yesterday, Last7, Last30, ThisMonth, LastMonth, Custom }
