using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;

namespace Lorbenia.Desktop.Controls;

/// <summary>
/// Scan input: a barcode wedge types digits followed by Enter, so Enter in the
/// field runs Submit. The button beside it puts focus back in the field and
/// selects its contents, ready for the next scan.
///
/// Owns no stock, product or scanner state: Enter only runs Submit.
/// </summary>
public partial class ScanField : UserControl {
    /// <summary>
    /// Two-way by default, so a binding returns scanned text to its source without naming a mode.
    /// </summary>
    public static readonly StyledProperty<string> TextProperty =
        AvaloniaProperty.Register<ScanField, string>(nameof(Text), "",
            defaultBindingMode: BindingMode.TwoWay);
    public static readonly StyledProperty<string> PlaceholderProperty =
        AvaloniaProperty.Register<ScanField, string>(nameof(Placeholder), "");
    public static readonly StyledProperty<ICommand?> SubmitProperty =
        AvaloniaProperty.Register<ScanField, ICommand?>(nameof(Submit));

    public ScanField() => InitializeComponent();

    public string Text { get => GetValue(TextProperty); set => SetValue(TextProperty, value); }
    public string Placeholder { get => GetValue(PlaceholderProperty); set => SetValue(PlaceholderProperty, value); }
    /// <summary>Executed on Enter when it can execute.</summary>
    public ICommand? Submit { get => GetValue(SubmitProperty); set => SetValue(SubmitProperty, value); }

    /// <summary>
    /// Selecting all after focusing means the next scan replaces the previous code instead of
    /// appending to it.
    /// </summary>
    private void Arm(object? sender, Avalonia.Interactivity.RoutedEventArgs e) {
        Box.Focus();
        Box.SelectAll();
    }

    private void OnKey(object? sender, KeyEventArgs e) {
        // Handled is set only after Execute, so Enter with no command, or one that cannot execute,
        // keeps routing to parents.
        if (e.Key != Key.Enter || Submit is not { } command || !command.CanExecute(null)) return;
        command.Execute(null);
        e.Handled = true;
    }
}
