namespace Lorbenia.Desktop.ViewModels;

using Lorbenia.Core.Text;
using CommunityToolkit.Mvvm.ComponentModel;

/// <summary>One tab on the strip, with the count of orders waiting behind it.</summary>
public sealed class StatusTab : ObservableObject
{
    /// <summary>
    /// Every value is fixed here and never raises a change, so a new count means a new tab.
    /// </summary>
    public StatusTab(string key, int count, bool on)
    {
        Key = key;
        Label = L.T("orders.status." + key);
        Count = count;
        On = on;
    }

    public string Key { get; }
    public string Label { get; }
    public int Count { get; }
    public bool HasCount => Count > 0;

    public bool On { get; }
}
