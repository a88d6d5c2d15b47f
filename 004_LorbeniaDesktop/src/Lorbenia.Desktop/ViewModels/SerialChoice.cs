using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Lorbenia.Desktop.ViewModels;

/// <summary>
/// One serial offered for picking, selectable individually.
/// </summary>
public sealed partial class SerialChoice : ObservableObject
{
    /// <summary>
    /// The serial; <paramref name="unverified"/> when the shop is not sure
    /// there is stock behind it.
    /// </summary>
    public SerialChoice(string number, bool unverified)
    {
        Number = number;
        Unverified = unverified;
    }

    /// <summary>
    /// The serial.
    /// </summary>
    public string Number { get; }

    /// <summary>
    /// Whether the shop is not sure there is stock behind it.
    /// </summary>
    public bool Unverified { get; }

    /// <summary>
    /// Whether this serial is being sold.
    /// </summary>
    [ObservableProperty]
    private bool on;

    /// <summary>
    /// Raised when the serial is toggled, so the line's quantity
    /// follows the number of serials sold.
    /// </summary>
    public event Action<SerialChoice>? Toggled;

    partial void OnOnChanged(bool value)
    {
        // The generated setter calls this only when the value actually changes, so listeners hear
        // each real toggle once. With no subscriber, the toggle goes unreported.
        Toggled?.Invoke(this);
    }
}
