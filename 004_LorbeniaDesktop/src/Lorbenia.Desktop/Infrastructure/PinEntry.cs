using System;
using System.Linq;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Lorbenia.Desktop.Infrastructure;

/// <summary>The login PIN pad: six to twelve digits, submitted by Enter/✓, by filling the
/// user's last length, or 700ms after the last digit.</summary>
public sealed partial class PinEntry : ObservableObject
{
    public const int Min = 6;
    public const int Max = 12;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Dots), nameof(Ready))]
    private string value = "";

    [ObservableProperty]
    private bool busy;

    private readonly DispatcherTimer idle = new() { Interval = TimeSpan.FromMilliseconds(700) };

    /// <summary>Digits the selected person's last successful login used; 0 = not known yet.</summary>
    public int Expected { get; set; }

    /// <summary>true while the selected person has failed too often and is waiting for their
    /// own countdown to end — digits do nothing until it does.</summary>
    public bool Locked { get; set; }

    public event Action? Submitted;

    public PinEntry()
    {
        idle.Tick += (_, _) =>
        {
            // Stopped first because a DispatcherTimer repeats: without this, one idle pause would
            // submit again every 700ms.
            idle.Stop();
            Submit();
        };
    }

    /// <summary>
    /// There are always at least Min dots, so the pad looks the same before typing. For example, 3
    /// digits give six dots with three filled, and 9 digits give nine dots, all filled.
    /// </summary>
    public bool[] Dots => Enumerable.Range(0, Math.Max(Min, Value.Length))
        .Select(i => i < Value.Length).ToArray();

    public bool Ready => Value.Length >= Min;

    [RelayCommand]
    private void Press(string digit)
    {
        if (!Busy && !Locked && Value.Length < Max) Value += digit;
    }

    [RelayCommand]
    private void Back()
    {
        if (!Busy && Value.Length > 0) Value = Value[..^1];
    }

    [RelayCommand]
    private void Clear() => Value = "";

    [RelayCommand]
    private void Submit()
    {
        if (!Busy && !Locked && Ready) Submitted?.Invoke();
    }

    partial void OnValueChanged(string value)
    {
        idle.Stop();
        if (Busy || value.Length < Min) return;
        // The length is at least Min here, so an unknown Expected of 0 never matches. Only Max or
        // the remembered length submits at once.
        if (value.Length == Expected || value.Length == Max)
        {
            Submit();
            return;
        }
        // Seven on an eight-digit account is still short: keep waiting for digits.
        if (Expected == 0 || value.Length > Expected) idle.Start();
    }
}
