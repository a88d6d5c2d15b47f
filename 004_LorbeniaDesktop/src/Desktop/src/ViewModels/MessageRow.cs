using System;
using System.Collections.Generic;
using System.Globalization;

namespace Lorbenia.Desktop.ViewModels;

using CommunityToolkit.Mvvm.ComponentModel;
using Lorbenia.Core.Chat;
using Lorbenia.Core.Text;
using Lorbenia.Desktop.Infrastructure;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;

// One row of the chat list.
public sealed partial class MessageRow(ChatMessage message, bool pending = false)
    : ObservableObject
{
    /// <summary>
    /// Settle swaps the whole message, so every value derived from it is re-announced here, or
    /// bound views would keep the old copy's text and flags.
    /// </summary>
    [ObservableProperty,
     NotifyPropertyChangedFor(nameof(Id), nameof(ClientRef), nameof(Mine), nameof(ShowStatus),
                              nameof(ShowName), nameof(Staff), nameof(Bot), nameof(Mark),
                              nameof(HasBody), nameof(Body), nameof(ShowImage), nameof(ShowCard),
                              nameof(ShowVoice), nameof(VoiceTime), nameof(HasArticles),
                              nameof(Articles), nameof(Time), nameof(Name),
                              nameof(CardName), nameof(CardInfo), nameof(CardIcon))]
    private ChatMessage message = message;
    /// <summary>
    /// ShowVoice reads Pending, so an audio message shows as a card while it uploads and switches
    /// to the voice control once it settles.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Mark), nameof(Mine), nameof(ReceiptText), nameof(CanRetry), nameof(ShowVoice), nameof(ShowCard))]
    private bool pending = pending;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ReceiptText), nameof(CanRetry), nameof(ShowStatus))]
    private bool failed;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ReceiptText))]
    private Receipt receipt;
    // Whether the choice card shows depends on more than the message.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasChoices))]
    private bool choicesActive;
    /// <summary>
    /// ShowCard is the complement of ShowImage, so a thumbnail that arrives late must refresh both
    /// and move the image from card to inline.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowImage), nameof(ShowCard))]
    private Bitmap? thumb;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasReplies))]
    private bool repliesActive;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowStatus))]
    private bool lastMine;
    [ObservableProperty] private bool opening;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(VoiceIcon), nameof(VoiceTime))]
    private bool playing;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(VoiceTime))]
    private long position;
    [ObservableProperty] private double voiceProgress;

    [ObservableProperty,
     NotifyPropertyChangedFor(nameof(Head), nameof(Tail), nameof(ShowStamp), nameof(Gap),
                              nameof(ShowName))]
    private Slot slot = new(true, true, false);

    public string Id => Message.Id;
    public string ClientRef => Message.ClientRef;
    public bool Mine => Message.Mine;
    public bool Staff => Message.Staff;
    public bool Bot => Message.Author == "bot";
    public bool Mark => Message.Mark;
    public string Body => Message.Body;
    public bool HasBody => Message.Body.Length > 0;
    public string Name => Message.AuthorName;
    /// <summary>
    /// MinValue marks a message with no time, which shows blank.
    /// </summary>
    public string Time => Message.At == DateTimeOffset.MinValue
        ? "" : Fmt.Stamp(Message.At.ToString("o", CultureInfo.InvariantCulture));

    /// <summary>
    /// Shared by all rows and keyed by file key, so the same image in several rows is decoded only
    /// once. Nothing here removes entries.
    /// </summary>
    private static readonly Dictionary<string, Bitmap> thumbs = new();

    private bool IsImage => Message.Kind == "image" && Message.File != null;
    public bool ShowImage => IsImage && Thumb != null;
    // Anything with a name that isn't inline media shows a card: image still downloading,
    // unknown kind, whatever arrived. So nothing goes missing.
    public bool ShowCard => Message.File != null && !ShowImage && !ShowVoice;
    // A voice note is not a card any more: it is its own control, with the duration where
    // the card put its size. It cannot start while still uploading, since there is no key.
    public bool ShowVoice => Message.Kind == "audio" && Message.File?.Key is { Length: > 0 } && !Pending;

    // The clock shows the position while playing, and the length is what is shown at rest.
    public string VoiceTime => Voice.Clock(Position > 0 || Playing
        ? Position : Message.File?.Duration ?? 0);
    public Geometry VoiceIcon => (Geometry)Application.Current!
        .FindResource(Playing ? "Icon.Pause" : "Icon.Play")!;

    public string CardName => Message.File?.Name ?? "";
    // Duration matters for video and audio.
    public string CardInfo
    {
        get
        {
            var card = Message.File;
            if (card == null) return "";
            return (card.Duration > 0 ? Voice.Clock(card.Duration) + "  " : "")
                + Rules.Size(card.Size);
        }
    }
    public Geometry CardIcon => (Geometry)Application.Current!
        .FindResource(Message.Kind == "audio" || Message.Kind == "video" ? "Icon.Play" : "Icon.File")!;
    public bool HasReplies => RepliesActive && Message.Quickies.Count > 0;
    public IReadOnlyList<string> Replies => Message.Quickies;
    public bool HasChoices => ChoicesActive && Message.Suggestions.Count > 0;
    public IReadOnlyList<Suggestion> Choices => Message.Suggestions;
    public bool HasArticles => Message.Articles.Count > 0;
    public IReadOnlyList<Article> Articles => Message.Articles;
    public bool ShowStamp => Slot.Stamp;
    /// <summary>
    /// A stamp gap (4) wins over a group head (8). Rows inside a group sit 1 apart.
    /// </summary>
    public Thickness Gap => new(0, Slot.Stamp ? 4 : Slot.Head ? 8 : 1, 0, 0);
    public bool ShowName => !Mine && Slot.Head;
    public bool ShowStatus => Mine && (LastMine || Failed);
    public bool CanRetry => Failed;
    public bool Head => Slot.Head;
    public bool Tail => Slot.Tail;
    /// <summary>
    /// Failed outranks Pending, which outranks Read. Other people's messages show no receipt.
    /// </summary>
    public string ReceiptText => Mine
        ? L.T("chat.receipt." + (Failed ? "failed" : Pending ? "sending" : Receipt == Receipt.Read ? "read" : "sent"))
        : "";

    // An image is fetched once per key and kept; one that cannot be read leaves its card showing.
    public async Task LoadThumb(ChatClient client)
    {
        // IsImage has already checked File, so the null-forgiving access holds. An empty or
        // missing key means nothing to fetch yet.
        if (!IsImage || Thumb != null || Message.File!.Key is not { Length: > 0 } key) return;
        if (thumbs.TryGetValue(key, out var known)) { Thumb = known; return; }
        try
        {
            using var stream = new System.IO.MemoryStream();
            await client.Fetch(key, stream);
            // Rewind after the fetch has written, or decoding would start at the end of the
            // stream.
            stream.Position = 0;
            // Cached only after a successful decode, so a failed fetch is tried again on the next
            // call.
            Thumb = thumbs[key] = Bitmap.DecodeToWidth(stream, 480);
        }
        catch (Exception) { }
    }

    // The message came back from the server, so the local copy steps aside.
    public void Settle(ChatMessage next)
    { Message = next; Pending = false; Failed = false; }
}
