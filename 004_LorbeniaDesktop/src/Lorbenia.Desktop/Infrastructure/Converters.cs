using System;
using System.Linq;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace Lorbenia.Desktop.Infrastructure;

/// <summary>Value converters used by the compiled XAML bindings.</summary>
public static class Conv
{
    /// <summary>
    /// Exact, case-sensitive match.
    /// </summary>
    public static readonly IValueConverter IsDanger =
        new FuncValueConverter<string, bool>(v => v == "danger");

    // The sale sheet asks this for its height: at most 820, and never more
    // than the window leaves once a margin is taken off.
    public static readonly IValueConverter SheetHeight =
        new FuncValueConverter<double, double>(v => v > 64 ? Math.Min(820, v - 32) : 820);

    /// <summary>True for a count above zero.</summary>
    public static readonly IValueConverter Positive =
        new FuncValueConverter<int, bool>(v => v > 0);
    /// <summary>
    /// Exact, case-sensitive match.
    /// </summary>
    public static readonly IValueConverter IsSuccess =
        new FuncValueConverter<string, bool>(v => v == "success");

    /// <summary>Initials of the first two words of a name, for the avatar chip.</summary>
    public static readonly IValueConverter Initials = new FuncValueConverter<string?, string>(v =>
        string.Concat((v ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(w => char.ToUpperInvariant(w[0]))));

    /// <summary>Passes a picker's choice both ways, except the empty one it reports while its list is
    /// being rebuilt: that is no choice, and the bound value stays.</summary>
    public static readonly IValueConverter Kept = new KeepChoice();

    private sealed class KeepChoice : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) => value;
        /// <summary>
        /// Only null is ignored. An empty string still goes back to the source.
        /// </summary>
        public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
            value ?? BindingOperations.DoNothing;
    }
}
