namespace Lorbenia.Core.Pos;

/// <summary>The kind of business a till sells for.</summary>
public enum PosMode { General, Coffee, Restaurant, Supermarket, Pharmacy }
