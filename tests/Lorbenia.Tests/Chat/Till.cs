using System.Reflection;
using Avalonia;
using Avalonia.Headless;
using Lorbenia.Core.Auth;
using Lorbenia.Desktop.Infrastructure;
using Lorbenia.Tests.Driver;
using Xunit;
using State = Lorbenia.Api.State;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(Lorbenia.Tests.Chat.HeadlessApp))]

namespace Lorbenia.Tests.Chat;

/// <summary>The Avalonia dispatcher the view models' timers and socket frames run on, without a screen.</summary>
public sealed class HeadlessApp : Application
{
    /// <summary>
    /// Avalonia's headless test attribute on the assembly builds the application through this
    /// method.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<HeadlessApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>The till's services as the program builds them, paired and signed in as the manager
/// against the API stand-in. The collection runs alone: the services are the program's statics.</summary>
public static class Till
{
    public static async Task<State> SignedIn()
    {
        var state = await ApiStandIn.Start();
        Services.Init();
        // Session is replaced through reflection with one on a fresh temporary device store. Each
        // test then pairs from nothing instead of reusing a stored pairing.
        typeof(Services).GetProperty(nameof(Services.Session))!.SetValue(null,
            new Session(Services.Api, new DeviceStore(Directory.CreateTempSubdirectory().FullName)));
        Services.Session.Start();
        await Services.Session.PairWithCode("ABCD2345", "terminal");
        await Services.Session.LoginPin("654321");
        return state;
    }

    /// <summary>Waits for what the stand-in and its sockets do in their own time.</summary>
    public static async Task Until(Func<bool> done, int seconds = 10)
    {
        // Polls every 50 ms, so seconds × 20 tries fill the given time. The last check fails the
        // test if the condition never came true.
        for (var i = 0; i < seconds * 20 && !done(); i++) await Task.Delay(50);
        Assert.True(done());
    }

    /// <summary>Whether a socket the view model keeps is open.</summary>
    public static bool Live(object owner) =>
        owner.GetType().GetField("socket", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner) is ChatSocket { Live: true };
}

/// <summary>
/// The services are process-wide statics, so till tests must never run side by side.
/// </summary>
[CollectionDefinition("till", DisableParallelization = true)]
public sealed class TillCollection;
