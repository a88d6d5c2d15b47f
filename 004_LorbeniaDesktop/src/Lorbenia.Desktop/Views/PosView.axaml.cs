/*
 * Hosts the point-of-sale screen by putting a layout control that matches the view model's Mode
 * into Body and sending window-wide keyboard, text and pointer input to that view model. While
 * attached, it adds tunnelling handlers on the TopLevel, so keys and typed text reach it before
 * any focused child, and it listens for device scans. Detaching removes those handlers and
 * unbinds. Bind follows one view model at a time, and Show rebuilds the layout only when Mode
 * differs from the one already built.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Lorbenia.Core.Pos;
using static Lorbenia.Desktop.Infrastructure.Services;
using Lorbenia.Desktop.Views.Pos;
using Lorbenia.Desktop.ViewModels;

namespace Lorbenia.Desktop.Views;

public partial class PosView : UserControl
{
    TopLevel? top;
    PosViewModel? bound;
    PosMode? shown; // the layout currently built for bound.Mode

    public PosView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            var v = Vm;
            if (v is null) return;
            // Find is read when the request fires, so focus goes to whichever search box the
            // current layout uses.
            if (Body.Child is null) v.FindRequested += () =>
            {
                Find.Focus();
                Find.SelectAll();
            };
            Bind(v);
        };
        AttachedToVisualTree += (_, _) =>
        {
            Bind(Vm);
            top = TopLevel.GetTopLevel(this);
            top?.AddHandler(InputElement.TextInputEvent, OnText, RoutingStrategies.Tunnel);
            top?.AddHandler(InputElement.KeyDownEvent, OnKey, RoutingStrategies.Tunnel);
            // The final true also delivers presses that child controls have already handled, so
            // clicks on buttons still update whether results are hidden.
            top?.AddHandler(InputElement.PointerPressedEvent, OnPress, RoutingStrategies.Tunnel, true);
            Devices.Scanned += OnScanned;
            Find.Focus();
        };
        DetachedFromVisualTree += (_, _) =>
        {
            top?.RemoveHandler(InputElement.TextInputEvent, OnText);
            top?.RemoveHandler(InputElement.KeyDownEvent, OnKey);
            top?.RemoveHandler(InputElement.PointerPressedEvent, OnPress);
            Devices.Scanned -= OnScanned;
            top = null;
            Bind(null);
        };
    }

    void Bind(PosViewModel? next)
    {
        // Show still runs for the same view model, so attaching builds a layout if none exists
        // yet.
        if (ReferenceEquals(bound, next)) { Show(); return; }
        if (bound is not null) bound.PropertyChanged -= OnVmChanged;
        bound = next;
        if (bound is not null) bound.PropertyChanged += OnVmChanged;
        Show();
    }

    void OnVmChanged(object? sender, PropertyChangedEventArgs e) { if (e.PropertyName == nameof(PosViewModel.Mode)) Show(); }

    void Show()
    {
        // shown is not cleared on unbind, so rebinding a view model in the same mode keeps the
        // existing layout instance.
        if (bound is null || shown == bound.Mode) return;
        shown = bound.Mode;
        Body.Child = bound.Mode switch
        {
            PosMode.Coffee => new CoffeeLayout(),
            PosMode.Supermarket => new MarketLayout(),
            PosMode.Pharmacy => new PharmacyLayout(),
            PosMode.Restaurant => new RestaurantLayout(),
            _ => new GeneralLayout()
        };
    }

    PosViewModel? Vm => DataContext as PosViewModel;

    /// <summary>
    /// The general layout has its own search box, and every other layout uses the shared SearchBox.
    /// </summary>
    TextBox Find => Body.Child is GeneralLayout g ? g.Search : SearchBox;

    void OnScanned(string code) { Vm?.Scan(code, true); }

    void OnPress(object? sender, PointerPressedEventArgs e)
    {
        var vm = Vm;
        if (vm is null || e.Source is not Visual src) return;
        // A press counts as inside only if it lands on the results list, the search box or
        // something within either, and any other press hides the results.
        var inside = ReferenceEquals(src, Results) || Results.IsVisualAncestorOf(src) ||
                     ReferenceEquals(src, Find) || Find.IsVisualAncestorOf(src);
        vm.ResultsHidden = !inside;
    }

    void OnText(object? sender, TextInputEventArgs e)
    {
        // Text typed while no text box has focus and no sheet is open goes into search. For
        // example, typing 7 on the grid appends 7 and moves the caret to the end.
        if (e.Source is TextBox || Vm is not { Sheet: null } || string.IsNullOrEmpty(e.Text) || !IsEffectivelyVisible) return;
        Find.Focus();
        Find.Text += e.Text;
        Find.CaretIndex = Find.Text?.Length ?? 0;
        e.Handled = true;
    }

    void OnKey(object? sender, KeyEventArgs e)
    {
        var vm = Vm;
        if (vm is null || !IsEffectivelyVisible) return;
        // Cases are checked in order, so Escape closes an open sheet before hiding results, and
        // unmatched keys return without marking the event handled.
        switch (e.Key)
        {
            case Key.Escape when vm.Sheet != null:   vm.CloseSheetCommand.Execute(null); break;
            case Key.Escape when vm.ShowResults:     vm.ResultsHidden = true; break;
            case Key.Enter when ReferenceEquals(e.Source, Find) && vm.Sheet is null:
                vm.Submit(); break;
            case Key.F2:
                Find.Focus(); Find.SelectAll(); break;
            case Key.F4 when vm.Sheet is null: vm.ShowCustomerCommand.Execute(null); break;
            case Key.F3 when vm.Sheet is null: vm.EditLastCommand.Execute(null); break;
            // The discount shortcut also needs Dirty to be set on the view model.
            case Key.F6 when vm.Sheet is null && vm.Dirty: vm.ShowDiscountCommand.Execute(null); break;
            case Key.F8 when vm.Sheet is null: vm.HoldCommand.Execute(null); break;
            case Key.F9 when vm.Sheet is null: vm.ShowHeldCommand.Execute(null); break;
            case Key.F12 when vm.Sheet is null: vm.ShowPayCommand.Execute(null); break;
            default: return;
        }
        e.Handled = true;
    }
}
