/*
 * Keeps the main window's look in step with app settings and with the transparency the platform
 * actually grants, and hides the window on close except at shutdown or on an explicit quit. The
 * constructor subscribes to setting changes, applies every setting once, then picks the backdrop.
 * Ctrl+L locks the session when it is ready, and each activation refreshes permissions and
 * rechecks for updates.
 */
using Avalonia;using Avalonia.Animation;using Avalonia.Controls;using Avalonia.Input;
using Avalonia.Markup.Xaml;using Avalonia.Markup.Xaml.MarkupExtensions;using Avalonia.Media;using Avalonia.Threading;
using System;using System.ComponentModel;using Lorbenia.Core.Auth;using Lorbenia.Core.Settings;
using Lorbenia.Desktop.Infrastructure;
namespace Lorbenia.Desktop.Views;
public partial class MainWindow:Window{
    IDisposable? backdrop;
    public MainWindow(){InitializeComponent();Services.Settings.PropertyChanged+=OnSetting;
        Apply(null);Backdrop();KeyDown+=(_,e)=>{if(e.Key==Key.L&&e.KeyModifiers==KeyModifiers.Control&&Services.Session.Stage==Stage.Ready)Services.Session.LockScreen();};
        Activated+=(_,_)=>{_=Services.Session.RefreshPermissions();Services.Updater.Recheck();};}
    public void Restore(){Show();WindowState=WindowState.Maximized;Activate();}
    /// <summary>
    /// The backdrop follows the level actually granted, not the hint, so it is rechosen whenever
    /// that level changes; the old binding is disposed first so only one binding feeds the
    /// background.
    /// </summary>
    void Backdrop(){var key=ActualTransparencyLevel==WindowTransparencyLevel.Mica?"BkCanvasMica":ActualTransparencyLevel==WindowTransparencyLevel.AcrylicBlur?"BkCanvasAcrylic":"BkCanvas";
        backdrop?.Dispose();backdrop=Root.Bind(Panel.BackgroundProperty,this.GetResourceObservable(key));
        Root.Classes.Set("mica",key=="BkCanvasMica");Root.Classes.Set("acrylic",key=="BkCanvasAcrylic");Frost.Enabled=key!="BkCanvas";}
    // Applied on the UI thread
    void OnSetting(object? s,PropertyChangedEventArgs e)=>Dispatcher.UIThread.Post(()=>Apply(e.PropertyName));
    void Apply(string? name){var s=Services.Settings;
        // A null or empty name applies every setting, as the constructor does; any other name
        // applies only that setting.
        if(string.IsNullOrEmpty(name)||name=="ui_scale")Scaler.LayoutTransform=new ScaleTransform(s.Scale,s.Scale);
        // A missing or unknown material falls back to Mica first, then acrylic blur, then none.
        if(string.IsNullOrEmpty(name)||name=="material")TransparencyLevelHint=s.Flag("material","mica")switch
        {"acrylic"=>[WindowTransparencyLevel.AcrylicBlur,WindowTransparencyLevel.Mica,WindowTransparencyLevel.None],"solid"=>[WindowTransparencyLevel.None],_=>[WindowTransparencyLevel.Mica,WindowTransparencyLevel.AcrylicBlur,WindowTransparencyLevel.None]};
        if(string.IsNullOrEmpty(name)||name=="touch_mode")Root.Classes.Set("touch",s.Is("touch_mode"));
        // Turning kiosk off clears Topmost but leaves the window state as it is.
        if(string.IsNullOrEmpty(name)||name=="kiosk"){var k=s.Is("kiosk");Topmost=k;if(k)WindowState=WindowState.FullScreen;}}
    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs e){base.OnPropertyChanged(e);if(e.Property==TopLevel.ActualTransparencyLevelProperty)Backdrop();}
    protected override void OnClosing(WindowClosingEventArgs e)
    {// Application and OS shutdown close for real; otherwise the window only hides
        if(!App.Quitting&&e.CloseReason is not(WindowCloseReason.ApplicationShutdown or WindowCloseReason.OSShutdown)){
        // In kiosk mode the close is cancelled and the window stays visible.
        e.Cancel=true;if(!Services.Settings.Is("kiosk"))Hide();}
        base.OnClosing(e);
    }
    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {var p=e.GetCurrentPoint(this);// client-drawn title strip only
        // Only left presses within the title bar height hint, outside kiosk mode, drag the window
        // or toggle maximize.
        if(!p.Properties.IsLeftButtonPressed||p.Position.Y>ExtendClientAreaTitleBarHeightHint||Services.Settings.Is("kiosk"))return;
        if(e.ClickCount==2)WindowState=WindowState==WindowState.Maximized?WindowState.Normal:WindowState.Maximized;else BeginMoveDrag(e);}
}
