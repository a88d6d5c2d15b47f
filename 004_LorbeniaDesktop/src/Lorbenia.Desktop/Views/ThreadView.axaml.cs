/*
 * Builds the whole chat-thread screen in code rather than from markup, and binds every part by
 * path name to whatever data context the view gets. InitializeLayout stacks three rows (header,
 * scrolling transcript, footer) and lays an overlay over them. Each section comes from its own
 * builder method, and the small helpers at the end make icon buttons, localized text and
 * danger-coloured brushes for them. The builders that create looked-up controls register them in
 * one shared NameScope, which is attached to the view and completed only after all builders have
 * run.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Lorbenia.Core.Chat;
using Lorbenia.Desktop.Infrastructure;
using Lorbenia.Desktop.ViewModels;

namespace Lorbenia.Desktop.Views;

public partial class ThreadView : UserControl
{
    public ThreadView() => InitializeLayout();

    /// <summary>
    /// Registration and completion order matters here: the transcript and footer builders register
    /// their named controls into names, so NameScope.Complete must come after both of them have
    /// run.
    /// </summary>
    private void InitializeLayout()
    {
        var names = new NameScope();

        // The outer Panel lets the overlay share the grid's space. As a later child it draws on
        // top of the layout whenever the Reader binding gives it content.
        var root = new Panel();
        Content = root;

        // Row order fixes where each part goes: header in row 0 by default, the scroller in row 1
        // (set in BuildTranscript), and the footer in row 2 (set in BuildFooter). The star row
        // lets the transcript take all the height the other two leave.
        var layout = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
        root.Children.Add(layout);
        layout.Children.Add(BuildHeader());
        layout.Children.Add(BuildTranscript(names));
        layout.Children.Add(BuildFooter(names));

        var overlay = new ContentControl();
        overlay.Bind(ContentProperty, new Binding("Reader"));
        root.Children.Add(overlay);

        NameScope.SetNameScope(this, names);
        names.Complete();
    }

    /// <summary>
    /// Columns are back button, titles, transcript button, close button. Only the titles column is
    /// star-sized, so a long title is cut with an ellipsis instead of pushing the buttons off the
    /// edge.
    /// </summary>
    private Grid BuildHeader()
    {
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
            Margin = new Thickness(8, 10, 8, 6)
        };

        // The same localized key feeds both the tooltip and the accessible name, because an
        // icon-only button has no text of its own.
        var back = IconButton("Icon.ChevronLeft", 14, "ghost", "icon");
        back.Bind(Button.CommandProperty, new Binding("BackCommand"));
        Localize(back, ToolTip.TipProperty, "chat.tip.back");
        Localize(back, AutomationProperties.NameProperty, "chat.tip.back");
        header.Children.Add(back);

        var titles = new StackPanel
        {
            Spacing = 1,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 4, 0)
        };
        Grid.SetColumn(titles, 1);

        var title = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        title.Classes.Add("strong");
        title.Classes.Add("trim");
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        titles.Children.Add(title);

        var meta = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var chip = new Border();
        chip.Classes.Add("chip");
        var status = new TextBlock();
        status.Bind(TextBlock.TextProperty, new Binding("StatusText"));
        chip.Child = status;
        meta.Children.Add(chip);

        var subtitle = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        subtitle.Classes.Add("caption");
        subtitle.Bind(TextBlock.TextProperty, new Binding("Agents"));
        meta.Children.Add(subtitle);
        titles.Children.Add(meta);
        header.Children.Add(titles);

        var transcript = new Button
        {
            Padding = new Thickness(12, 0, 12, 0),
            MinHeight = 36,
            FontSize = 12
        };
        Grid.SetColumn(transcript, 2);
        transcript.Classes.Add("ghost");
        transcript.Bind(Button.CommandProperty, new Binding("TranscriptCommand"));
        // The leading "!" negates the bound value. The transcript button is hidden while Draft is
        // true and disabled while Busy is true.
        transcript.Bind(IsVisibleProperty, new Binding("!Draft"));
        transcript.Bind(IsEnabledProperty, new Binding("!Busy"));
        Localize(transcript, ContentProperty, "chat.transcript");
        header.Children.Add(transcript);

        var close = IconButton("Icon.Xmark", 14, "ghost", "icon");
        Grid.SetColumn(close, 3);
        close.Bind(Button.CommandProperty, new Binding("CloseCommand"));
        Localize(close, ToolTip.TipProperty, "chat.tip.close");
        Localize(close, AutomationProperties.NameProperty, "chat.tip.close");
        header.Children.Add(close);

        return header;
    }

    /// <summary>
    /// The list's children are, from top to bottom: load-older button, loading caption, failure
    /// block, draft starter block, message rows, typing indicator, rating form, rated summary, and
    /// resolved note. Each one appears or hides through its own boolean binding.
    /// </summary>
    private ScrollViewer BuildTranscript(NameScope names)
    {
        // With horizontal scrolling disabled, the content gets the viewport's width. That lets the
        // wrapping text and message bubbles wrap instead of growing sideways.
        var scroller = new ScrollViewer
        {
            Name = "Scroller",
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        names.Register("Scroller", scroller);
        Grid.SetRow(scroller, 1);

        var list = new StackPanel { Spacing = 0, Margin = new Thickness(16, 4, 16, 12) };
        scroller.Content = list;

        var older = new Button { HorizontalAlignment = HorizontalAlignment.Center };
        older.Classes.Add("secondary");
        older.Bind(Button.CommandProperty, new Binding("LoadOlderCommand"));
        older.Bind(IsVisibleProperty, new Binding("HasMore"));
        Localize(older, ContentProperty, "chat.older");
        list.Children.Add(older);

        var loading = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center };
        loading.Classes.Add("caption");
        Localize(loading, TextBlock.TextProperty, "chat.loading");
        loading.Bind(IsVisibleProperty, new Binding("Loading"));
        list.Children.Add(loading);

        var failed = new StackPanel
        {
            Spacing = 8,
            Margin = new Thickness(0, 24, 0, 24),
            HorizontalAlignment = HorizontalAlignment.Center
        };
        failed.Bind(IsVisibleProperty, new Binding("Failed"));
        var failedText = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center };
        failedText.Classes.Add("h3");
        Localize(failedText, TextBlock.TextProperty, "chat.failed");
        failed.Children.Add(failedText);
        var failedBack = new Button { HorizontalAlignment = HorizontalAlignment.Center };
        failedBack.Classes.Add("secondary");
        // This reuses the header's BackCommand, so after a failed load the user has a way out from
        // the transcript area itself.
        failedBack.Bind(Button.CommandProperty, new Binding("BackCommand"));
        Localize(failedBack, ContentProperty, "chat.thread.back");
        failed.Children.Add(failedBack);
        list.Children.Add(failed);

        var draft = new StackPanel { Spacing = 10, Margin = new Thickness(0, 0, 0, 8) };
        draft.Bind(IsVisibleProperty, new Binding("Draft"));
        var intro = new Border { HorizontalAlignment = HorizontalAlignment.Left, MaxWidth = 300 };
        intro.Classes.Add("bubble");
        intro.Classes.Add("tail");
        var introText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        Localize(introText, TextBlock.TextProperty, "chat.draft.intro");
        intro.Child = introText;
        draft.Children.Add(intro);
        // Starter suggestions use a panel and item template from helpers further down. The
        // ItemsSource comes from the Starters path, and the whole block shows only while Draft is
        // true.
        var suggestions = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(CreateSuggestionsPanel),
            ItemTemplate = new FuncDataTemplate<Suggestion>(CreateSuggestionItem)
        };
        suggestions.Bind(ItemsControl.ItemsSourceProperty, new Binding("Starters"));
        draft.Children.Add(suggestions);
        list.Children.Add(draft);

        var messages = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<MessageRow>(CreateMessageItem)
        };
        messages.Bind(ItemsControl.ItemsSourceProperty, new Binding("Rows"));
        list.Children.Add(messages);

        list.Children.Add(BuildTypingIndicator());
        list.Children.Add(BuildRatingPanel());
        list.Children.Add(BuildRatedPanel());

        var resolved = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(12, 4, 12, 4)
        };
        resolved.Classes.Add("caption");
        Localize(resolved, TextBlock.TextProperty, "chat.resolved.note");
        resolved.Bind(IsVisibleProperty, new Binding("Resolved"));
        list.Children.Add(resolved);

        return scroller;
    }

    /// <summary>
    /// The StackPanel is left-aligned, so the indicator sits on the same side as the tailed
    /// incoming bubbles.
    /// </summary>
    private static StackPanel BuildTypingIndicator()
    {
        var typing = new StackPanel
        {
            Margin = new Thickness(0, 8, 0, 0),
            Spacing = 2,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        typing.Bind(IsVisibleProperty, new Binding("HasTyping"));

        var bubble = new Border { HorizontalAlignment = HorizontalAlignment.Left };
        bubble.Classes.Add("bubble");
        bubble.Classes.Add("tail");
        // Typing drives both the accessible name of the dot bubble and the visible caption below
        // it. Screen readers then announce the same text that sighted users read.
        bubble.Bind(AutomationProperties.NameProperty, new Binding("Typing"));

        var dots = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Height = 14 };
        // Each dot gets a shared "dot" class and its own step class (d1, d2, d3), so styles can
        // target the three dots separately.
        foreach (var step in new[] { "d1", "d2", "d3" })
        {
            var dot = new Ellipse { Width = 7, Height = 7 };
            dot.Classes.Add("dot");
            dot.Classes.Add(step);
            dots.Children.Add(dot);
        }
        bubble.Child = dots;
        typing.Children.Add(bubble);

        var caption = new TextBlock { Margin = new Thickness(10, 0, 0, 0) };
        caption.Classes.Add("caption");
        caption.Bind(TextBlock.TextProperty, new Binding("Typing"));
        typing.Children.Add(caption);

        return typing;
    }

    /// <summary>
    /// ShowRating controls whether the form is visible. It reads star choices from StarRows,
    /// two-way binds a comment capped at 1000 characters, and sends through RateCommand, which is
    /// blocked while Busy.
    /// </summary>
    private Border BuildRatingPanel()
    {
        var panel = new Border();
        panel.Classes.Add("stat");
        panel.Bind(IsVisibleProperty, new Binding("ShowRating"));

        var content = new StackPanel { Spacing = 8 };
        panel.Child = content;

        var title = new TextBlock { TextWrapping = TextWrapping.Wrap };
        title.Classes.Add("strong");
        Localize(title, TextBlock.TextProperty, "chat.rate.title");
        content.Children.Add(title);

        var stars = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(CreateRatingStarsPanel),
            ItemTemplate = new FuncDataTemplate<StarRow>(CreateRatingStarItem)
        };
        stars.Bind(ItemsControl.ItemsSourceProperty, new Binding("StarRows"));
        content.Children.Add(stars);

        var comment = new TextBox { MaxLength = 1000 };
        comment.Bind(TextBox.TextProperty, new Binding("Comment"));
        Localize(comment, TextBox.PlaceholderTextProperty, "chat.rate.comment");
        content.Children.Add(comment);

        var send = new Button { HorizontalAlignment = HorizontalAlignment.Left };
        send.Classes.Add("primary");
        send.Bind(Button.CommandProperty, new Binding("RateCommand"));
        send.Bind(IsEnabledProperty, new Binding("!Busy"));
        Localize(send, ContentProperty, "chat.rate.send");
        content.Children.Add(send);

        return panel;
    }

    /// <summary>
    /// Shows after rating. It binds the same StarRows collection as the form but uses different
    /// panel and item templates, so the chosen stars display as marks instead of inputs.
    /// </summary>
    private Border BuildRatedPanel()
    {
        var panel = new Border();
        panel.Classes.Add("stat");
        panel.Bind(IsVisibleProperty, new Binding("Rated"));

        var content = new StackPanel { Spacing = 4 };
        panel.Child = content;

        var done = new TextBlock { TextWrapping = TextWrapping.Wrap };
        done.Classes.Add("strong");
        Localize(done, TextBlock.TextProperty, "chat.rate.done");
        content.Children.Add(done);

        var stars = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(CreateRatedStarsPanel),
            ItemTemplate = new FuncDataTemplate<StarRow>(CreateRatedStarItem)
        };
        stars.Bind(ItemsControl.ItemsSourceProperty, new Binding("StarRows"));
        content.Children.Add(stars);

        return panel;
    }

    /// <summary>
    /// From top to bottom: notice alert, read-only alert, ask-a-human button, voice recording bar,
    /// and composer. The recording bar and composer bind to Recording and !Recording, so exactly
    /// one of the two is visible at a time.
    /// </summary>
    private StackPanel BuildFooter(NameScope names)
    {
        var footer = new StackPanel { Spacing = 6, Margin = new Thickness(12, 4, 12, 12) };
        Grid.SetRow(footer, 2);

        var error = new Border { Padding = new Thickness(12, 8, 12, 8) };
        error.Classes.Add("alert");
        error.Bind(IsVisibleProperty, new Binding("HasNotice"));
        var errorText = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12 };
        errorText.Bind(TextBlock.TextProperty, new Binding("Notice"));
        // Notice text and the read-only message both take the BkDanger resource brush, so they
        // stay styled as errors.
        UseDanger(errorText, TextBlock.ForegroundProperty);
        error.Child = errorText;
        footer.Children.Add(error);

        var disabled = new Border { Padding = new Thickness(12, 8, 12, 8) };
        disabled.Classes.Add("alert");
        // Shown whenever Writable is false. The composer, attach button and send button use the
        // same flag, so the alert explains why those controls are disabled.
        disabled.Bind(IsVisibleProperty, new Binding("!Writable"));
        var disabledText = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12 };
        Localize(disabledText, TextBlock.TextProperty, "chat.disabled");
        UseDanger(disabledText, TextBlock.ForegroundProperty);
        disabled.Child = disabledText;
        footer.Children.Add(disabled);

        var human = new Button { HorizontalAlignment = HorizontalAlignment.Left };
        human.Classes.Add("secondary");
        human.Bind(Button.CommandProperty, new Binding("AskHumanCommand"));
        human.Bind(IsVisibleProperty, new Binding("ShowHuman"));
        human.Bind(IsEnabledProperty, new Binding("!Busy"));
        Localize(human, ContentProperty, "chat.human");
        footer.Children.Add(human);

        footer.Children.Add(BuildRecordingBar());
        footer.Children.Add(BuildComposer(names));

        return footer;
    }

    private static Border BuildRecordingBar()
    {
        var bar = new Border { Padding = new Thickness(12, 6, 12, 6) };
        bar.Classes.Add("attach");
        bar.Bind(IsVisibleProperty, new Binding("Recording"));

        // Columns are discard button, red light, clock with caption (star column), and send
        // button.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto") };
        bar.Child = grid;

        var cancel = IconButton("Icon.TrashBin", 16, "ghost", "icon");
        cancel.Bind(Button.CommandProperty, new Binding("CancelVoiceCommand"));
        Localize(cancel, ToolTip.TipProperty, "chat.voice.cancel");
        Localize(cancel, AutomationProperties.NameProperty, "chat.voice.cancel");
        grid.Children.Add(cancel);

        var light = new Ellipse { Width = 10, Height = 10, Margin = new Thickness(8, 0, 8, 0) };
        Grid.SetColumn(light, 1);
        UseDanger(light, Shape.FillProperty);
        grid.Children.Add(light);

        var info = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(info, 2);
        var duration = new TextBlock();
        duration.Classes.Add("strong");
        duration.Bind(TextBlock.TextProperty, new Binding("RecordClock"));
        info.Children.Add(duration);
        var recording = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        recording.Classes.Add("caption");
        Localize(recording, TextBlock.TextProperty, "chat.voice.recording");
        info.Children.Add(recording);
        grid.Children.Add(info);

        var send = IconButton("Icon.Send", 16, "primary", "icon");
        Grid.SetColumn(send, 3);
        send.Bind(Button.CommandProperty, new Binding("SendVoiceCommand"));
        Localize(send, ToolTip.TipProperty, "chat.tip.send");
        Localize(send, AutomationProperties.NameProperty, "chat.tip.send");
        grid.Children.Add(send);

        return bar;
    }

    private static Grid BuildComposer(NameScope names)
    {
        // Columns are attach button, text box (star column), microphone button, and send button.
        // The buttons align to the bottom so they stay next to the last line while the text box
        // grows.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto") };
        grid.Bind(IsVisibleProperty, new Binding("!Recording"));

        var attach = IconButton("Icon.Plus", 16, "ghost", "icon");
        attach.Name = "AttachButton";
        names.Register("AttachButton", attach);
        attach.VerticalAlignment = VerticalAlignment.Bottom;
        attach.Bind(IsEnabledProperty, new Binding("Writable"));
        attach.Bind(ToolTip.TipProperty, new Binding("Limits"));
        Localize(attach, AutomationProperties.NameProperty, "chat.tip.attach");
        // The handler does nothing unless the button's data context is a ThreadViewModel and the
        // button is in a visual tree with a TopLevel. It opens a multi-select file picker, keeps
        // only files that resolve to a local path (TryGetLocalPath results that are null are
        // filtered out by OfType<string>), and passes that list to Attach.
        attach.Click += async (_, _) =>
        {
            if (attach.DataContext is ThreadViewModel thread && TopLevel.GetTopLevel(attach) is { } top)
                await thread.Attach((await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { AllowMultiple = true }))
                    .Select(file => file.TryGetLocalPath()).OfType<string>().ToList());
        };
        grid.Children.Add(attach);

        // AcceptsReturn makes Enter insert a newline instead of doing anything else. Between
        // MinHeight 40 and MaxHeight 110 the box grows with wrapped text; beyond 110 it stops
        // growing.
        var composer = new TextBox
        {
            Name = "Composer",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MaxHeight = 110,
            MinHeight = 40,
            Padding = new Thickness(14, 9, 14, 9),
            VerticalContentAlignment = VerticalAlignment.Top
        };
        names.Register("Composer", composer);
        Grid.SetColumn(composer, 1);
        composer.Bind(TextBox.TextProperty, new Binding("Text"));
        composer.Bind(IsEnabledProperty, new Binding("Writable"));
        Localize(composer, TextBox.PlaceholderTextProperty, "chat.composer");
        grid.Children.Add(composer);

        var record = IconButton("Icon.Mic", 16, "secondary", "icon");
        Grid.SetColumn(record, 2);
        record.Margin = new Thickness(6, 0, 0, 0);
        record.VerticalAlignment = VerticalAlignment.Bottom;
        // ShowMic controls whether the microphone button exists in the layout at all. Busy only
        // disables it, so it can be present but not pressable.
        record.Bind(IsVisibleProperty, new Binding("ShowMic"));
        record.Bind(Button.CommandProperty, new Binding("RecordCommand"));
        record.Bind(IsEnabledProperty, new Binding("!Busy"));
        Localize(record, ToolTip.TipProperty, "chat.voice.record");
        Localize(record, AutomationProperties.NameProperty, "chat.voice.record");
        grid.Children.Add(record);

        var send = IconButton("Icon.Send", 16, "primary", "icon");
        Grid.SetColumn(send, 3);
        send.Margin = new Thickness(6, 0, 0, 0);
        send.VerticalAlignment = VerticalAlignment.Bottom;
        send.Bind(Button.CommandProperty, new Binding("SendCommand"));
        send.Bind(IsEnabledProperty, new Binding("Writable"));
        Localize(send, ToolTip.TipProperty, "chat.tip.send");
        Localize(send, AutomationProperties.NameProperty, "chat.tip.send");
        grid.Children.Add(send);

        return grid;
    }

    /// <summary>
    /// The icon's geometry comes from the application resources by key. Every string in classes is
    /// added to the button, for example "ghost" and "icon" produce a ghost-styled icon button.
    /// </summary>
    private static Button IconButton(string icon, double size, params string[] classes)
    {
        var button = new Button
        {
            Content = new PathIcon { Data = FindGeometry(icon), Width = size, Height = size }
        };
        button.Classes.AddRange(classes);
        return button;
    }

    /// <summary>
    /// Returns null when there is no current Application, when the key is not found, or when the
    /// resource is not a Geometry. In any of those cases the PathIcon draws nothing.
    /// </summary>
    private static Geometry? FindGeometry(string key) =>
        Application.Current?.FindResource(key) as Geometry;

    /// <summary>
    /// Binding to the resource observable, instead of reading the resource once, means the colour
    /// follows changes to the BkDanger resource after the control is built.
    /// </summary>
    private static void UseDanger(Control control, AvaloniaProperty property) =>
        control.Bind(property, control.GetResourceObservable("BkDanger"));

    /// <summary>
    /// Gets the value for key from T, giving it a ValueTarget that names the target object and
    /// property. A BindingBase result is bound, so the text can keep updating; any other result is
    /// set once as a fixed value.
    /// </summary>
    private static void Localize(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        var value = new T(key).ProvideValue(new ValueTarget(target, property));
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }

    /// <summary>
    /// A minimal service provider that describes one target object and property. GetService returns
    /// this instance for any type it implements (IServiceProvider, IProvideValueTarget or object)
    /// and null for every other service type.
    /// </summary>
    private sealed class ValueTarget(object target, object property) : IServiceProvider, IProvideValueTarget
    {
        public object TargetObject => target;

        public object TargetProperty => property;

        public object? GetService(Type serviceType) => serviceType.IsInstanceOfType(this) ? this : null;
    }

    // The item helpers: the templates of the other pieces of this view.
    private static Panel? CreateSuggestionsPanel() => TopicChipsPanelTemplate.Build();

    /// <summary>
    /// The null-forgiving operator assumes TopicChipTemplate.Build never returns null for an item.
    /// The name scope argument is not used.
    /// </summary>
    private static Control CreateSuggestionItem(Suggestion item, INameScope _) => TopicChipTemplate.Build(item)!;

    /// <summary>
    /// The row item is not passed on. The template gets a ValueTarget naming this view and
    /// DataContextProperty, and the result is cast to Control, so it must be a Control or the cast
    /// throws.
    /// </summary>
    private Control CreateMessageItem(MessageRow item, INameScope _) =>
        (Control)MessageTemplates.Message(new ValueTarget(this, DataContextProperty));

    /// <summary>
    /// The rating form's star panel and stars come from the rating templates. The rated summary
    /// below uses the star-mark templates for the same StarRow items.
    /// </summary>
    private static Panel? CreateRatingStarsPanel() => RatingPanelTemplate.Build();

    private Control CreateRatingStarItem(StarRow item, INameScope _) => RatingStarTemplate.Build(item)!;

    private static Panel? CreateRatedStarsPanel() => StarMarksPanelTemplate.Build();

    private Control CreateRatedStarItem(StarRow item, INameScope _) => StarMarkTemplate.Build(item)!;
}
