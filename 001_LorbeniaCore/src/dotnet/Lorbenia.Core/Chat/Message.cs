/*
 * Holds string constants for chat statuses and message kinds, and a Receipt enum of four states
 * from Sending to Read.
 */
namespace Lorbenia.Core.Chat;
public static class ChatStatus { public const string Bot = "bot", Waiting = "waiting", Open = "open", Resolved = "resolved"; }
public static class ChatKind
{
    public const string Text = "text", Image = "image", Video = "video",
        Audio = "audio", File = "file", System = "system",
        Buttons = "buttons", Articles = "articles";
}
public enum Receipt { Sending, Failed, Sent, Read }
