using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Markup.Xaml;
using Lorbenia.Api;
using Lorbenia.Core.Auth;
using Lorbenia.Core.Text;
using Lorbenia.Desktop.Infrastructure;
using Lorbenia.Desktop.ViewModels;
using Lorbenia.Tests.Driver;
using Xunit;

namespace Lorbenia.Tests.Shell;

/// <summary>The shell as the program joins it (its services, the root view model on a headless
/// dispatcher) routing each stage of the session to its screen, against the API stand-in.</summary>
[Collection("shell")]
public class RouteTests
{
    static async Task Until(Func<bool> done)
    {
        // Polls up to 200 times at 50 ms, about 10 s.
        for (var i = 0; i < 200 && !done(); i++) await Task.Delay(50);
        Assert.True(done());
    }

    /// <summary>Runs <paramref name="work"/> on the headless UI thread with the theme App.axaml includes: the tiles take their icons from it.</summary>
    static async Task Headless(Func<Task> work)
    {
        // Application.Current outlives each test, so the theme is merged only once.
        if (!Application.Current!.TryGetResource("Icon.Receipt", null, out _))
            Application.Current.Resources.MergedDictionaries.Add(
                (IResourceProvider)AvaloniaXamlLoader.Load(new Uri("avares://Lorbenia.Desktop/Themes/Theme.axaml")));
        await work();
    }

    /// <summary>The program's services as a first start builds them: no pairing on this machine yet.</summary>
    static async Task<State> Started()
    {
        var state = await ApiStandIn.Start();
        // Clearing the stored pairing makes RootViewModel start as on a first run.
        new DeviceStore().Clear();
        Services.Init();
        return state;
    }

    /// <summary>Paired with Kasir 1 and signed in as <paramref name="pin"/>'s operator, past the licence sheet, on the workspace.</summary>
    static async Task<(RootViewModel Root, WorkspaceViewModel Workspace)> SignedIn(string pin)
    {
        // Skips onboarding so the root goes straight to activation.
        Services.Settings.SetFlag("onboarded", true);
        var root = new RootViewModel();
        await Until(() => root.Page is ActivationViewModel);
        await Services.Session.PairWithCode("ABCD2345", "terminal");
        await Until(() => root.Page is OperatorViewModel);
        await Services.Session.LoginPin(pin);
        // The licence sheet appears only while it is not yet accepted in this process, so either
        // page can come next.
        await Until(() => root.Page is EulaViewModel or WorkspaceViewModel);
        if (root.Page is EulaViewModel eula) eula.AcceptCommand.Execute(null);
        await Until(() => root.Page is WorkspaceViewModel);
        return (root, (WorkspaceViewModel)root.Page);
    }

    /// <summary>Types <paramref name="digits"/> on a PIN pad and presses ✓.</summary>
    static void Type(PinEntry pin, string digits)
    {
        foreach (var digit in digits) pin.PressCommand.Execute(digit.ToString());
        pin.SubmitCommand.Execute(null);
    }

    [AvaloniaFact]
    public Task The_root_routes_each_stage_and_the_workspace_follows_the_role() => Headless(async () =>
        {
            var state = await Started();
            // Forces onboarding so every stage of a first start is routed.
            Services.Settings.SetFlag("onboarded", false);
            var root = new RootViewModel();
            Assert.IsType<SplashViewModel>(root.Page);
            await Until(() => root.Page is OnboardingViewModel);
            ((OnboardingViewModel)root.Page).SkipCommand.Execute(null);
            ((OnboardingViewModel)root.Page).NextCommand.Execute(null);
            await Until(() => root.Page is ActivationViewModel);
            // Sign-in mistakes read what went wrong, not that a session ended.
            var activation = (ActivationViewModel)root.Page;
            (activation.Identity, activation.Password) = ("andi@sinarjaya.test", "wrong");
            await activation.SignInCommand.ExecuteAsync(null);
            // A wrong password shows the credential error itself, not a session-ended message.
            Assert.Equal(L.T("code.invalid_credentials"), activation.Error);

            await Services.Session.PairWithCode("ABCD2345", "terminal");
            await Until(() => root.Page is OperatorViewModel);
            var picker = (OperatorViewModel)root.Page;
            await Until(() => picker.HasOperators);
            picker.Selected = picker.Operators.First(o => o.Name == "Sari");
            // A wrong PIN leaves the picker up with its error. The sign-in below then goes through
            // the session directly.
            Type(picker.Pin, "111111");
            await Until(() => picker.Error == L.T("code.pin_invalid"));
            await Services.Session.LoginPin("123456", "u2");
            await Until(() => root.Page is EulaViewModel or WorkspaceViewModel);
            if (root.Page is EulaViewModel eula) eula.AcceptCommand.Execute(null);
            await Until(() => root.Page is WorkspaceViewModel);

            // The cashier's tiles follow the role's grants; a page opens and home comes back.
            var workspace = (WorkspaceViewModel)root.Page;
            var keys = workspace.Tiles.Select(t => t.Key).ToList();
            Assert.Contains("sales", keys);
            Assert.DoesNotContain("reports", keys);
            Assert.IsType<HomeViewModel>(workspace.Home);
            workspace.Navigate("settings");
            Assert.IsType<SettingsViewModel>(workspace.Page);
            workspace.Navigate("reports");
            // Reports is outside the cashier's grants, so navigating to it leaves the current page
            // open.
            Assert.IsType<SettingsViewModel>(workspace.Page);
            workspace.GoHomeCommand.Execute(null);
            Assert.Null(workspace.Page);

            // Ctrl+L locks the workspace; the server forgetting the device ends on its notice.
            Services.Session.LockScreen();
            await Until(() => workspace.Locked);
            Type(workspace.Lock.Pin, "999999");
            await Until(() => workspace.Lock.Error == L.T("code.pin_invalid"));
            // Forgetting the device on the server: the next tenant refresh and heartbeat end on
            // the notice page.
            lock (state.Gate) state.Devices.RemoveAll(d => d.Token == Services.Session.Binding!.Token);
            await Services.Session.RefreshTenant();
            await Services.Fleet.Beat();
            await Until(() => root.Page is NoticeViewModel);
        });

    [AvaloniaFact]
    public Task The_cashier_home_reads_the_till_and_the_fleet_and_the_gates_act_on_it() => Headless(async () =>
        {
            var state = await Started();
            var (root, workspace) = await SignedIn("123456");
            var home = (HomeViewModel)workspace.Home!;
            lock (state.Gate)
            {
                state.Registers.Add(new RegisterSession { Id = "r-home", RegisterCode = "K1", StoreId = "s1", UserId = "u2", OpenedAt = DateTimeOffset.UtcNow, OpeningBalance = 10000000 });
                state.Sales.Add(new Sale
                {
                    Id = "s-home", NoRef = "SJP-0100", CreatedAt = DateTimeOffset.UtcNow, StoreId = "s1", CashierId = "u2", RegisterSessionId = "r-home",
                    Total = 2500000, Paid = 2500000, Payments = [new() { ["method"] = "cash", ["amount"] = 2500000 }],
                });
            }
            await home.Refresh();
            Assert.True(home.IsOpen);
            Assert.Equal(("1", "SJP-0100"), (home.ShiftCount, home.Recent[0].Ref));
            // With only cash taken, the till's total and its cash agree.
            Assert.Equal(home.Total, home.Cash);
            // Clocking in is kept, and leaving asks first while the shift and the clock are open.
            await home.ToggleClockCommand.ExecuteAsync(null);
            Assert.True(home.ClockedIn);
            await workspace.ExitAppCommand.ExecuteAsync(null);
            Assert.True(workspace.ConfirmingExit);
            // One line per open item: the shift and the clock.
            Assert.Equal(2, workspace.ExitReason.Split(Environment.NewLine).Length);
            workspace.CancelExitCommand.Execute(null);
            await home.ToggleClockCommand.ExecuteAsync(null);
            Assert.False(home.ClockedIn);
            // Closes the shift added here, since the state is shared by later steps.
            lock (state.Gate) state.Registers.First(r => r.Id == "r-home").ClosedAt = DateTimeOffset.UtcNow;

            // The billing warning is up after sign-in until it is snoozed.
            await Until(() => Services.Billing.Visible);
            Services.Billing.DismissCommand.Execute(null);
            Assert.False(Services.Billing.Visible);

            // Fleet commands from the server: a message, kiosk mode, then a lock, each acknowledged.
            var device = state.Devices.First(d => d.Token == Services.Session.Binding!.Token);
            lock (state.Gate)
                device.Commands.AddRange([
                    new() { ["id"] = "c1", ["kind"] = "message", ["payload"] = new System.Text.Json.Nodes.JsonObject { ["title"] = "Stock", ["text"] = "Count the shelf" } },
                    new() { ["id"] = "c2", ["kind"] = "config", ["payload"] = new System.Text.Json.Nodes.JsonObject { ["kiosk"] = true } },
                    new() { ["id"] = "c3", ["kind"] = "lock", ["payload"] = new System.Text.Json.Nodes.JsonObject() },
                ]);
            await Services.Fleet.Beat();
            Assert.Contains(Services.Toasts.Items, t => t.Title == "Stock");
            Assert.True(Services.Settings.Is("kiosk"));
            Assert.True(Services.Session.ScreenLocked);
            // Each command handled on the beat is acknowledged, which empties the device's queue.
            Assert.Empty(device.Commands);
            // Kiosk mode is stored in the shared settings, so it is turned off for later tests.
            Services.Settings.SetFlag("kiosk", false);

            // A released minimum above this build blocks the window.
            var minimum = state.Releases.Minimum;
            state.Releases.Minimum = "99.0.0";
            try
            {
                await Services.Updater.Signal();
                Assert.True(Services.Updater.Blocked);
            }
            finally { state.Releases.Minimum = minimum; }
            await Services.Updater.Signal();
            Assert.False(Services.Updater.Blocked);
        });
}

/// <summary>
/// The shell tests share the static Services and the headless app, so they never run in parallel.
/// </summary>
[CollectionDefinition("shell", DisableParallelization = true)]
public sealed class ShellCollection;
