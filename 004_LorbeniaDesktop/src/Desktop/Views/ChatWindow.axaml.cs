/*
 * Shows a chat panel as an owned window pinned to the bottom-right corner of its owner's client
 * area. It is visible only while the chat is open, the updater is not blocking, billing is not
 * showing, and the owner is visible and not minimized. The constructor subscribes to the view
 * model, the owner and the shared Settings, Updater and Billing services, and those changes lead
 * to Sync, which either hides the window or places and shows it; owner moves call Place directly.
 * Release must be called to detach every handler and close the window.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using static Lorbenia.Desktop.Infrastructure.Services;
using Lorbenia.Desktop.ViewModels;

namespace Lorbenia.Desktop.Views;

public partial class ChatWindow : Window
{
    /// <summary>
    /// These are unscaled sizes, and Place multiplies each by Settings.Scale; Top plus Gap is the
    /// owner height the panel leaves uncovered.
    /// </summary>
    private const double Wide = 400, Tall = 640, Top = 52, Gap = 16;

    private readonly Window? owner;
    private readonly ChatViewModel? chat;
    /// <summary>
    /// This holds the current background binding so that Backdrop and Release can dispose it before
    /// it is replaced.
    /// </summary>
    private IDisposable? tint;

    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    public ChatWindow() => InitializeComponent();

    public ChatWindow(Window owner, ChatViewModel chat) : this()
    {
        this.owner = owner;
        this.chat = chat;
        DataContext = chat;
        chat.PropertyChanged += OnChat;
        owner.PositionChanged += OnMoved;
        owner.PropertyChanged += OnOwner;
        Settings.PropertyChanged += OnSettings;
        Updater.PropertyChanged += OnUpdater;
        Billing.PropertyChanged += OnUpdater;
        // The platform may grant a different level than the hint asks for, so the background
        // follows the level actually granted.
        PropertyChanged += (_, e) => { if (e.Property == ActualTransparencyLevelProperty) Backdrop(); };
        // Round needs a native handle, so it waits until the window is opened.
        Opened += (_, _) => Round();
        Material();
        Backdrop();
        Sync();
    }

    public void Release()
    {
        if (chat != null) chat.PropertyChanged -= OnChat;
        if (owner != null)
        {
            owner.PositionChanged -= OnMoved;
            owner.PropertyChanged -= OnOwner;
        }
        Settings.PropertyChanged -= OnSettings;
        Updater.PropertyChanged -= OnUpdater;
        Billing.PropertyChanged -= OnUpdater;
        tint?.Dispose();
        Close();
    }

    private void OnChat(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ChatViewModel.IsOpen)) Sync();
    }

    private void OnUpdater(object? sender, PropertyChangedEventArgs e)
    {
        // Post queues the check on the UI thread, whatever thread raised the event.
        Dispatcher.UIThread.Post(() =>
        {
            if (e.PropertyName is "Blocked" or "Visible") Sync();
        });
    }

    private void OnMoved(object? sender, PixelPointEventArgs e) => Place();

    private void OnOwner(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == ClientSizeProperty || e.Property == WindowStateProperty || e.Property == IsVisibleProperty) Sync();
    }

    private void OnSettings(object? sender, PropertyChangedEventArgs e)
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (e.PropertyName == "material") Material();
            if (e.PropertyName is "ui_scale" or "touch_mode") Sync();
        });
    }

    private void Sync()
    {
        if (owner is not { } host || chat is not { IsOpen: true } ||
            Updater.Blocked || Billing.Visible || !host.IsVisible || host.WindowState == WindowState.Minimized)
        {
            if (IsVisible) Hide();
            return;
        }
        Root.Classes.Set("touch", Settings.Is("touch_mode"));
        // Placing before Show makes the window appear already at its corner.
        Place();
        if (!IsVisible) Show(owner);
    }

    private void Place()
    {
        if (owner == null) return;
        var scale = Settings.Scale;
        var size = owner.ClientSize;
        Width = Wide * scale;
        // For example, at scale 1 with an owner 800 high, the height is min(640, 800-68) = 640; at
        // 300 high it would be 232, which is raised to the 240 floor.
        Height = Math.Max(240, Math.Min(Tall * scale, size.Height - (Top + Gap) * scale));
        Scaler.LayoutTransform = new ScaleTransform(scale, scale);
        // This uses the Width set above; with a 1000x800 owner at scale 1 the top-left corner is
        // (1000-16-400, 800-16-640) = (584, 144) in owner coordinates.
        Position = owner.PointToScreen(new Avalonia.Point(size.Width - Gap * scale - Width, size.Height - Gap * scale - Height));
    }

    private void Material() =>
        TransparencyLevelHint = Settings.Flag("material", "mica") == "solid"
            ? (WindowTransparencyLevel[]) [WindowTransparencyLevel.None]
            : [WindowTransparencyLevel.AcrylicBlur, WindowTransparencyLevel.Mica, WindowTransparencyLevel.None];

    private void Backdrop()
    {
        var key = ActualTransparencyLevel == WindowTransparencyLevel.AcrylicBlur ? "BkCanvasAcrylic"
            : ActualTransparencyLevel == WindowTransparencyLevel.Mica ? "BkCanvasMica" : "BkSurface";
        // Disposing the old binding first keeps two bindings from competing on the same
        // Background.
        tint?.Dispose();
        tint = Root.Bind(Panel.BackgroundProperty, this.GetResourceObservable(key), BindingPriority.LocalValue);
        Root.Classes.Set("glass", key != "BkSurface");
    }

    private void Round()
    {
        // On Windows older than build 22000 this step is skipped, and the window keeps its default
        // corners.
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000)) return;
        if (TryGetPlatformHandle() is not { } h) return;
        var round = 2;
        DwmSetWindowAttribute(h.Handle, 33, ref round, 4);
    }
}
