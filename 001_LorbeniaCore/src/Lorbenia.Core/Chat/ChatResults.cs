namespace Lorbenia.Core.Chat;

/// The conversation list: a page of conversations plus the unread total.
public sealed record Listing(IReadOnlyList<Conversation> Conversations, int Total, int Unread, ChatConfig Config);

/// An opened conversation with its messages and whether there are more to page.
public sealed record Opened(Conversation Conversation, IReadOnlyList<ChatMessage> Messages, bool HasMore, ChatConfig Config);

/// Result of sending: the user message and the extra replies.
public sealed record Sent(ChatMessage Message, IReadOnlyList<ChatMessage> Extra, Conversation Conversation, bool Duplicate);

/// A web search hit.
public sealed record Hit(string Title, string Url, string Snippet);

/// A fetched page rendered to markdown.
public sealed record Doc(string Title, string Url, string Markdown);
