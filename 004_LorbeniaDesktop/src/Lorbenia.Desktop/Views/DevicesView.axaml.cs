/*
 * Code-behind for a devices view that sets the panel and templates of two lists and passes
 * keyboard input from a probe area to the DevicesViewModel in DataContext: typed text, Enter, Tab,
 * Ctrl+letters as control characters, and Escape as a reset. Each handler does nothing when
 * DataContext is not that view model.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Lorbenia.Desktop.ViewModels;

namespace Lorbenia.Desktop.Views;

public partial class DevicesView : UserControl
{
    public DevicesView()
    {
        InitializeComponent();
        // Runs after InitializeComponent, which fills in the named fields.
        KindList.ItemsPanel = DeviceGridPanel;
        KindList.ItemTemplate = DeviceCardTemplate;
        WidthList.ItemTemplate = DeviceNameTemplate;
    }

    private DevicesViewModel? Vm => DataContext as DevicesViewModel;

    private void OnProbePress(object? sender, PointerPressedEventArgs e)
        => ProbeArea.Focus(NavigationMethod.Pointer);   // give the probe keyboard focus

    private void OnProbeText(object? sender, TextInputEventArgs e)
    {
        var vm = Vm;
        if (vm is not null && !string.IsNullOrEmpty(e.Text))
        {
            vm.ProbeText(e.Text);
            // Marking the event handled stops it from travelling further.
            e.Handled = true;
        }
    }

    private void OnProbeKey(object? sender, KeyEventArgs e)
    {
        var vm = Vm;
        if (vm is null) return;

        switch (e.Key)
        {
            case Key.Enter:
                vm.ProbeEnter();
                e.Handled = true;
                break;
            case Key.Tab:
                // Tab sends a tab character and then submits, as Enter does.
                vm.ProbeControl('\t');
                vm.ProbeEnter();
                e.Handled = true;
                break;
            default:
                if (e.KeyModifiers == KeyModifiers.Control
                    && e.Key >= Key.A && e.Key <= Key.Z)   // Ctrl+A..Z
                {
                    // Maps a letter to its control code, so Ctrl+C gives 3; Ctrl+Shift falls
                    // through because the modifiers must equal exactly Control.
                    vm.ProbeControl((char)(e.Key - Key.A + 1));
                    e.Handled = true;
                }
                break;
        }
        if (e.Key == Key.Escape)        // hard rescan from a clean state
        {
            vm.ProbeResetCommand.Execute(null);
            e.Handled = true;
        }
    }
}
