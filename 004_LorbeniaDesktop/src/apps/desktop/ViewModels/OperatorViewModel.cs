/*
 * View model for the operator login screen: it loads the operator list from the session, lets one
 * operator be picked, and logs in by PIN or by badge. Both login paths go through Run, which uses
 * Pin.Busy as a shared guard so only one attempt runs at a time. Run also shows friendly errors
 * and the offline state, and clears the PIN afterwards. A one-second timer refreshes the clock and
 * day until a login succeeds. Picking an operator sets the expected PIN length and unlocks entry.
 */
namespace Lorbenia.Desktop.ViewModels;

using System.Collections.ObjectModel;
using Avalonia.Threading;
using Lorbenia.Core.Auth;
using Lorbenia.Core.Net;
using Lorbenia.Desktop.Infrastructure;
using Lorbenia.Core.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

/// <summary>Logging in: who is on shift, terminal identity, and the hello.</summary>
public sealed partial class OperatorViewModel : ViewModelBase
{
    private readonly Session session = Services.Session;
    private readonly DispatcherTimer tick = new() { Interval = TimeSpan.FromSeconds(1) };

    public PinEntry Pin { get; } = new();
    public ObservableCollection<Operator> Operators { get; } = new();

    public string Version { get; } = "v" + typeof(OperatorViewModel).Assembly.GetName().Version?.ToString(3);
    [ObservableProperty] private string clock = "";
    [ObservableProperty] private string day = "";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Title), nameof(CanEnter))]
    private Operator? selected;

    [ObservableProperty] private string error = "";
    [ObservableProperty] private bool reading;
    [ObservableProperty] private bool online = true;

    public bool CanEnter => Selected is not null;
    /// <summary>
    /// Greets by the first word of the name, so "Ana Costa" yields "Ana".
    /// </summary>
    public string Title => Selected is not null ? L.T("operator.hello", Selected.Name.Split(' ')[0]) : L.T("operator.title");
    public string Terminal => session.Binding?.TerminalName ?? "";
    public string Code => session.Binding?.TerminalCode ?? "";
    public string Store => session.Binding?.StoreName ?? "";
    public string Tenant => session.Binding?.TenantName ?? "";
    public bool Kitchen => session.Binding?.Role == "kitchen";

    public OperatorViewModel()
    {
        Pin.Locked = true;                         // no one on the list yet to log in as
        // Selected is read when the PIN is submitted, not when the constructor runs.
        Pin.Submitted += () => Run(() => PinLogin.Enter(Pin, id => session.LoginPin(Pin.Value, id), Selected?.Id));
        tick.Tick += (_, _) => Tick();
        tick.Start();
        // Runs once straight away so the clock is not blank for the first second.
        Tick();
        Load();
    }

    private void Tick()
    {
        var now = Fmt.Now;
        Clock = now.ToString("HH:mm", Fmt.Culture);
        Day = Fmt.Day(now);
    }

    [RelayCommand]
    private async Task Load()
    {
        Error = "";
        try
        {
            var list = await session.Operators();
            Operators.Clear();
            foreach (var op in list) Operators.Add(op);
            // One person at the till is nobody to tap: pick them and ask only for the PIN.
            if (Operators.Count == 1) Selected = Operators[0];
            Online = true;
        }
        catch (ApiException ex)
        {
            Online = !ex.Offline;
            Error = ex.Friendly;
        }
        // HasOperators is computed rather than observable, so it is raised by hand after the list
        // changes, on failure as well.
        OnPropertyChanged(nameof(HasOperators));
    }

    public bool HasOperators => Operators.Count > 0;

    public Task Badge(string uid) => Run(async () =>
    {
        Reading = true;
        try { await session.LoginBadge(uid); }
        finally { Reading = false; }
    });

    private async Task Run(Func<Task> work)
    {
        // While one login is in flight, a second submit or badge read is dropped.
        if (Pin.Busy) return;
        Pin.Busy = true;
        Error = "";
        try
        {
            await work();
            // The timer stops only after a successful login; after a failure the clock keeps
            // running.
            tick.Stop();
        }
        catch (ApiException ex) { Error = ex.Friendly; Online = !ex.Offline; }
        finally
        {
            Pin.Busy = false;
            // The PIN is cleared after success and failure alike.
            Pin.ClearCommand.Execute(null);
        }
    }

    partial void OnSelectedChanged(Operator? value)
    {
        Pin.Expected = PinLogin.Length(value?.Id);
        Pin.Locked = value is null;                // no one tapped, no digits taken
    }
}
