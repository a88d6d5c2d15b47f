/*
 * Drives device activation either by a pairing code or by staff sign-in, where sign-in may pass
 * through a TOTP or security-setup step before a terminal is chosen. Every command goes through
 * Run, which refuses re-entry while Busy, clears Error and turns an ApiException into a message.
 * The Mode and Step strings decide which panel the Is* flags show. Sign-in results flow through
 * Continue, which picks the next step; only owner or manager roles reach the terminal list, and
 * any other role is signed out.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json.Nodes;
using Lorbenia.Core.Auth;
using Lorbenia.Core.Net;
using Lorbenia.Core.Text;
using Lorbenia.Desktop.Infrastructure;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Lorbenia.Desktop.ViewModels;

/// <summary>
/// Both halves of the activation gate.
/// </summary>
public sealed partial class ActivationViewModel : ViewModelBase
{
    private readonly Session session = Services.Session;

    public Choice[] Roles { get; } =
    [
        new("terminal", L.T("role.terminal"), L.T("role.terminal.hint")),
        new("kitchen", L.T("role.kitchen"), L.T("role.kitchen.hint")),
    ];

    [ObservableProperty] private string role = "terminal";
    [ObservableProperty][NotifyPropertyChangedFor(nameof(IsCode), nameof(IsLogin))] private string mode = "code";
    [ObservableProperty][NotifyPropertyChangedFor(nameof(IsForm), nameof(IsTotp), nameof(IsTerminals), nameof(IsSecurity))] private string step = "form";

    [ObservableProperty] private string code = "";
    [ObservableProperty] private string identity = "";
    [ObservableProperty] private string password = "";
    [ObservableProperty] private string totp = "";
    [ObservableProperty] private string error = "";

    /// <summary>
    /// Holds the TOTP challenge from the last login step; VerifyTotp sends it back along with the
    /// entered code.
    /// </summary>
    private string challenge = "";

    public ObservableCollection<TerminalItem> Terminals { get; } = [];

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PairCommand))]
    private TerminalItem? selected;

    [ObservableProperty] private bool busy;

    public bool IsCode => Mode == "code";

    public bool IsLogin => Mode == "login";

    public bool IsForm => Step == "form";

    public bool IsTotp => Step == "totp";

    public bool IsTerminals => Step == "terminals";

    public bool IsSecurity => Step == "security";

    public string Origin => Endpoint.Origin;

    private async Task Run(Func<Task> work)
    {
        // A second call while one is still running returns at once instead of queuing.
        if (Busy)
            return;
        Busy = true;
        Error = "";
        try
        {
            await work();
        }
        catch (ApiException failure)
        {
            // The terminal_unavailable code gets its own localized text, and other API failures
            // show the exception's Friendly message; other exception types are not caught here.
            Error = failure.Code == "terminal_unavailable" ? L.T("activation.terminal.refused") : failure.Friendly;
        }
        finally
        {
            Busy = false;
        }
    }

    [RelayCommand]
    private void UseMode(string value)
    {
        Mode = value;
        // Switching mode also resets Step to form, so a half-finished login never shows under code
        // mode.
        Step = "form";
        Error = "";
    }

    [RelayCommand]
    private Task Activate() => Run(async () =>
    {
        // Only letters and digits count, so "ABCD-1234" gives 8 and passes, while separators alone
        // never make up the length.
        if (new string(Code.Where(char.IsLetterOrDigit).ToArray()).Length < 8)
        {
            Error = L.T("activation.code.short");
            return;
        }

        await session.PairWithCode(Code, Role);
    });

    private async Task Continue(LoginStep result)
    {
        if (result is LoginStep.Totp totp)
        {
            challenge = totp.Challenge;
            Step = "totp";
        }
        else if (result is LoginStep.SecuritySetup)
            Step = "security";
        else
        {
            if (session.SignedInRole() is not ("owner" or "manager"))
            {
                Error = L.T("activation.login.role");
                await session.SignOut();
                return;
            }
            Terminals.Clear();
            foreach (var item in await session.Terminals())
            {
                Terminals.Add(new TerminalItem(
                    Json.Str(item, "id"),
                    Json.Str(item, "name"),
                    Json.Str(item, "code"),
                    Json.Str(item, "store_name"),
                    Json.Bool(item, "is_base"),
                    TerminalAvailability.Reason(item)));
            }
            // Prefers the first available terminal; if none is available, the first one is
            // selected anyway and CanPair keeps Pair disabled.
            Selected = Terminals.FirstOrDefault(t => t.Available) ?? Terminals.FirstOrDefault();
            Step = "terminals";
        }
    }

    [RelayCommand]
    private Task SignIn() => Run(async () =>
    {
        if (Identity.Trim().Length == 0 || Password.Length == 0)
        {
            Error = L.T("activation.login.empty");
            return;
        }

        var result = await session.Login(Identity.Trim(), Password);
        await Continue(result);
    });

    [RelayCommand]
    private Task Google() => Run(async () => await Continue(await session.Google()));

    [RelayCommand]
    private Task VerifyTotp() => Run(async () => await Continue(await session.Totp(challenge, Totp.Trim())));

    [RelayCommand(CanExecute = nameof(CanPair))]
    private Task Pair() => Run(async () => await session.PairWithLogin(Selected!.Id, Role));

    /// <summary>
    /// Each change to Selected raises CanExecuteChanged for PairCommand, so this check runs again
    /// on every selection.
    /// </summary>
    private bool CanPair() => Selected is not null && Selected.Available;

    [RelayCommand]
    private void Restart()
    {
        // Clears the secrets and returns to the form, but keeps Identity and Mode.
        Step = "form";
        Password = "";
        Totp = "";
        Error = "";
    }
}
