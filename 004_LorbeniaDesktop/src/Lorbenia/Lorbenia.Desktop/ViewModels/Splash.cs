using System;
using Avalonia.Threading;
using static Lorbenia.Desktop.Infrastructure.Services;

namespace Lorbenia.Desktop.ViewModels;

/// <summary>Launch screen that hands over after a short delay.</summary>
public sealed class SplashViewModel : ViewModelBase
{
    /// <summary>
    /// Three parts, e.g. "v1.4.2". If there is no version, the text is just "v".
    /// </summary>
    public string Version { get; } = "v" + typeof(SplashViewModel).Assembly.GetName().Version?.ToString(3);

    /// <summary>Whether motion is on, which lengthens the splash.</summary>
    public bool Motion { get; } = !Settings.Enabled("reduced_motion");

    /// <summary>
    /// Runs done once after 1900 ms with motion, 500 ms without.
    /// </summary>
    public SplashViewModel(Action done) => DispatcherTimer.RunOnce(done, TimeSpan.FromMilliseconds(Motion ? 1900 : 500));
}
