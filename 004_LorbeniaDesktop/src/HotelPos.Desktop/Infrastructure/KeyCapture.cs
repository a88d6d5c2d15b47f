using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Lorbenia.Core.Shell;

namespace Lorbenia.Desktop.Infrastructure;

/// <summary>Keyboard entry on the PIN pages: number keys, Backspace, Enter
/// and Escape, caught on the way down from the top level while the page is
/// visible. A text box keeps its own strokes. Input that looks like a
/// scanner burst is cleared from the PIN on Enter instead of submitted.</summary>
public sealed class KeyCapture
{
    private readonly Control host;
    private readonly PinEntry pin;
    /// <summary>Run with the caught text when a scanner burst is cleared
    /// from the PIN.</summary>
    private readonly Func<string, Task> badge;
    private readonly WedgeDetector detector = new();
    private TopLevel? top;

    /// <param name="badge">Run with the caught text when a scanner burst is
    /// cleared from the PIN.</param>
    public KeyCapture(Control host, PinEntry pin, Func<string, Task> badge)
    {
        this.host = host;
        this.pin = pin;
        this.badge = badge;
        // Attach and detach move the handlers with the host's top level. The direct Hook below
        // covers a host that is already in the tree.
        host.AttachedToVisualTree += (_, _) => Hook();
        host.DetachedFromVisualTree += (_, _) => Unhook();
        Hook();
    }

    private void Hook()
    {
        // Stops a second registration when attach fires after the constructor has already hooked.
        if (top is not null) return;
        // Null while the host is outside a visual tree; the handlers are then added on attach.
        top = TopLevel.GetTopLevel(host);
        // Tunnel routing lets these handlers see input before the focused control does.
        top?.AddHandler(InputElement.TextInputEvent, OnText, RoutingStrategies.Tunnel);
        top?.AddHandler(InputElement.KeyDownEvent, OnKey, RoutingStrategies.Tunnel);
    }

    private void Unhook()
    {
        top?.RemoveHandler(InputElement.TextInputEvent, OnText);
        top?.RemoveHandler(InputElement.KeyDownEvent, OnKey);
        top = null;
    }

    private void OnText(object? sender, TextInputEventArgs e)
    {
        // Every stroke goes to the detector so it can judge bursts, but only the digits it returns
        // reach the PIN.
        if (e.Source is TextBox || string.IsNullOrEmpty(e.Text) || !host.IsEffectivelyVisible) return;
        foreach (var digit in detector.Add(e.Text).Where(char.IsDigit))
            pin.PressCommand.Execute(digit.ToString());
        e.Handled = true;
    }

    private void OnKey(object? sender, KeyEventArgs e)
    {
        if (e.Source is TextBox || !host.IsEffectivelyVisible) return;
        switch (e.Key)
        {
            case Key.Enter:
                // Wedge is read before Take so the verdict belongs to the text being taken.
                var wedged = detector.Wedge;
                var text = detector.Take();
                if (wedged)
                {
                    pin.ClearCommand.Execute(null);
                    badge(text);
                }
                else pin.SubmitCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.Back:
                // A manual edit clears the detector so earlier keys do not count toward a burst.
                detector.Clear();
                pin.BackCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.Escape:
                detector.Clear();
                pin.ClearCommand.Execute(null);
                e.Handled = true;
                break;
        }
    }
}
