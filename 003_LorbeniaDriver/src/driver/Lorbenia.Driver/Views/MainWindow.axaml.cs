/*
 * Keeps the window's background matched to the transparency level it actually gets, swaps in a
 * fresh settings view model when the current one raises Rebuild, hides the window instead of
 * closing it, and lets the top strip drag the window.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Lorbenia.Driver.ViewModels;

namespace Lorbenia.Driver.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Holds the current background binding so it can be disposed before a new one is made.
    /// </summary>
    private IDisposable? backdrop;

    public MainWindow()
    {
        InitializeComponent();
        PropertyChanged += (_, e) =>
        {
            if (e.Property == TopLevel.ActualTransparencyLevelProperty) Backdrop();
        };
        Backdrop();
        DataContextChanged += (_, _) =>
        {
            if (DataContext is MainViewModel vm)
            {
                // Setting DataContext raises DataContextChanged again, so the new view model is
                // subscribed in turn.
                vm.Rebuild += () => Avalonia.Threading.Dispatcher.UIThread.Post(
                    () => DataContext = new MainViewModel("settings"));
            }
        };
        Closing += (_, e) =>
        {
            if (App.Quitting) return;
            if (e.CloseReason is WindowCloseReason.ApplicationShutdown or WindowCloseReason.OSShutdown)
                return;
            // Closes only when App.Quitting is set or the app or OS is shutting down.
            e.Cancel = true;
            Hide();
        };
        PointerPressed += (_, e) =>
        {
            var p = e.GetCurrentPoint(this);
            // Only a single left click within the top 40 pixels starts a drag.
            if (p.Properties.IsLeftButtonPressed && p.Position.Y <= 40 && e.ClickCount == 1)
                BeginMoveDrag(e);
        };
    }

    private void Backdrop()
    {
        var key = ActualTransparencyLevel == WindowTransparencyLevel.Mica ? "BkCanvasMica"
                : ActualTransparencyLevel == WindowTransparencyLevel.AcrylicBlur ? "BkCanvasAcrylic"
                : "BkCanvas";
        // Disposing first leaves only one binding feeding Root's background.
        backdrop?.Dispose();
        backdrop = Root.Bind(Panel.BackgroundProperty, this.GetResourceObservable(key));
    }
}
