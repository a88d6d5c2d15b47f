/*
 * Shell view model that creates each page view model once, keyed by name, plus a matching list of
 * navigation items with localized titles. Go swaps the current Page and marks only the item whose
 * key matches. An unknown key throws from the dictionary lookup before anything changes, so Nav
 * keys must stay in step with the pages keys. Reload only raises Rebuild for its subscribers.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Lorbenia.Driver.ViewModels;

public sealed partial class MainViewModel : ViewModelBase
{
    private readonly Dictionary<string, ViewModelBase> pages;

    [ObservableProperty] private ViewModelBase page;

    public string Version { get; } = Services.Updater.Version;

    public MainViewModel(string start = "home")
    {
        pages = new Dictionary<string, ViewModelBase>
        {
            ["home"] = new HomeViewModel(), ["printers"] = new PrintersViewModel(), ["labels"] = new LabelsViewModel(),
            ["queue"] = new QueueViewModel(), ["settings"] = new SettingsViewModel(this),
        };
        Nav =
        [
            new NavItem("home", Core.Text.L.T("driver.nav.home"), "House"),
            new NavItem("printers", Core.Text.L.T("driver.nav.printers"), "Printer"),
            new NavItem("labels", Core.Text.L.T("driver.nav.labels"), "Tag"),
            new NavItem("queue", Core.Text.L.T("driver.nav.queue"), "Clock"),
            new NavItem("settings", Core.Text.L.T("driver.nav.settings"), "Gear"),
        ];
        // Assigning the backing field skips the change notification that the generated Page
        // property would raise; an unknown start key throws here.
        page = pages[start];
        foreach (NavItem n in Nav) n.On = n.Key == start;
    }

    public IReadOnlyList<NavItem> Nav { get; }
    public event Action Rebuild;
    public void Reload() => Rebuild?.Invoke();

    [RelayCommand]
    private void Go(string key)
    {
        Page = pages[key];
        foreach (NavItem n in Nav) n.On = n.Key == key;
    }
}
