/*
 * Turns a press on a waiter filter chip into a waiter selection on the bound view model, passing
 * the chip's parsed id or null.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Lorbenia.Desktop.Infrastructure;
using Lorbenia.Desktop.ViewModels;

namespace Lorbenia.Desktop.Views.Pos;

public partial class OrderPanel : UserControl
{
    private void OnWaiterChipClick(object? sender, PointerPressedEventArgs e)
    {
        // Presses from non-buttons, or with no PosViewModel bound, are ignored.
        if (sender is not Button b || DataContext is not PosViewModel vm) return;
        // Tag carries the user id; "" means the All chip.
        Guid? id = null;
        // Any Tag that is not a parseable Guid string also leaves id null, selecting the same as
        // the All chip.
        if (b.Tag is string s && Guid.TryParse(s, out var g)) id = g;
        vm.SelectWaiter(id);
    }
}
