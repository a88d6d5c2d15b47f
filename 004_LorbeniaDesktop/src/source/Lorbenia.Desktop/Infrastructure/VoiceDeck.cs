using System;
using Avalonia.Threading;
using Windows.Foundation;
using Windows.Media.Core;
using Windows.Media.Playback;

namespace Lorbenia.Desktop.Infrastructure;

/// <summary>Local voice-note playback through the OS media stack. MediaEnded and MediaFailed arrive on a thread pool thread, so they are marshalled back to Avalonia before touching anything.</summary>
public sealed class VoiceDeck : IDisposable
{
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(200) };
    private MediaPlayer? player;

    /// <summary>(position ms, duration ms), every 200ms while a clip is loaded.</summary>
    public event Action<long, long>? Moved;
    /// <summary>The clip played out — the controls hide.</summary>
    public event Action? Ended;
    /// <summary>The engine could not open the file; the caller says so instead of a silent no-op.</summary>
    public event Action? Failed;

    public VoiceDeck() => timer.Tick += (_, _) => Report();

    public bool Playing => player?.PlaybackSession.PlaybackState == MediaPlaybackState.Playing;

    public void Play(string path)
    {
        // Stops the timer and disposes the previous player, so only one player exists at a time.
        Release();
        var created = new MediaPlayer { AutoPlay = true };
        created.MediaEnded += (_, _) => Dispatcher.UIThread.Post(() => { timer.Stop(); Ended?.Invoke(); });
        created.MediaFailed += (_, _) => Dispatcher.UIThread.Post(() => { timer.Stop(); Failed?.Invoke(); });
        player = created;
        // The path must be absolute; a relative string makes the Uri constructor throw.
        var uri = new Uri(path);
        created.Source = MediaSource.CreateFromUri(uri);
        timer.Start();
    }

    public void Pause()
    {
        player?.Pause();
        timer.Stop();
    }

    public void Resume()
    {
        player?.Play();
        timer.Start();
    }

    public void Dispose() => Release();

    private void Report()
    {
        var session = player?.PlaybackSession;
        if (session is null) return;
        // Both values are truncated to whole milliseconds.
        Moved?.Invoke((long)session.Position.TotalMilliseconds, (long)session.NaturalDuration.TotalMilliseconds);
    }

    private void Release()
    {
        timer.Stop();
        // Disposing the player here raises neither Ended nor Failed through this class.
        player?.Dispose();
        player = null;
    }
}
