/*
 * A card control that takes five boolean switches and two commands from its host as Avalonia
 * styled properties, so each can be set by binding, style or directly. Each CLR property only
 * forwards to GetValue and SetValue on its registered property, so the property system holds the
 * single stored value.
 */
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml;

namespace Lorbenia.Desktop.Views;

public partial class LineCard : UserControl
{
    /// <summary>
    /// InitializeComponent loads the control's XAML markup, so it has to run before any
    /// markup-defined child exists.
    /// </summary>
    public LineCard() => InitializeComponent();

    public bool ShowCost { get => GetValue(ShowCostProperty); set => SetValue(ShowCostProperty, value); }
    public bool ShowExtra { get => GetValue(ShowExtraProperty); set => SetValue(ShowExtraProperty, value); }
    public bool ShowRemove { get => GetValue(ShowRemoveProperty); set => SetValue(ShowRemoveProperty, value); }
    public bool ShowType { get => GetValue(ShowTypeProperty); set => SetValue(ShowTypeProperty, value); }
    public bool ShowVariance { get => GetValue(ShowVarianceProperty); set => SetValue(ShowVarianceProperty, value); }
    public ICommand? RemoveCommand { get => GetValue(RemoveCommandProperty); set => SetValue(RemoveCommandProperty, value); }
    public ICommand? SerialsCommand { get => GetValue(SerialsCommandProperty); set => SetValue(SerialsCommandProperty, value); }

    public static readonly StyledProperty<bool> ShowCostProperty =
        AvaloniaProperty.Register<LineCard, bool>(nameof(ShowCost));

    public static readonly StyledProperty<bool> ShowExtraProperty =
        AvaloniaProperty.Register<LineCard, bool>(nameof(ShowExtra));

    /// <summary>
    /// ShowRemove reads true unless set, whereas the other four switches default to false.
    /// </summary>
    public static readonly StyledProperty<bool> ShowRemoveProperty =
        AvaloniaProperty.Register<LineCard, bool>(nameof(ShowRemove), true);

    public static readonly StyledProperty<bool> ShowTypeProperty =
        AvaloniaProperty.Register<LineCard, bool>(nameof(ShowType));

    public static readonly StyledProperty<bool> ShowVarianceProperty =
        AvaloniaProperty.Register<LineCard, bool>(nameof(ShowVariance));

    /// <summary>
    /// Both commands default to null when left unset.
    /// </summary>
    public static readonly StyledProperty<ICommand?> RemoveCommandProperty =
        AvaloniaProperty.Register<LineCard, ICommand?>(nameof(RemoveCommand));

    public static readonly StyledProperty<ICommand?> SerialsCommandProperty =
        AvaloniaProperty.Register<LineCard, ICommand?>(nameof(SerialsCommand));
}
