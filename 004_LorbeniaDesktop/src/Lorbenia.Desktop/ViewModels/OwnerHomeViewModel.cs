using CommunityToolkit.Mvvm.Input;
using Lorbenia.Core.Text;
using Lorbenia.Desktop.Infrastructure;
using static Lorbenia.Desktop.Infrastructure.Services;

namespace Lorbenia.Desktop.ViewModels;

/// <summary>Owner home — a greeting, and tiles that take the owner to each place he runs the store from. Money lives in My Wallet, one tile away.</summary>
public sealed partial class OwnerHomeViewModel : ViewModelBase
{
    readonly Action<string> navigate;

    public OwnerHomeViewModel(Action<string> navigate)
    {
        this.navigate = navigate;
        // Read once, so the greeting and the day come from the same instant.
        var now = Fmt.Now;
        // Only the first word of the name is kept: "Ana Ruiz" gives "Ana". With no current session
        // the name part is null, so the text ends at the comma.
        Greeting = Fmt.Greeting(now) + ", " + Session.Current?.Name.Split(' ')[0];
        Day = Fmt.Day(now);
    }

    public string Greeting { get; }
    public string Day { get; }
    public DashboardViewModel Dashboard { get; } = new();

    /// <summary>Pull today's picture (and last week's mark on it) again — home stays put, so the view asks whenever it comes to the front.</summary>
    public Task Refresh() => Dashboard.Load();

    [RelayCommand] void Go(string key) => navigate(key);
}
