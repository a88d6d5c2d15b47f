using Avalonia;
using Avalonia.Controls;

namespace Lorbenia.Desktop.Infrastructure;

/// <summary>Attached property that regroups a numeric entry box's text as it
/// is typed, with the grouping from <c>Services.Settings.Grouped</c>, and
/// keeps the caret at the end. Display only.</summary>
public sealed class MoneyBox : AvaloniaObject
{
    public static readonly AttachedProperty<bool> OnProperty =
        AvaloniaProperty.RegisterAttached<MoneyBox, TextBox, bool>("On", false);

    static MoneyBox()
    {
        OnProperty.Changed.AddClassHandler<TextBox>((box, e) =>
        {
            // Setting the property to true subscribes; false unsubscribes.
            if (e.NewValue is true) box.TextChanged += Format;
            else box.TextChanged -= Format;
        });
    }

    public static bool GetOn(TextBox box) => box.GetValue(OnProperty);
    public static void SetOn(TextBox box, bool value) => box.SetValue(OnProperty, value);

    private static void Format(object? sender, TextChangedEventArgs e)
    {
        if (sender is not TextBox box) return;
        var text = box.Text ?? "";
        var grouped = Services.Settings.Grouped(text);
        // Assigning Text raises TextChanged again. That second pass finds the text already grouped
        // and returns here, which ends the recursion.
        if (grouped == text) return;
        box.Text = grouped;
        // Replacing the text loses the caret position, so it is put back at the end.
        box.CaretIndex = grouped.Length;
    }
}
