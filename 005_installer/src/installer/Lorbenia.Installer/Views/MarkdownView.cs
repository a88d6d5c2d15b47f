/*
 * Shows markdown as a StackPanel whose children are rebuilt whenever Source changes.
 * Markdown.Parse splits the text into blocks. Headings and paragraphs each become a TextBlock, and
 * list items become a two-column Grid with a marker. Within each text, Markdown.Spans yields runs
 * that are set semibold where emphasized. Style classes such as "h2", "body" and "muted" carry the
 * look.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using Lorbenia.Installer.Infrastructure;

namespace Lorbenia.Installer.Views;

/// <summary>
/// Renders the document type the applications ship with, as native
/// controls: headings, paragraphs, lists, emphasis.
/// </summary>
public sealed class MarkdownView : StackPanel
{
    public static readonly StyledProperty<string> SourceProperty =
        AvaloniaProperty.Register<MarkdownView, string>(nameof(Source));

    static MarkdownView()
    {
        // Registered once for the class, so every instance rebuilds on any Source change.
        SourceProperty.Changed.AddClassHandler<MarkdownView>(
            (view, _) => view.Rebuild());
    }

    public MarkdownView()
    {
        Spacing = 12;
    }

    public string Source
    {
        get => GetValue(SourceProperty);
        set => SetValue(SourceProperty, value);
    }

    private void Rebuild()
    {
        Children.Clear();
        // A null Source is treated as empty, leaving the panel with no children.
        foreach (var block in Markdown.Parse(Source ?? ""))
            Children.Add(Render(block));
    }

    /// <summary>
    /// Level 1 headings get "h2" and all other levels "h3"; a Number block with Index 3 gets the
    /// marker "3."; any other kind renders as a body paragraph.
    /// </summary>
    private static Control Render(Block block) => block.Kind switch
    {
        Kind.Heading => Text(block.Text,
            block.Level == 1 ? "h2" : "h3"),
        Kind.Bullet => Row("•", block.Text),
        Kind.Number => Row(block.Index + ".", block.Text),
        _ => Text(block.Text, "body"),
    };

    private static Control Row(string marker, string text)
    {
        // The marker sits in a fixed 24-unit column, and the text fills the rest.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("24,*"),
            Margin = new Thickness(4, 0, 0, 0),
        };
        grid.Children.Add(Text(marker, "body", "muted"));
        var line = Text(text, "body");
        Grid.SetColumn(line, 1);
        grid.Children.Add(line);
        return grid;
    }

    private static TextBlock Text(string text, params string[] classes)
    {
        var block = new TextBlock { Inlines = new InlineCollection() };
        foreach (var @class in classes)
            block.Classes.Add(@class);
        foreach (var (part, emphasized) in Markdown.Spans(text))
            block.Inlines.Add(new Run(part)
            {
                FontWeight = emphasized ? FontWeight.SemiBold
                    : FontWeight.Normal,
            });
        return block;
    }
}
