/*
 * Show posts onto the UI thread. There it appends a Toast, drops the oldest card once more than
 * three are present, and schedules the new card's own removal. Success and Error are shorthands
 * that set the tone, and Error also plays the error cue.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;

namespace Lorbenia.Desktop.Infrastructure;

public sealed record Toast(string Title, string Body, string Tone, string Tool = "")
{
    /// <summary>
    /// A toast with a non-empty Tool can open that tool.
    /// </summary>
    public bool Opens => Tool.Length > 0;
}

// Transient in-app cards shown over the UI, at most three at a time.
public sealed class Toasts
{
    public ObservableCollection<Toast> Items { get; } = [];

    public void Show(string title, string body = "", string tone = "info", string tool = "")
    {
        // Posting lets callers on any thread change Items, which the UI observes.
        Dispatcher.UIThread.Post(() =>
        {
            var toast = new Toast(title, body, tone, tool);
            Items.Add(toast);
            if (Items.Count > 3)
            {
                Items.RemoveAt(0);
            }
            // Danger toasts stay for 6 seconds and all other tones for 4.
            DispatcherTimer.RunOnce(() => Items.Remove(toast), TimeSpan.FromSeconds(tone == "danger" ? 6 : 4));
        });
    }

    public void Success(string title, string body = "") => Show(title, body, "success");
    public void Error(string title, string body = "")
    {
        Sounds.Play(Cue.Error);
        Show(title, body, "danger");
    }
}
