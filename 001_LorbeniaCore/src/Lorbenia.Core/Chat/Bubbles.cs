namespace Lorbenia.Core.Chat;

// Which chat messages stack into one bubble, and when a timestamp is worth a line of space.
//
// Grouping uses both the author id and the author name: id match alone would merge a renamed
// sender; name alone would merge two different staff with the same name. Mine merges by side.

// All flags false in the default value, so a placeholder cell never looks like a bubble chain head.
public readonly record struct Slot(bool Head, bool Tail, bool Stamp);

public static class Bubbles
{
    // One burst of talk from one person. Messages closer than Together stack; a gap of Apart or
    // more earns a timestamp.
    public static readonly TimeSpan Together = TimeSpan.FromMinutes(3);
    public static readonly TimeSpan Apart = TimeSpan.FromMinutes(15);

    /// <summary>
    /// a must be the earlier row. Your own rows join whatever author they carry. The gap must be
    /// strictly under Together, so rows 2:59 apart join and rows 3:00 apart start a new bubble.
    /// </summary>
    public static bool Joined(ChatMessage a, ChatMessage b)
        => !a.Mark && !b.Mark && a.Mine == b.Mine
           && (a.Mine || (a.Author == b.Author && a.AuthorName == b.AuthorName))
           && b.At - a.At < Together;

    // Head / tail / stamp per row. A row with `Mark` joins nothing, so it is always its own head
    // and tail, and it never gets a stamp.
    public static Slot[] Slots(IReadOnlyList<ChatMessage> log)
    {
        var slots = new Slot[log.Count];
        for (var i = 0; i < log.Count; i++)
        {
            var head = i == 0 || !Joined(log[i - 1], log[i]);
            var tail = i == log.Count - 1 || !Joined(log[i], log[i + 1]);
            // This compares with the row just above, even when that row is a Mark. A gap from 3 up
            // to 15 minutes starts a new bubble without a stamp, and a gap of 15:00 or more gets
            // one.
            var stamp = !log[i].Mark && (i == 0 || log[i].At - log[i - 1].At >= Apart);
            slots[i] = new(head, tail, stamp);
        }
        return slots;
    }

    // The row whose quick replies are shown: the newest row, only when it is inbound and has any.
    public static int Chips(IReadOnlyList<ChatMessage> log) =>
        log.Count > 0 && !log[^1].Mine && log[^1].Quickies.Count > 0 ? log.Count - 1 : -1;

    // Index of your own last reply, or -1.
    public static int LastMine(IReadOnlyList<ChatMessage> log) =>
        Enumerable.Range(0, log.Count).LastOrDefault(i => log[i].Mine, -1);
}
