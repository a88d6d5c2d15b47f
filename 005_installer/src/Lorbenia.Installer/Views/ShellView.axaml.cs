/*
 * Hosts the current wizard page and handles the custom window chrome. While attached to the visual
 * tree, it listens to the view model's PropertyChanged and swaps the hosted page when Page
 * changes. The title bar and sidebar drag the window, and the buttons minimize or close it.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Lorbenia.Installer.ViewModels;

namespace Lorbenia.Installer.Views;

/// <summary>Window chrome + page host. Hosts the current wizard page in a cross-fade.</summary>
public partial class ShellView : UserControl
{
    public ShellView()
    {
        InitializeComponent();

        TitleBar.PointerPressed += Drag;
        Sidebar.PointerPressed += Drag;

        // Shows the page right away on attach, so the first page appears without waiting for a
        // Page change.
        AttachedToVisualTree += (_, _) =>
        {
            if (Model is { } vm)
            {
                vm.PropertyChanged += Changed;
                Show(vm);
            }
        };

        DetachedFromVisualTree += (_, _) =>
        {
            if (Model is { } vm)
            {
                vm.PropertyChanged -= Changed;
            }
        };
    }

    /// <summary>
    /// Null when DataContext is unset or another type; then nothing is subscribed or shown.
    /// </summary>
    private InstallerViewModel? Model => DataContext as InstallerViewModel;

    private void Show(InstallerViewModel model) => Host.Content = Pages.For(model.Page, model);

    private void Changed(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Changes to other properties leave the hosted page as it is.
        if (e.PropertyName == nameof(InstallerViewModel.Page) && Model is { } vm)
        {
            Show(vm);
        }
    }

    private void Drag(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press starts a move, and only when the top level is a Window.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed &&
            TopLevel.GetTopLevel(this) is Window window)
        {
            window.BeginMoveDrag(e);
        }
    }

    private void Minimize(object? sender, RoutedEventArgs e)
    {
        if (TopLevel.GetTopLevel(this) is Window window)
        {
            window.WindowState = WindowState.Minimized;
        }
    }

    /// <summary>
    /// Closing goes through the view model instead of closing the window directly.
    /// </summary>
    private void Close(object? sender, RoutedEventArgs e) => Model?.RequestClose();
}
