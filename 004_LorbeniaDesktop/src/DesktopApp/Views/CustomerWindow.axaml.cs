using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Platform;

namespace Lorbenia.Desktop.Views;

/// <summary>
/// Tampilan pelanggan (QRIS) di monitor kedua.
/// </summary>
public partial class CustomerWindow : Window
{
    public CustomerWindow()
    {
        InitializeComponent();
    }

    /// <summary>Pakai monitor lain dan buka layar penuh di sana.</summary>
    public void Place(int index)
    {
        var screens = Screens.All;
        if (screens.Count < 2)
        {
            // Monitor tunggal tidak mengurangi kemampuan: bisa dibuka windowed
            // dan dipindah operator (mis. monitor kantor / ruang pelanggan).
            Width = 1100;
            Height = 680;
            WindowDecorations = WindowDecorations.Full;
            return;
        }

        // An out-of-range index, or one pointing at the primary screen, falls back to the first
        // non-primary screen, so the customer view never covers the primary monitor.
        var target = screens.Count > index && !screens[index].IsPrimary
            ? screens[index]
            : screens.First(s => !s.IsPrimary);

        // Move onto the target screen first so that full screen fills that monitor.
        Position = target.Bounds.Position;
        WindowState = WindowState.FullScreen;
    }
}
