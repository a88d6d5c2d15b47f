using System.Text.Json.Nodes;
using Avalonia.Threading;
using Lorbenia.Core.Insight;
using Lorbenia.Core.Net;
using Lorbenia.Core.Text;
using Lorbenia.Desktop.Infrastructure;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Lorbenia.Desktop.ViewModels;

/// <summary>
/// One choice of a picker: Value is what is sent, Label is what is shown.
/// </summary>
public sealed record Opt(string Value, string Label, bool On = false)
{
    /// <summary>
    /// Controls that display the record directly show its label rather than the record text.
    /// </summary>
    public override string ToString() => Label;

    /// The outlet label follows the store's demo flag.
    public static Opt Outlet(JsonObject store) =>
        new(Json.Str(store, "id"),
            Json.Bool(store, "is_demo") ? Json.Str(store, "name") + " (" + L.T("outlet.demo") + ")"
                                        : Json.Str(store, "name"), false);
}

 public sealed partial class ChoiceViewModel : ViewModelBase
 {
    private readonly Action changed;

    public ChoiceViewModel(Picker choice, Action changed)
    {
        this.changed = changed;
        Param = choice.Param;
        Label = L.T(choice.Label);
        Options = [.. choice.Options.Select(o => new Opt(o.Value, L.T(o.Label)))];
        // The first option starts selected, so a picker with no options throws here. Setting the
        // field skips the generated setter, so changed is not called during construction.
        selected = Options[0];
    }

    /// Wire name of the parameter.
    public string Param { get; }

    /// The label key is translated here; options are translated individually:
    /// the value is what is sent, the label is what is seen.
    public string Label { get; }
    public Opt[] Options { get; }

    [ObservableProperty] private Opt selected;

    /// <summary>
    /// Every new selection calls back to the owner.
    /// </summary>
    partial void OnSelectedChanged(Opt value) => changed();
 }
