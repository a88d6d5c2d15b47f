using System.Text.Json.Nodes;
using Lorbenia.Core.Auth;
using Lorbenia.Core.Net;
using Lorbenia.Core.Shell;
using Lorbenia.Tests.Driver;
using Xunit;
using State = Lorbenia.Api.State;

namespace Lorbenia.Tests.Shell;

/// <summary>The till's start: pairing, sign-in, the lock, the release gate and the notices, through the
/// session as the program builds it, against the API stand-in.</summary>
public class ShellTests
{
    /// <summary>A till with its own device file, as a first start finds it.</summary>
    static async Task<(State State, Session Session, string Folder)> Till()
    {
        var state = await ApiStandIn.Start();
        var folder = Directory.CreateTempSubdirectory().FullName;
        // Each till gets its own device folder, so pairings never leak between tests.
        var session = new Session(new ApiClient(), new DeviceStore(folder));
        session.Start();
        return (state, session, folder);
    }

    static async Task<(State State, Session Session, string Folder)> Paired()
    {
        var till = await Till();
        await till.Session.PairWithCode("ABCD-2345", "terminal");
        return till;
    }

    static async Task<ApiException> Refused(Func<Task> work) => await Assert.ThrowsAsync<ApiException>(work);

    [Fact]
    public async Task Pairing_by_code_binds_the_till_and_a_wrong_code_is_refused()
    {
        var (_, session, folder) = await Till();
        Assert.Equal(Stage.Unbound, session.Stage);
        // A refused code raises ApiException with status 404 and leaves the till unpaired.
        Assert.Equal(404, (await Refused(() => session.PairWithCode("WRONG-123", "terminal"))).Status);
        Assert.Equal(Stage.Unbound, session.Stage);

        // Pairing codes are accepted in any case and with or without the dash.
        await session.PairWithCode("abcd-2345", "terminal");
        Assert.Equal((Stage.Locked, "Sinar Jaya Pusat", "K1"), (session.Stage, session.Binding!.StoreName, session.Binding.TerminalCode));
        // The next start reads the binding back.
        var again = new Session(new ApiClient(), new DeviceStore(folder));
        again.Start();
        Assert.Equal((Stage.Locked, session.Binding.Token), (again.Stage, again.Binding!.Token));
    }

    [Fact]
    public async Task A_manager_signs_in_with_the_one_time_code_and_pairs_an_available_terminal()
    {
        var (state, session, _) = await Till();
        Assert.Equal(401, (await Refused(() => session.Login("andi@sinarjaya.test", "wrong"))).Status);
        var step = Assert.IsType<LoginStep.Totp>(await session.Login("andi@sinarjaya.test", "manajer123"));
        Assert.Equal("totp_invalid", (await Refused(() => session.Totp(step.Challenge, "000000"))).Code);
        var secret = state.Operators.First(o => o.Id == "u3").TotpSecret;
        // A code made from the operator's secret for the current time is accepted.
        Assert.IsType<LoginStep.Done>(await session.Totp(step.Challenge, Lorbenia.Api.Totp.Code(secret, DateTimeOffset.UtcNow)));
        Assert.Equal("manager", session.SignedInRole());

        var reasons = (await session.Terminals()).ToDictionary(t => Json.Str(t, "id"), TerminalAvailability.Reason);
        // An empty reason means the terminal is available.
        Assert.Equal(("", "disabled", "unassigned"), (reasons["tm1"], reasons["tm3"], reasons["tm4"]));
        Assert.Equal("terminal_unavailable", (await Refused(() => session.PairWithLogin("tm3", "terminal"))).Code);
        await session.PairWithLogin("tm1", "terminal");
        Assert.Equal((Stage.Locked, "Sinar Jaya Pusat", "Toko Sinar Jaya"), (session.Stage, session.Binding!.StoreName, session.Binding.TenantName));
        // Pairing after a login leaves no access token on the client.
        Assert.Equal("", session.Api.AccessToken);
    }

    [Fact]
    public async Task The_owner_signs_in_with_Google_through_the_browser_and_the_loopback()
    {
        // The system browser: follows the authorize page's redirect to the till's loopback address.
        var bin = Directory.CreateTempSubdirectory().FullName;
        var open = Path.Combine(bin, "xdg-open");
        // Stands in for the system browser: curl follows the authorize redirect to the till's
        // loopback listener. SetUnixFileMode is not supported on Windows, so this test needs a
        // Unix host.
        File.WriteAllText(open, "#!/bin/sh\nexec curl -s -L -o /dev/null \"$1\"\n");
        File.SetUnixFileMode(open, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // Prepended so this xdg-open is found before any installed one.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));

        var (_, session, _) = await Till();
        Assert.IsType<LoginStep.Done>(await session.Google());
        Assert.Equal("owner", session.SignedInRole());
    }

    [Fact]
    public async Task Operators_sign_in_with_PIN_or_badge_and_read_their_grants_and_the_billing_warning()
    {
        var (_, session, _) = await Paired();
        JsonObject? context = null;
        session.ContextRead += c => context = c;
        Assert.Contains(await session.Operators(), o => o.Name == "Sari");
        Assert.Equal("pin_invalid", (await Refused(() => session.LoginPin("000000", "u2"))).Code);
        // A locked operator is refused even with a PIN, and the stage stays Locked.
        Assert.Equal("operator_locked", (await Refused(() => session.LoginPin("111222", "u4"))).Code);
        Assert.Equal(Stage.Locked, session.Stage);

        await session.LoginPin("123456", "u2");
        Assert.Equal((Stage.Ready, "Sari", "Sinar Jaya Pusat"), (session.Stage, session.Current!.Name, session.Context.StoreName));
        // The cashier's role shows the till and sales tiles, not the reports.
        Assert.True(Grants.Shows(session.Permissions, "staff", "sales"));
        Assert.False(Grants.Shows(session.Permissions, "staff", "reports"));
        Assert.Equal(49900000, BillingWarning.Parse(context)!.Amount);
        // "I have paid" asks again: nothing has arrived, so the warning stays.
        Assert.True(BillingGate.StillActive(await session.Api.Post("/billing-warning/check", null)));

        await session.SignOut();
        Assert.Equal(Stage.Locked, session.Stage);
        // An unknown badge gives 401, as a wrong password does.
        Assert.Equal(401, (await Refused(() => session.LoginBadge("FFFF0000"))).Status);
        await session.LoginBadge("04d4e5f6");
        Assert.Equal(("manager", true), (session.Current!.Role, session.Permissions!.Has("reports.view")));
    }

    [Fact]
    public async Task The_lock_keeps_the_operator_until_the_PIN_is_entered_again()
    {
        var (_, session, _) = await Paired();
        await session.LoginPin("123456", "u2");
        session.LockScreen();
        Assert.Equal((true, Stage.Ready), (session.ScreenLocked, session.Stage));
        await Refused(() => session.LoginPin("999999", session.Current!.Id));
        Assert.True(session.ScreenLocked);
        await session.LoginPin("123456", session.Current!.Id);
        Assert.Equal((false, "Sari"), (session.ScreenLocked, session.Current!.Name));
    }

    [Fact]
    public async Task A_device_removed_on_the_server_is_lost_and_an_unpaired_one_is_gone()
    {
        var (state, session, _) = await Paired();
        lock (state.Gate) state.Devices.RemoveAll(d => d.Token == session.Binding!.Token);
        Assert.Equal("device_unavailable", (await Refused(() => session.Operators())).Code);
        // The first call after removal drops the binding and moves to DeviceLost.
        Assert.Equal((Stage.DeviceLost, null), (session.Stage, session.Binding));

        var (_, other, _) = await Paired();
        var token = other.Binding!.Token;
        Assert.Equal(0, await other.Unpair());
        Assert.Equal(Stage.Unbound, other.Stage);
        lock (state.Gate) Assert.DoesNotContain(state.Devices, d => d.Token == token);
    }

    [Fact]
    public async Task An_unreadable_pairing_file_is_reported_and_recovered_by_pairing_again()
    {
        var (_, _, folder) = await Paired();
        // Corrupts every stored pairing file so the next start cannot read it back.
        foreach (var file in Directory.GetFiles(folder, "device-*.bin")) File.WriteAllText(file, "{not json");
        var session = new Session(new ApiClient(), new DeviceStore(folder));
        session.Start();
        Assert.Equal(Stage.Unreadable, session.Stage);
        session.Recover();
        Assert.Equal(Stage.Unbound, session.Stage);
        // Recovery deletes the unreadable files and starts unpaired.
        Assert.Empty(Directory.GetFiles(folder, "device-*.bin"));
    }

    [Fact]
    public async Task A_released_minimum_above_the_version_blocks_the_till()
    {
        await ApiStandIn.Start();
        var feed = await new ApiClient().Get("/public/desktop/releases");
        Assert.False(ReleaseMinimum.Blocks("1.0.0", feed));
        Assert.True(ReleaseMinimum.Blocks("0.9.12", feed));
        // Versions are compared part by part as numbers: 1.9.0 sorts below 1.10.0.
        Assert.True(ReleaseMinimum.Below("1.9.0", "1.10.0"));
    }

    [Fact]
    public void The_billing_warning_shows_until_snoozed_and_never_over_the_update_gate()
    {
        var now = DateTimeOffset.UtcNow;
        Assert.True(BillingGate.Shows(true, now, DateTimeOffset.MinValue, false, false));
        Assert.False(BillingGate.Shows(true, now, BillingGate.SnoozeUntil(now), false, false));
        // The snooze ends exactly Snooze after it was set, and the warning shows again.
        Assert.True(BillingGate.Shows(true, now + BillingGate.Snooze, BillingGate.SnoozeUntil(now), false, false));
        // While the update gate is up, the billing warning is never shown.
        Assert.False(BillingGate.Shows(true, now, DateTimeOffset.MinValue, true, false));
        // A javascript: link is not accepted as a billing link.
        Assert.False(BillingGate.Safe("javascript:alert(1)"));
    }
}
