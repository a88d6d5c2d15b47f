using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace Lorbenia.Core.Chat;

public enum Picked { Refused, Image, File, Video, Audio }

/// <summary>The verdict on one chosen file.</summary>
public sealed record Pick(Picked Kind, string Refusal, string Detail = "");

/// <summary>Limits, extensions and type rules.</summary>
public static class Rules
{
    public const long MaxImage = 20 * 1024 * 1024;
    public const long MaxFile = 50 * 1024 * 1024;
    public const long MaxVideo = 95 * 1024 * 1024;
    public const long MaxAudio = 10 * 1024 * 1024;
    public const int MaxBody = 4000;
    public const int KeepDays = 365;

    private static readonly HashSet<string> images = new() { ".png", ".jpg", ".jpeg", ".gif", ".webp" };
    private static readonly HashSet<string> videos = new() { ".mp4", ".mov", ".webm" };
    private static readonly HashSet<string> audios = new() { ".mp3", ".wav", ".m4a", ".ogg" };
    private static readonly HashSet<string> files = new()
    {
        ".pdf", ".zip", ".docx", ".xlsx", ".pptx", ".odt", ".ods", ".odp",
        ".doc", ".xls", ".ppt", ".csv", ".txt", ".log",
    };

    /// <summary>Which kind a file is, given its name and size.</summary>
    public static Pick Check(string name, long size)
    {
        // A null name is treated as empty. The extension is lowercased, so ".PNG" matches, and a
        // name with no extension is refused.
        var e = Path.GetExtension(name ?? "").ToLowerInvariant();
        var kind = images.Contains(e) ? Picked.Image
            : videos.Contains(e) ? Picked.Video
            : audios.Contains(e) ? Picked.Audio
            : files.Contains(e) ? Picked.File
            : Picked.Refused;

        // Type is checked before size, so an empty file of an unknown type reports the type. The
        // detail is the extension, or the whole name when it has none.
        if (kind == Picked.Refused) return new Pick(kind, "chat.refuse.type", e.Length > 0 ? e : name ?? "");
        if (size <= 0) return new Pick(Picked.Refused, "chat.refuse.empty");

        var max = kind switch
        {
            Picked.Image => MaxImage,
            Picked.Video => MaxVideo,
            Picked.Audio => MaxAudio,
            _ => MaxFile,
        };
        // The detail is the limit in whole megabytes: 95 * 1024 * 1024 >> 20 gives "95".
        if (size > max) return new Pick(Picked.Refused, "chat.refuse.size", (max >> 20).ToString(System.Globalization.CultureInfo.InvariantCulture));
        return new Pick(kind, "");
    }

    public static bool Opens(string name)
    {
        // Uses the same four lists as Check but ignores size.
        var e = Path.GetExtension(name).ToLowerInvariant();
        return images.Contains(e) || videos.Contains(e) || audios.Contains(e) || files.Contains(e);
    }

    /// <summary>What to say in a preview when a message has no body.</summary>
    public static string KindWord(Picked kind) => kind switch
    {
        Picked.Image => "image",
        Picked.Video => "video",
        Picked.Audio => "audio",
        _ => "file",
    };

    public static Receipt Mark(ChatMessage message, Conversation conversation, bool pending, bool failed)
    {
        if (failed) return Receipt.Failed;
        if (pending) return Receipt.Sending;
        // Failed outranks pending. Read needs staff to have read at or after the message time,
        // otherwise it is Sent.
        return conversation.StaffReadAt is { } seen && seen >= message.At ? Receipt.Read : Receipt.Sent;
    }

    /// <summary>The line above the transcript.</summary>
    public static string Title(Conversation c, string topicLabel, string fallback)
        => c.Subject.Length > 0 ? c.Subject : topicLabel.Length > 0 ? topicLabel : fallback;

    /// <summary>Bytes as the conversations directory shows them.</summary>
    public static string Size(long bytes) => bytes switch
    {
        >= 1024 * 1024 => (bytes / 1048576.0).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " MB",
        >= 1024 => (bytes / 1024.0).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " KB",
        _ => bytes + " B",
    };

    /// <summary>The app, version, screen, device and locale of the sender.</summary>
    public static JsonObject Context(string screen, string version, string device, string plan, string locale)
    {
        var context = new JsonObject
        {
            ["app"] = "desktop",
            ["version"] = version,
            ["page"] = screen,
            ["device"] = device,
            ["locale"] = locale,
        };
        // The plan accompanies the message only when it is known.
        if (plan.Length > 0) context["plan"] = plan;
        return context;
    }

    /// <summary>Screens on which the chat cannot be reached.</summary>
    private static readonly string[] focus = { "pos", "tables", "kitchen", "customer", "lock", "payment" };

    /// <summary>
    /// A locked window is never reachable. Screen names must match the list exactly.
    /// </summary>
    public static bool Reachable(string screen, bool locked) => !locked && !focus.Contains(screen);

    /// <summary>
    /// Minutes are not capped: 125 gives "2:05" and 3600 gives "60:00".
    /// </summary>
    public static string Clock(int seconds)
        => (seconds / 60).ToString(System.Globalization.CultureInfo.InvariantCulture) + ":"
           + (seconds % 60).ToString("00", System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>
/// When this window announces it is writing.
/// </summary>
public sealed class TypingSender
{
    public static readonly TimeSpan Beat = TimeSpan.FromSeconds(3);
    public static readonly TimeSpan Idle = TimeSpan.FromSeconds(5);

    private readonly Action<string> send;
    private DateTime lastKey;
    private DateTime lastSent;
    public bool Active { get; private set; }

    public TypingSender(Action<string> send)
    {
        this.send = send;
    }

    /// <summary>A character in the composer. An emptied one ends it.</summary>
    public void Keystroke(DateTime at, bool empty)
    {
        if (empty) { Stop(); return; }
        lastKey = at;
        // Later keystrokes only refresh lastKey; Tick sends the beats.
        if (Active) return;

        Active = true;
        lastSent = at;          // the start counts, so the beat is not twice at once
        send("start");
    }

    /// <summary>Once a second. A quiet composer turns the indicator off.</summary>
    public void Tick(DateTime at)
    {
        if (!Active) return;
        // Idle is checked before the beat, so a composer quiet for 5 s stops instead of beating
        // again.
        if (at - lastKey >= Idle) { Stop(); return; }
        if (at - lastSent < Beat) return;
        lastSent = at;
        send("beat");
    }

    /// <summary>Sent and torn down. Blanking the composer ends it too.</summary>
    public void Stop()
    {
        // The guard means "stop" goes out once, and only after a "start".
        if (!Active) return;
        Active = false;
        send("stop");
    }
}

/// <summary>
/// Who is writing in a conversation that is on screen: the last beat heard, kept six seconds.
/// </summary>
public sealed class TypingReceiver
{
    /// <summary>
    /// Six seconds is longer than the 3 s beat, so one lost beat does not drop a name.
    /// </summary>
    public static readonly TimeSpan Expiry = TimeSpan.FromSeconds(6);
    private readonly Dictionary<string, (string Name, DateTime Until)> heard = new();

    public void Hear(string who, string name, string state, DateTime at)
    {
        if (state == "stop") { heard.Remove(who); return; }
        // Each beat pushes the expiry out again. Any state other than "stop" counts as writing.
        heard[who] = (name, at + Expiry);
    }

    /// <summary>The names still heard, without the ones that went quiet on their own.</summary>
    public IReadOnlyList<string> Names(DateTime at)
    {
        // The keys are copied with ToList first, because removing from a Dictionary while
        // enumerating it throws.
        foreach (var gone in heard.Where(h => h.Value.Until <= at).Select(h => h.Key).ToList())
            heard.Remove(gone);

        var names = new List<string>();
        // Two writers with the same name show once.
        names.AddRange(heard.Values.Select(v => v.Name).Distinct());
        return names.AsReadOnly();
    }

    public void Clear() => heard.Clear();
}
