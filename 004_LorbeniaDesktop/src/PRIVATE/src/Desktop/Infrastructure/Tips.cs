using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace Lorbenia.Desktop.Infrastructure;

// Tooltips beyond mouse hover: a touch or pen press-and-hold opens the tip of the nearest control
// that has one and the end of the hold closes it again; tapping a border with the "hint" class
// toggles its tip.
public static class Tips
{
    public static readonly AttachedProperty<bool> FullProperty =
        AvaloniaProperty.RegisterAttached<TextBlock, bool>("Full", typeof(Tips));

    /// <summary>
    /// Class handlers are process-wide, so a second Install would register them twice.
    /// </summary>
    private static bool installed;

    public static bool GetFull(TextBlock block) => block.GetValue(FullProperty);

    // Opt a trimmed TextBlock into a tooltip that mirrors its full Text, shown only while the text
    // is actually truncated (see Trimmed below).
    public static void SetFull(TextBlock block, bool value) => block.SetValue(FullProperty, value);

    static Tips() => FullProperty.Changed.AddClassHandler<TextBlock>((block, e) =>
    {
        if (e.NewValue is not true)
        {
            return;
        }
        // The tip follows the Text as it changes.
        block.Bind(ToolTip.TipProperty, block.GetObservable(TextBlock.TextProperty));
        // Hover is cancelled while the whole text fits, so text that is fully visible gets no tip.
        block.AddHandler(ToolTip.ToolTipOpeningEvent, (_, args) => args.Cancel = !Trimmed(block));
    });

    public static void Install()
    {
        if (installed)
        {
            return;
        }
        installed = true;
        // Every control raises Holding, so a long press on any of them can open its tip.
        InputElement.IsHoldingEnabledProperty.OverrideDefaultValue<Control>(true);
        InputElement.HoldingEvent.AddClassHandler<Control>(OnHolding, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        InputElement.TappedEvent.AddClassHandler<Border>(OnTapped, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    // True when the text no longer fits its block (and so really is ellipsised): a single
    // unwrapped line is compared against the available width, wrapped text against the height.
    public static bool Trimmed(TextBlock block)
    {
        var text = block.Text;
        // A zero width means the block has not been laid out yet.
        if (string.IsNullOrEmpty(text) || block.Bounds.Width <= 0)
        {
            return false;
        }
        var typeface = new Typeface(block.FontFamily, block.FontStyle, block.FontWeight, block.FontStretch);
        var formatted = new FormattedText(text, System.Globalization.CultureInfo.CurrentUICulture,
            block.FlowDirection, typeface, block.FontSize, Brushes.Black);
        if (block.TextWrapping == TextWrapping.NoWrap)
        {
            // Padding is taken off the width. The 1 px slack absorbs rounding in measurement.
            return formatted.Width > block.Bounds.Width - block.Padding.Left - block.Padding.Right + 1;
        }
        formatted.MaxTextWidth = block.Bounds.Width;
        return formatted.Height > block.Bounds.Height + 1;
    }

    private static void OnHolding(Control _, HoldingRoutedEventArgs e)
    {
        if (e.PointerType == PointerType.Mouse)
        {
            // The mouse already gets its tips from hover.
            return;
        }
        // The search starts at the pressed element and walks up to the nearest control that has a
        // tip.
        var control = e.Source is Visual source
            ? source.GetSelfAndVisualAncestors().OfType<Control>().FirstOrDefault(c => ToolTip.GetTip(c) is not null)
            : null;
        // A Full block whose text fits gets no tip on hold either, matching the hover rule.
        if (control is null || control is TextBlock block && GetFull(block) && !Trimmed(block))
        {
            return;
        }
        // Any other holding state closes the tip, whether the hold completed or was cancelled.
        if (e.HoldingState == HoldingState.Started)
        {
            ToolTip.SetIsOpen(control, true);
        }
        else
        {
            ToolTip.SetIsOpen(control, false);
        }
        // Marking the event handled stops the class handlers on ancestors from acting on the same
        // hold.
        e.Handled = true;
    }

    private static void OnTapped(Border border, TappedEventArgs e)
    {
        if (border.Classes.Contains("hint"))
        {
            // A tap has no matching end event, so each tap toggles the tip.
            ToolTip.SetIsOpen(border, !ToolTip.GetIsOpen(border));
        }
    }
}
