using System.Collections.Generic;

namespace Lorbenia.Desktop.ViewModels;

/// <summary>
/// One rendered line of a kitchen ticket: the quantity, the dish name, its
/// note and its modifiers. The `Has` flags are plain properties.
/// </summary>
public sealed record KdsLine(string Qty, string Name, string Note, IReadOnlyList<string> Mods)
{
    /// <summary>
    /// Both flags are recomputed on every read from Note and Mods.
    /// </summary>
    public bool HasNote => Note.Length > 0;
    public bool HasMods => Mods.Count > 0;
}
