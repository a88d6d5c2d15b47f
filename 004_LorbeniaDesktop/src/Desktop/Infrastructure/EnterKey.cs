/*
 * Sends a plain Enter press to at most one registered button per window. Setting Default on a
 * button makes it join a shared list while it sits in the visual tree. The first button to join in
 * a window installs a tunnelling key handler on that TopLevel. On Enter, the handler filters the
 * list, ranks candidates by how deep their shared ancestor with the focus sits, and runs the
 * winner's command behind a 400 ms repeat guard.
 */
namespace Lorbenia.Desktop.Infrastructure;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Views.Pos;

/// <summary>
/// One Enter key across the till. Buttons marked Default are the candidates; the one that shares
/// the deepest ancestor with the focus acts, and among equals the one that joined last. Outside a
/// text box only buttons on a sheet answer. Buttons marked Scoped answer only while the focus sits
/// inside their parent.
/// </summary>
public static class EnterKey
{
    /// <summary>
    /// Shared by every window; join order matters, because later candidates win ties in OnKey.
    /// </summary>
    private static readonly List<Button> Buttons = new();
    /// <summary>
    /// Windows that already carry the key handler, so each one gets it once.
    /// </summary>
    private static readonly HashSet<TopLevel> Tops = new();
    /// <summary>
    /// Tick of the last Enter that ran a command, shared by all windows and compared against
    /// RepeatGuardMs.
    /// </summary>
    private static long lastFired;
    private const long RepeatGuardMs = 400;

    public static readonly AttachedProperty<bool> DefaultProperty =
        AvaloniaProperty.RegisterAttached<Button, bool>("Default", typeof(EnterKey));

    public static readonly AttachedProperty<bool> ScopedProperty =
        AvaloniaProperty.RegisterAttached<Button, bool>("Scoped", typeof(EnterKey));

    static EnterKey()
    {
        // Ties membership in Buttons to attach and detach. A button already in the tree when the
        // property changes joins at once.
        DefaultProperty.Changed.AddClassHandler<Button>((button, _) =>
        {
            button.AttachedToVisualTree += (_, _) => Join(button);
            button.DetachedFromVisualTree += (_, _) => Buttons.Remove(button);
            if (button.IsAttachedToVisualTree()) Join(button);
        });
    }

    public static bool GetDefault(Button button) => button.GetValue(DefaultProperty);
    public static void SetDefault(Button button, bool value) => button.SetValue(DefaultProperty, value);
    public static bool GetScoped(Button button) => button.GetValue(ScopedProperty);
    public static void SetScoped(Button button, bool value) => button.SetValue(ScopedProperty, value);

    /// <summary>
    /// A button not marked Scoped is always in scope. A Scoped one needs the focus inside its
    /// direct visual parent.
    /// </summary>
    private static bool InScope(Button button, Visual? focus) =>
        !GetScoped(button) || (focus is not null && button.GetVisualParent() is { } scope && scope.IsVisualAncestorOf(focus));

    private static void Join(Button button)
    {
        if (!Buttons.Contains(button)) Buttons.Add(button);
        // Tops.Add is false for a known window, so the handler is added only once per TopLevel.
        // Tunnel routing lets it see Enter before the focused control does.
        if (TopLevel.GetTopLevel(button) is { } top && Tops.Add(top))
            top.AddHandler(InputElement.KeyDownEvent, OnKey, RoutingStrategies.Tunnel);
    }

    /// <summary>
    /// Takes the nearest ancestor of the focus that also contains the button and counts that
    /// ancestor's own ancestors. With no focus or no shared ancestor the result is 0, so a button
    /// sitting in the same panel as the focus outranks one that shares only the window.
    /// </summary>
    private static int Depth(Visual button, Visual? focus) =>
        (focus?.GetVisualAncestors() ?? [])
        .FirstOrDefault(v => v.IsVisualAncestorOf(button)) is { } shared
        ? shared.GetVisualAncestors().Count() : 0;

    private static void OnKey(object? sender, KeyEventArgs e)
    {
        if (e.Handled || e.Key != Key.Enter || e.KeyModifiers != KeyModifiers.None) return;
        if (sender is not TopLevel top) return;
        var focus = top.FocusManager?.GetFocusedElement() as Visual;
        // A multi-line text box keeps Enter for its newline.
        if (focus is TextBox { AcceptsReturn: true }) return;
        var typing = focus is TextBox;
        // Outside a text box only buttons under a SheetHost qualify. The index i is the position
        // among the filtered candidates, so at equal depth the later-joined button wins.
        var target = Buttons
            .Where(b => b.IsEffectivelyVisible
                && InScope(b, focus)
                && TopLevel.GetTopLevel(b) == top
                && (typing || b.FindAncestorOfType<SheetHost>() is not null))
            .Select((b, i) => (b, depth: Depth(b, focus), i))
            .OrderByDescending(x => x.depth).ThenByDescending(x => x.i)
            .Select(x => x.b)
            .FirstOrDefault();
        // A disabled winner, or one whose command can't execute, leaves the key unhandled for
        // others.
        if (target is not { IsEffectivelyEnabled: true } || target.Command?.CanExecute(target.CommandParameter) != true) return;
        // Marked handled before the repeat check, so a second Enter inside 400 ms is swallowed
        // rather than passed on.
        e.Handled = true;
        var now = Environment.TickCount64;
        if (now - lastFired < RepeatGuardMs) return;
        lastFired = now;
        target.Command.Execute(target.CommandParameter);
    }
}
