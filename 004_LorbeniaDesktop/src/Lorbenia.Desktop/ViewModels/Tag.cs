// Tag.cs — a status chip value.
namespace Lorbenia.Desktop.ViewModels;

using Lorbenia.Core.Text;

/// <summary>
/// One status chip: shows only when it has text, with the colour flag its tone
/// names. Any other tone falls through to the neutral chip.
/// </summary>
public sealed class Tag(string text, string tone)
{
    public string Text { get; } = text;
    /// <summary>
    /// Tones match exactly and are case-sensitive, so "Success" gets the neutral chip.
    /// </summary>
    public bool Good { get; } = tone == "success";
    public bool Warn { get; } = tone == "warning";
    public bool Bad { get; } = tone == "danger";
    public bool Accent { get; } = tone == "accent";
    /// <summary>
    /// Via Of, this checks the translated text, not the status key.
    /// </summary>
    public bool Shown { get; } = text.Length > 0;

    /// <summary>Chip for a "prefix + status" string — prefix "" for none.</summary>
    public static Tag Of(string prefix, string status, string tone)
        => new(L.T(prefix + status), tone);
}
