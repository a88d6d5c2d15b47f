/*
 * Holds one navigation entry: a fixed key, label and icon geometry, where an unknown icon name
 * gives an empty path, plus an observable On flag.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Lorbenia.Driver.ViewModels;

public sealed partial class NavItem : ObservableObject
{
    public NavItem(string key, string label, string icon)
    {
        Key = key;
        Label = label;
        Icon = Ui.Icon(icon);
    }

    public string Key { get; }
    public string Label { get; }
    public Geometry Icon { get; }

    [ObservableProperty] private bool on;
}
