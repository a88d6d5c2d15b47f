/*
 * Holds one step entry with a fixed number, label and last-step flag, plus done and active flags
 * whose changes notify bound views.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Lorbenia.Installer.ViewModels;

public sealed partial class StepItem : ObservableObject
{
    /// <summary>
    /// The toolkit generates public Done and Active properties that raise PropertyChanged.
    /// </summary>
    [ObservableProperty]
    private bool _done;

    [ObservableProperty]
    private bool _active;

    public StepItem(int number, string label, bool last)
    {
        Number = number;
        Label = label;
        Last = last;
    }

    /// <summary>
    /// Set only in the constructor, so these need no change notifications.
    /// </summary>
    public int Number { get; }
    public string Label { get; }
    public bool Last { get; }
}
