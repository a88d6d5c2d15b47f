/*
 * Backs the settings screen. Read-only properties describe the paired terminal, the server and the
 * app version. Observable fields are seeded from stored settings when the object is built, and
 * each generated change hook writes the new value back and applies effects such as theme, sounds,
 * icon or relocalization. Update commands pass through to the shared updater. A
 * constructor-started probe fills the unlock availability flag once it completes.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Threading;
using Lorbenia.Core.Net;
using Lorbenia.Core.Text;
using Lorbenia.Desktop.Infrastructure;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Linq;
using System.Text.Json.Nodes;

namespace Lorbenia.Desktop.ViewModels;

public sealed partial class SettingsViewModel : ViewModelBase
{
    // Cek perangkatnya memang ada.
    [ObservableProperty] private bool helloAvailable;

    public bool HasStoreIcon => Json.Str(Json.Obj(Branding.Settings, "branding"), "icon").Length > 0;
    public bool CanManage => Services.Can("settings", "view");
    /// <summary>
    /// With no binding, both null-conditional parts become null and concatenation treats them as
    /// empty, so this yields " ()".
    /// </summary>
    public string Terminal => Services.Session.Binding?.TerminalName + " (" + Services.Session.Binding?.TerminalCode + ")";
    public string Store => Services.Session.Binding?.StoreName ?? "";
    public string Business => Services.Session.Binding?.TenantName ?? "";
    public string Device => Services.Session.Binding?.DeviceId ?? "";
    /// <summary>
    /// The role key falls back to "terminal" when there is no binding or role, giving
    /// "role.terminal".
    /// </summary>
    public string Mode => L.T("role." + (Services.Session.Binding?.Role ?? "terminal"));
    public string Server => Endpoint.Origin;

    public Updater Updater => Services.Updater;

    public bool IsStore => Updater.Store;
    /// <summary>
    /// Switching channels is offered only to users allowed to view settings, and only when the
    /// updater is not store-installed.
    /// </summary>
    public bool CanSwitch => CanManage && !IsStore;
    public string CheckText => L.T(IsStore ? "update.store.open" : "update.check");
    public string Channel => L.T("update.channel", Updater.Channel);
    public bool OnBeta => Updater.Channel == "beta";

    public string SwitchTitle => L.T(OnBeta ? "update.switch.stable" : "update.switch.beta");
    public string SwitchHint => L.T(OnBeta ? "update.switch.stable.hint" : "update.switch.beta.hint");
    public string SwitchAction => L.T(OnBeta ? "update.switch.to_stable" : "update.switch.to_beta");
    [RelayCommand]
    private async Task SwitchChannel()
    {
        // The target comes from the current channel: "beta" goes to "stable", and any other
        // channel goes to "beta".
        await Updater.Switch(OnBeta ? "stable" : "beta");
        // These properties are computed from Updater.Channel and nothing in this class raises
        // notices for them, so without these calls the labels would keep showing the old channel.
        OnPropertyChanged(nameof(Channel));
        OnPropertyChanged(nameof(OnBeta));
        OnPropertyChanged(nameof(SwitchTitle));
        OnPropertyChanged(nameof(SwitchHint));
        OnPropertyChanged(nameof(SwitchAction));
    }
    [RelayCommand]
    private Task CheckUpdate() => Updater.Check(true);
    [RelayCommand]
    private Task ApplyUpdate() => Updater.Apply();

    public string Version { get; } = "v" + typeof(SettingsViewModel).Assembly.GetName().Version?.ToString(3);

    public Choice[] Themes { get; } =
    [
        new("light", L.T("theme.light"), L.T("theme.light.hint")),
        new("dark", L.T("theme.dark"), L.T("theme.dark.hint")),
        new("system", L.T("theme.system"), L.T("theme.system.hint")),
    ];

    public Choice[] Materials { get; } =
    [
        new("mica", L.T("material.mica"), L.T("material.mica.hint")),
        new("acrylic", L.T("material.acrylic"), L.T("material.acrylic.hint")),
        new("solid", L.T("material.solid"), L.T("material.solid.hint")),
    ];

    /// <summary>
    /// The first value of each choice is the string stored under ui_scale; 110 and 150 carry no
    /// hint text.
    /// </summary>
    public Choice[] Scales { get; } =
    [
        new("100", "100%", L.T("scale.normal")),
        new("110", "110%", ""),
        new("125", "125%", L.T("scale.large")),
        new("150", "150%", ""),
    ];

    /// <summary>
    /// The upper-cased code is used as the hint, for example "en" shows "EN".
    /// </summary>
    public Choice[] Languages { get; } = L.Choices
        .Select(c => new Choice(c.Code, c.Name, c.Code.ToUpperInvariant())).ToArray();

    /// <summary>
    /// These initializers assign the backing fields directly, so the change hooks below do not run
    /// and nothing is written back during construction.
    /// </summary>
    [ObservableProperty] private string theme = Services.Settings["theme"];
    [ObservableProperty] private string material = Services.Settings.Flag("material", "mica");
    [ObservableProperty] private string scale = Services.Settings["ui_scale"];
    [ObservableProperty] private string language = L.Language;
    [ObservableProperty] private bool touch = Services.Settings.Is("touch_mode");
    /// <summary>
    /// Motion is the inverse of the stored reduced_motion setting, and its hook stores the inverse
    /// again.
    /// </summary>
    [ObservableProperty] private bool motion = !Services.Settings.Enabled("reduced_motion");
    [ObservableProperty] private bool badge = Services.Settings.Enabled("notification_badge");
    [ObservableProperty] private bool preview = Services.Settings.Enabled("notification_preview");
    [ObservableProperty] private bool kiosk = Services.Settings.Is("kiosk");
    [ObservableProperty] private bool autostart = Startup.Enabled;
    /// <summary>
    /// A missing flag defaults to "true"; only the exact string "true" turns this on.
    /// </summary>
    [ObservableProperty] private bool hello = Services.Settings.Flag("hello_unlock", "true") == "true";
    [ObservableProperty] private bool addSound = Services.Settings.Enabled("scan_sound");
    [ObservableProperty] private bool removeSound = Services.Settings.Enabled("remove_sound");
    [ObservableProperty] private bool notifySound = Services.Settings.Flag("notify_sound", "true") == "true";
    [ObservableProperty] private bool storeIcon = Branding.OwnIcon;

    /// <summary>
    /// The probe is not awaited, so the constructor returns before availability is known.
    /// </summary>
    public SettingsViewModel() => _ = Probe();

    private async Task Probe() => HelloAvailable = await Infrastructure.Hello.Available();

    [RelayCommand]
    private async Task Unpair()
    {
        var queued = await Services.Session.Unpair();
        // Only a count above zero raises a toast; zero or less unpairs silently.
        if (queued > 0) Services.Toasts.Error(L.T("settings.unpair.queue", queued), "");
    }

    [RelayCommand]
    private void Tour()
    {
        Services.Settings.SetFlag("onboarded", false);
        Services.Relocalize("settings");
    }

    [RelayCommand]
    private async Task Test()
    {
        // Only ApiException is caught; other exceptions leave the command unhandled. On success
        // the toast shows the server origin.
        try { await Services.Api.Get("/auth/native/context"); Services.Toasts.Success(L.T("settings.test.ok"), Endpoint.Origin); }
        catch (ApiException ex) { Services.Toasts.Error(L.T("settings.test.failed"), ex.Message); }
    }

    /// <summary>
    /// Null from the bound control is ignored, so no null is saved; the theme is reapplied after
    /// saving.
    /// </summary>
    partial void OnThemeChanged(string value) { if (value is null) return; Services.Settings.Save("theme", value); App.ApplyTheme(); }
    partial void OnMaterialChanged(string value) => Services.Settings.SetFlag("material", value);
    partial void OnScaleChanged(string value) { if (value is not null) Services.Settings.Save("ui_scale", value); }
    partial void OnLanguageChanged(string value)
    {
        // Null and the already active language are skipped, so reselecting does not save, switch
        // or relocalize.
        if (value is null || value == L.Language) return;
        Services.Settings.SetFlag("language", value);
        L.Use(value);
        // Relocalizing is queued on the UI thread, so it runs after the current property-change
        // handling has finished.
        Dispatcher.UIThread.Post(() => Services.Relocalize("settings"));
    }
    partial void OnTouchChanged(bool value) => Services.Settings.SetFlag("touch_mode", value);
    partial void OnMotionChanged(bool value) => Services.Settings.Save("reduced_motion", value ? "false" : "true");
    partial void OnBadgeChanged(bool value) => Services.Settings.Save("notification_badge", value ? "true" : "false");
    partial void OnPreviewChanged(bool value) => Services.Settings.Save("notification_preview", value ? "true" : "false");
    partial void OnKioskChanged(bool value) => Services.Settings.SetFlag("kiosk", value);
    partial void OnAutostartChanged(bool value)
    {
        // Only UnauthorizedAccessException is turned into an error toast.
        try { Startup.Enabled = value; }
        catch (UnauthorizedAccessException) { Services.Toasts.Error(L.T("settings.autostart.failed"), ""); }
    }
    partial void OnHelloChanged(bool value) => Services.Settings.SetFlag("hello_unlock", value);
    /// <summary>
    /// The cue plays on every toggle, whether the value is on or off.
    /// </summary>
    partial void OnAddSoundChanged(bool value) { Services.Settings.Save("scan_sound", value ? "true" : "false"); Sounds.Play(Cue.Add); }
    partial void OnRemoveSoundChanged(bool value) { Services.Settings.Save("remove_sound", value ? "true" : "false"); Sounds.Play(Cue.Remove); }
    partial void OnNotifySoundChanged(bool value) { Services.Settings.SetFlag("notify_sound", value); Sounds.Play(Cue.Notify); }
    /// <summary>
    /// The flag is saved first so the icon is reapplied with the new value.
    /// </summary>
    partial void OnStoreIconChanged(bool value) { Services.Settings.SetFlag("brand_icon", value); Branding.Icon(); }
}
