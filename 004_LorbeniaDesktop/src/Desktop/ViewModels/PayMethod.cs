using Avalonia;
using Avalonia.Media;

namespace Lorbenia.Desktop.ViewModels;

/// <summary>One payment button: the label the cashier reads, the glyph it sits beside.</summary>
public sealed record PayMethod(string Id, string Label, string Icon)
{
    /// <summary>The glyph's path, looked up from the application's resources.</summary>
    public Geometry? Geometry =>
        Application.Current?.TryGetResource("Icon." + Icon, null, out var v) ?? false ? v as Geometry : null;

    /// <summary>
    /// Ids match exactly and case-sensitively; any other id is neither cash nor bank.
    /// </summary>
    public bool IsCash => Id == "cash";
    public bool IsBank => Id == "bank_transfer";
}
