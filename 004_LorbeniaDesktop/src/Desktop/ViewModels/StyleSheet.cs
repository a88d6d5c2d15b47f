using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using static Lorbenia.Desktop.Infrastructure.Services;
using Lorbenia.Core.Pos;
using Lorbenia.Core.Text;

namespace Lorbenia.Desktop.ViewModels;

/// <summary>One menu-presentation choice, as the sheet lists it.</summary>
public sealed record StyleOption(PosMode? Mode, string Label, bool On);

/// <summary>
/// Which way the sale screen presents the menu: the default, or one of the
/// listed modes. The current choice is the one marked on.
/// </summary>
public sealed partial class StyleSheet : ObservableObject
{
    PosViewModel pos;
    public IReadOnlyList<StyleOption> Options { get; }

    public StyleSheet(PosViewModel pos)
    {
        this.pos = pos;
        // An unset or empty pos_style flag marks the default entry on.
        List<StyleOption> all = new()
        {
            new(null, L.T("pos.style.default"), Settings.Flag("pos_style", "").Length == 0),
        };
        // A mode is on when the stored flag equals its key, so distinct keys leave at most one
        // marked.
        all.AddRange(PosStyle.Modes.Select(m =>
            new StyleOption(m, L.T("pos.mode." + PosStyle.Key(m)), Settings.Flag("pos_style", "") == PosStyle.Key(m))));
        Options = [.. all];
    }

    /// <summary>Refused at a table.</summary>
    public bool Blocked => pos.Table is not null;

    /// <summary>
    /// A null mode picks the default.
    /// </summary>
    [RelayCommand] void Pick(StyleOption option) => pos.PickStyle(option.Mode);
}
