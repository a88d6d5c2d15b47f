using Avalonia.Headless.XUnit;
using Lorbenia.Core.Chat;
using Lorbenia.Core.Settings;
using Lorbenia.Core.Text;
using Lorbenia.Desktop.Infrastructure;
using Lorbenia.Desktop.ViewModels;
using Xunit;

namespace Lorbenia.Tests.Chat;

/// <summary>The support chat as the workspace opens it (ChatViewModel on the "home" screen), against the
/// API stand-in and its desk.</summary>
[Collection("till")]
public class ChatTests
{
    static async Task<ChatViewModel> Opened()
    {
        await Till.SignedIn();
        // The delegate reports "home" as the current screen.
        var chat = new ChatViewModel(() => "home");
        chat.Update(true);
        chat.OpenMenuCommand.Execute(null);
        await Till.Until(() => Till.Live(chat));
        return chat;
    }

    /// <summary>
    /// The first send creates the conversation, so Conversation is set afterwards.
    /// </summary>
    static async Task<ThreadViewModel> Begun(ChatViewModel chat, string text)
    {
        chat.NewConversationCommand.Execute(null);
        var thread = chat.Thread!;
        thread.Text = text;
        await thread.SendCommand.ExecuteAsync(null);
        Assert.NotNull(thread.Conversation);
        return thread;
    }

    [AvaloniaFact]
    public async Task A_first_message_starts_a_conversation_that_the_desk_reads_types_and_answers()
    {
        using var chat = await Opened();
        var thread = await Begun(chat, "The receipt printer prints nothing");

        Assert.Contains(thread.Rows, r => r.Mine && r.Body == "The receipt printer prints nothing");
        // The desk shows typing, answers with articles, marks my message read, then stops typing.
        await Till.Until(() => thread.HasTyping);
        await Till.Until(() => thread.Rows.Any(r => r.HasArticles));
        var mine = thread.Rows.Last(r => r.Mine);
        Assert.Equal(Receipt.Read, mine.Receipt);
        await Till.Until(() => !thread.HasTyping);

        // Closing the thread returns to the list, which must now hold the new conversation.
        chat.CloseThread();
        await Till.Until(() => chat.Conversations.Any(c => c.Conversation.Id == thread.Conversation!.Id));
    }

    [AvaloniaFact]
    public async Task A_topic_starts_a_conversation_and_the_list_counts_what_is_unread()
    {
        using var chat = await Opened();
        chat.NewConversationCommand.Execute(null);
        var thread = chat.Thread!;
        var topic = Assert.Single(thread.Starters, s => s.Id == "hardware");
        await thread.ChooseCommand.ExecuteAsync(topic);

        Assert.Equal("hardware", thread.Conversation!.Topic);
        Assert.Contains("printers and devices", thread.Rows[0].Body);
        chat.CloseThread();
        // The desk's reply leaves the conversation unread in the list.
        await Till.Until(() => chat.Conversations.Any(c => c.Conversation.Id == thread.Conversation.Id && c.Unread));
        Assert.True(chat.HasUnread);
        Assert.Equal("Printers and devices", chat.Conversations.First(c => c.Conversation.Id == thread.Conversation.Id).Title);
    }

    [AvaloniaFact]
    public async Task An_open_conversation_pages_its_older_messages()
    {
        using var chat = await Opened();
        var client = new ChatClient(Services.Api);
        // 55 messages are sent directly through the client, more than one page. RetryCommand then
        // reloads the list so the conversation shows.
        var (made, _) = await client.Create("sales", "", Rules.Context("home", "1.0.0", "test", "", "en"));
        for (var i = 0; i < 55; i++) await client.Send(made.Id, $"note {i}", null!, $"ref{i}", "");
        await chat.RetryCommand.ExecuteAsync(null);

        chat.OpenConversationCommand.Execute(chat.Conversations.First(c => c.Conversation.Id == made.Id));
        var thread = chat.Thread!;
        await Till.Until(() => !thread.Loading && thread.Rows.Count > 0);
        Assert.True(thread.Rows.Count >= 50);
        Assert.True(thread.HasMore);

        await thread.LoadOlderCommand.ExecuteAsync(null);
        Assert.False(thread.HasMore);
        // After the last page, the oldest row is the buttons message, ahead of note 0.
        Assert.Equal("buttons", thread.Rows[0].Message.Kind);
        Assert.Equal("note 0", thread.Rows[1].Body);
    }

    [AvaloniaFact]
    public async Task A_quick_reply_is_sent_and_a_send_that_fails_can_be_tried_again()
    {
        using var chat = await Opened();
        var thread = await Begun(chat, "how do I void a sale");
        await Till.Until(() => thread.Rows.Any(r => r.HasReplies));
        var reply = thread.Rows.First(r => r.HasReplies).Replies[0];

        // Picking the quick reply resolves the conversation.
        await thread.QuickCommand.ExecuteAsync(reply);
        Assert.Contains(thread.Rows, r => r.Mine && r.Body == reply && !r.Pending);
        await Till.Until(() => thread.Resolved);

        // A resolved conversation takes nothing more: the row stays, marked, and trying again fails the same way.
        thread.Text = "one more thing";
        await thread.SendCommand.ExecuteAsync(null);
        var failed = thread.Rows.Last();
        Assert.True(failed.Failed);
        Assert.True(thread.HasNotice);
        // Trying again fails the same way. The row stays retryable, and no second copy appears.
        await thread.RetryCommand.ExecuteAsync(failed);
        Assert.True(failed.CanRetry);
        Assert.Single(thread.Rows, r => r.Body == "one more thing");
    }

    [AvaloniaFact]
    public async Task A_dropped_file_is_sent_and_opened_and_a_file_too_large_is_refused()
    {
        using var chat = await Opened();
        var folder = Directory.CreateTempSubdirectory().FullName;
        var note = Path.Combine(folder, "till-log.txt");
        await File.WriteAllTextAsync(note, "printer offline at 09:12");
        var big = Path.Combine(folder, "scan.pdf");
        // The file is one byte over Rules.MaxFile, so the drop is refused.
        await using (var file = File.Create(big)) file.SetLength(Rules.MaxFile + 1);

        await chat.Drop([note]);
        var thread = chat.Thread!;
        var sent = Assert.Single(thread.Rows, r => r.Message.File is { Key.Length: > 0 });
        Assert.Equal("till-log.txt", sent.CardName);

        await chat.Drop([big]);
        Assert.Equal(L.T("chat.refuse.size", "50"), thread.Notice);
        Assert.Single(thread.Rows, r => r.Message.File is not null);

        // Opening fetches the file with a ticket into the machine's chat folder, then hands it to the shell.
        await thread.OpenFileCommand.ExecuteAsync(sent);
        // The file is looked up by name in any subfolder of the chat folder.
        var kept = Directory.GetFiles(Path.Combine(LocalSettings.Directory, "chat"), "till-log.txt", SearchOption.AllDirectories);
        Assert.Contains(kept, k => File.ReadAllText(k) == "printer offline at 09:12");
    }

    [AvaloniaFact]
    public async Task A_person_takes_over_resolves_the_chat_which_is_rated_and_its_transcript_mailed()
    {
        using var chat = await Opened();
        var thread = await Begun(chat, "my invoice looks wrong");
        await Till.Until(() => thread.ShowHuman);

        await thread.AskHumanCommand.ExecuteAsync(null);
        // Asking for a person leaves the conversation waiting until someone joins, then it is
        // open.
        Assert.Equal("waiting", thread.Conversation!.Status);
        await Till.Until(() => thread.Conversation!.Status == "open");
        Assert.Equal(L.T("chat.agents.online"), thread.Agents);
        await Till.Until(() => thread.Rows.Any(r => r.Staff && r.Name == "Rina"));

        thread.Text = "All clear now, thank you";
        await thread.SendCommand.ExecuteAsync(null);
        await Till.Until(() => thread.ShowRating);
        thread.SetStarsCommand.Execute("4");
        thread.Comment = "Quick help";
        await thread.RateCommand.ExecuteAsync(null);
        Assert.True(thread.Rated);
        Assert.Equal(4, thread.Stars);

        await thread.TranscriptCommand.ExecuteAsync(null);
        // No notice after the transcript request means it succeeded.
        Assert.False(thread.HasNotice);
    }

    [AvaloniaFact]
    public async Task The_help_is_searched_and_an_article_read()
    {
        using var chat = await Opened();
        chat.HelpQuery = "printer";
        await chat.SearchFromHomeCommand.ExecuteAsync(null);

        Assert.True(chat.IsHelpTab);
        var hit = Assert.Single(chat.HelpHits);
        chat.OpenArticleCommand.Execute(hit);
        await Till.Until(() => chat.Article is { Ready: true });
        Assert.Equal("Connect a receipt printer", chat.Article!.Title);
        Assert.Contains(chat.Article.Pieces, p => p.Heading);
        Assert.Contains(chat.Article.Pieces, p => p.Shown.StartsWith("•", StringComparison.Ordinal));

        chat.HelpQuery = "zebra crossing";
        await chat.SearchHelpCommand.ExecuteAsync(null);
        Assert.True(chat.NoHelpHits);
    }
}
