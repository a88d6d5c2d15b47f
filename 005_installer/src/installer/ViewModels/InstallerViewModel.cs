/*
 * Runs an installer wizard whose pages advance by the integer value of Phase, with each page index
 * matching an entry in the Steps list. Next moves Welcome to License to Options to Ready, and on
 * Ready it calls Execute, which shows the Install page and then moves to Finish or sets Failed
 * with an error message. Build refreshes the localized steps, the document names and the directory
 * error, so it runs at construction and after every language change. The view supplies Exit,
 * LanguageChanged and PickFolder, and each is checked for null before use.
 */
using Avalonia.Threading;
using Lorbenia.Installer.Infrastructure;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Lorbenia.Installer.ViewModels;

public sealed partial class InstallerViewModel : ObservableObject
{
    /// <summary>
    /// LicenseDoc indexes this array in LegalText, so it must stay between 0 and 2; the order
    /// matches the Docs names built in Build.
    /// </summary>
    static readonly string[] Documents = ["eula", "terms", "privacy"];

    [ObservableProperty, NotifyPropertyChangedFor(nameof(NextText), nameof(NextEnabled), nameof(NextVisible), nameof(BackVisible), nameof(CancelVisible), nameof(CanSwitchLanguage))]
    private Phase page;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(NextEnabled))]
    private bool accepted;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(LegalText))]
    private int licenseDoc;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasDirError), nameof(NextEnabled))]
    private string? dirError;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(InstallDirWrapped))]
    private string installDir;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShortcutText))]
    private bool shortcut;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(StartupText))]
    private bool startup;

    [ObservableProperty]
    private bool launch = true;

    [ObservableProperty]
    private bool running;

    [ObservableProperty]
    private double percent;

    [ObservableProperty]
    private string status = "";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CancelText), nameof(CancelVisible), nameof(CanSwitchLanguage))]
    private bool failed;

    [ObservableProperty]
    private string error = "";

    [ObservableProperty]
    private bool confirmCancel;

    [ObservableProperty]
    private StepItem[] steps = [];

    /// <summary>
    /// With an existing install, the directory comes from its location and startup from Engine; a
    /// fresh install defaults to a shortcut and no startup. Fields are set directly so that Build
    /// validates the final directory once.
    /// </summary>
    public InstallerViewModel(Existing? existing = null)
    {
        Existing = existing;
        Verb = Engine.Verb(existing);
        installDir = existing?.Location ?? Engine.DefaultDir;
        shortcut = existing is null || Engine.DesktopShortcut;
        startup = existing is not null && Engine.StartsWithWindows;
        Build();
    }

    public Existing? Existing { get; }
    public string Verb { get; }
    public string Version { get; } = Engine.Version;
    public string[] Docs { get; private set; } = [];

    public Action? Exit { get; set; }
    public Action? LanguageChanged { get; set; }
    public Func<Task<string?>>? PickFolder { get; set; }

    #region Bindings

    public int LanguageIndex
    {
        // Returns -1 when the current language is not in Supported.
        get => Array.IndexOf(Localization.Supported, Localization.Language);
        set
        {
            // Skips negative indices and reselection of the current language, so Build does not
            // run without need.
            if (value < 0 || Localization.Supported[value] == Localization.Language) return;
            Localization.Use(Localization.Supported[value]);
            Build();
            // An empty property name tells bindings that every property changed, so every
            // translated text reloads.
            OnPropertyChanged(string.Empty);
            // Posting defers the callback until the current binding update has finished.
            Dispatcher.UIThread.Post(() => LanguageChanged?.Invoke());
        }
    }

    public bool HasExisting => Existing is not null;
    public bool DirLocked => Existing is not null;
    public bool HasDirError => DirError is not null;
    public string InstallDirWrapped => InstallDir.Replace(@"\", "\\\u200B");

    public string LegalText => Localization.Legal(Documents[LicenseDoc]);
    public string DirNote => Localization.Translate(DirLocked ? "options.locked" : "options.data");
    public string SideVersion => Localization.Translate("side.version", Version);
    /// <summary>
    /// Verb "update" picks the update message; any other verb with an existing install picks
    /// repair.
    /// </summary>
    public string ExistingNote => Existing is null ? "" : Localization.Translate(Verb == "update" ? "welcome.update" : "welcome.repair", Existing.Version, Version);
    public string ReadyTitle => Localization.Translate("ready.title." + Verb);
    public string InstallTitle => Localization.Translate("install.title." + Verb);
    public string FinishLead => Localization.Translate("finish.lead", Version);
    public string ShortcutText => Localization.Translate(Shortcut ? "ready.yes" : "ready.no");
    public string StartupText => Localization.Translate(Startup ? "ready.yes" : "ready.no");
    public string PercentText => $"{(int)Percent}%";
    public string LogPath => Engine.LogPath;

    public string CancelText => Localization.Translate(Failed ? "btn.close" : "btn.cancel");
    public string NextText => Localization.Translate(Page == Phase.Ready ? "btn." + Verb : Page == Phase.Finish ? "btn.finish" : "btn.next");
    public bool NextVisible => Page != Phase.Install;
    public bool BackVisible => Page is Phase.License or Phase.Options or Phase.Ready;
    /// <summary>
    /// Hidden during Install and Finish, except after a failure, so a failed install can still be
    /// closed.
    /// </summary>
    public bool CancelVisible => Page is not (Phase.Install or Phase.Finish) || Failed;
    public bool CanSwitchLanguage => Page != Phase.Install || Failed;

    /// <summary>
    /// On Options, a whitespace-only path such as "  " keeps Next disabled even with no directory
    /// error.
    /// </summary>
    public bool NextEnabled => Page switch
    {
        Phase.License => Accepted,
        Phase.Options => DirError is null && InstallDir.Trim().Length > 0,
        _ => true,
    };

    #endregion

    /// <summary>
    /// A call while the confirmation is shown dismisses it. On Finish or after a failure the window
    /// exits at once. A running install ignores the request, and any other page asks for
    /// confirmation.
    /// </summary>
    public void RequestClose()
    {
        if (ConfirmCancel)
        {
            ConfirmCancel = false;
            return;
        }

        if (Page == Phase.Finish || Failed)
        {
            Exit?.Invoke();
            return;
        }

        if (Page != Phase.Install) ConfirmCancel = true;
    }

    #region Commands

    [RelayCommand]
    private async Task Next()
    {
        switch (Page)
        {
            case Phase.Welcome:
                Page = Phase.License;
                break;

            case Phase.License:
                Page = Phase.Options;
                break;

            case Phase.Options:
                Page = Phase.Ready;
                break;

            case Phase.Ready:
                await Execute();
                break;

            case Phase.Finish:
                // Trimmed to match the path that was passed to Install.
                if (Launch) Engine.Launch(InstallDir.Trim());
                Exit?.Invoke();
                break;
        }
    }

    [RelayCommand]
    private void Back() => Page--;

    [RelayCommand]
    private void Cancel() => RequestClose();

    [RelayCommand]
    private void Keep() => ConfirmCancel = false;

    [RelayCommand]
    private void Quit() => Exit?.Invoke();

    /// <summary>
    /// Reruns with the current choices; Execute clears Failed first.
    /// </summary>
    [RelayCommand]
    private Task Retry() => Execute();

    [RelayCommand]
    private void ShowLog() => Engine.ShowLog();

    [RelayCommand]
    private async Task Browse()
    {
        // Returns when no picker is set or the picker gives null; the suggested path is then
        // validated by OnInstallDirChanged.
        if (PickFolder is null || await PickFolder() is not { } folder) return;
        InstallDir = Engine.Suggest(folder);
    }

    private async Task Execute()
    {
        Failed = false;
        Percent = 0;
        Status = Localization.Translate("install.prepare");
        // State is reset before switching pages, so the Install page opens at zero.
        Page = Phase.Install;

        // Progress<T> posts callbacks to the context captured when it is created, here the
        // command's thread.
        var progress = new Progress<Tick>(t =>
        {
            Percent = t.Percent;
            Status = t.Text;
        });

        var result = await Engine.Install(new Choices(InstallDir.Trim(), Shortcut, Startup), progress);

        // A null result means success; any string becomes the error shown.
        if (result is null)
            Page = Phase.Finish;
        else
        {
            Error = result;
            Failed = true;
        }
    }

    #endregion

    #region Maintenance

    private void Build()
    {
        string[] keys = ["welcome", "license", "options", "ready", "install", "finish"];
        // Steps are numbered from 1, and the last flag marks the final step.
        Steps = keys.Select((k, i) => new StepItem(i + 1, Localization.Translate("step." + k), i == keys.Length - 1)).ToArray();
        Docs = [Localization.Translate("license.eula"), Localization.Translate("license.terms"), Localization.Translate("license.privacy")];

        var fault = Engine.Validate(InstallDir, Existing);
        DirError = fault is null ? null : Localization.Translate(fault);

        // Reapplies the page state to the newly built StepItem objects.
        Mark();
    }

    private void Mark()
    {
        for (var i = 0; i < Steps.Length; i++)
        {
            // With Page at Options (2), Welcome and License are done and Options is active.
            Steps[i].Done = i < (int)Page;
            Steps[i].Active = i == (int)Page;
        }
    }

    partial void OnPageChanged(Phase value)
    {
        Mark();
        // Running is refreshed each time Ready is entered.
        if (value == Phase.Ready) Running = Engine.IsRunning(InstallDir.Trim());
    }

    partial void OnInstallDirChanged(string value)
    {
        var fault = Engine.Validate(value, Existing);
        DirError = fault is null ? null : Localization.Translate(fault);
    }

    /// <summary>
    /// PercentText is computed, so its change is raised here; 42.9 shows as "42%".
    /// </summary>
    partial void OnPercentChanged(double value) => OnPropertyChanged(nameof(PercentText));

    #endregion
}
