/*
 * Turns a small Markdown subset into flat blocks and bold or plain text runs for display. Parse
 * walks the lines and buffers plain text into a paragraph. A blank line, or any heading, bullet or
 * numbered line, flushes that paragraph as one space-joined block.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Lorbenia.Installer.Infrastructure;

public static partial class Markdown
{
    public static List<Block> Parse(string source)
    {
        var blocks = new List<Block>();
        var paragraph = new List<string>();
        void Flush()
        {
            if (paragraph.Count > 0) blocks.Add(new Block(Kind.Paragraph, string.Join(' ', paragraph)));
            paragraph.Clear();
        }

        foreach (var raw in source.Replace("\r", "").Split('\n'))
        {
            // Blockquote markers are stripped, so quoted text is parsed like ordinary text.
            var line = raw.Trim().TrimStart('>').Trim();
            // Drops callout tags such as [!NOTE] and table separator rows.
            if (Skip().IsMatch(line)) continue;
            // Table rows become bullets, so "| a | b |" turns into the bullet "a; b".
            if (line.StartsWith('|')) line = "- " + string.Join("; ", line.Trim('|').Split('|').Select(c => c.Trim()));
            if (line.Length == 0) { Flush(); continue; }
            if (Heading().Match(line) is { Success: true } h) { Flush(); blocks.Add(new Block(Kind.Heading, h.Groups[2].Value, Level: h.Groups[1].Length)); continue; }
            if (Bullet().Match(line) is { Success: true } b) { Flush(); blocks.Add(new Block(Kind.Bullet, b.Groups[1].Value)); continue; }
            if (Number().Match(line) is { Success: true } n) { Flush(); blocks.Add(new Block(Kind.Number, n.Groups[2].Value, Index: int.Parse(n.Groups[1].Value))); continue; }
            paragraph.Add(line);
        }
        Flush();
        return blocks;
    }

    public static IEnumerable<(string Text, bool Bold)> Spans(string text)
    {
        // Links collapse to their labels, and underline tags and single asterisks are removed.
        // Splitting on "**" then leaves bold text at odd indices, so "a **b** c" yields "a ", bold
        // "b", " c".
        var parts = Inline().Replace(text, m => m.Groups[1].Value).Split("**");
        for (var i = 0; i < parts.Length; i++)
            if (parts[i].Length > 0) yield return (parts[i], i % 2 == 1);
    }

    [GeneratedRegex(@"^(#{1,3})\s+(.*)$")] private static partial Regex Heading();
    [GeneratedRegex(@"^[-*]\s+(.*)$")] private static partial Regex Bullet();
    [GeneratedRegex(@"^(\d+)\.\s+(.*)$")] private static partial Regex Number();
    [GeneratedRegex(@"^\[!\w+\]$|^\|?[\s:|-]+\|[\s:|-]*$")] private static partial Regex Skip();
    // linked label keeps its name, raw url and html tags and single asterisk both go, double stays
    [GeneratedRegex(@"\[([^\]]+)\]\([^)]+\)|</?u>|(?<!\*)\*(?!\*)")] private static partial Regex Inline();
}
