/*
 * Builds, in code, the visual tree for one chat message item as a Panel with two layers: a
 * centered system note and a message column, and the Mark flag decides which one shows. The column
 * stacks a time stamp, the sender name and a bubble. The bubble holds an image, a file card, a
 * voice player, the text, suggestion chips and article rows; quick replies and a status row with
 * retry sit under it. Every element binds by path name to the item's DataContext. Commands are
 * bound through ViewCommand to the enclosing UserControl's DataContext, with the item itself as
 * parameter. Localized captions come from T and are applied through Assign.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Lorbenia.Core.Chat;
using Lorbenia.Desktop.Infrastructure;

namespace Lorbenia.Desktop.Views;

public partial class ThreadView : UserControl
{
    private partial class MessageTemplates
    {
        /// <summary>
        /// Returns object, so callers must cast. Every binding path is a string resolved at run
        /// time against the message item, so renaming a property on the item breaks that binding
        /// with no compile error.
        /// </summary>
        public static object Message(IServiceProvider serviceProvider)
        {
            // A Panel places both children in the same cell. They do not overlap because Mark and
            // !Mark make exactly one of them visible.
            var root = new Panel();

            var systemNote = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(12, 8, 12, 8)
            };
            systemNote.Classes.Add("caption");
            // The note shows when Mark is true, while the message column below binds to the
            // negation "!Mark", so a system note and a regular message never show together.
            systemNote.Bind(Visual.IsVisibleProperty, Bound("Mark"));
            systemNote.Bind(TextBlock.TextProperty, Bound("Body"));
            root.Children.Add(systemNote);

            var message = new StackPanel();
            message.Classes.Add("msg");
            // Adds the "mine" style class while Mine is true and removes it when false, letting
            // styles restyle the user's own messages.
            message.BindClass("mine", Bound("Mine"), null);
            message.Bind(Visual.IsVisibleProperty, Bound("!Mark"));
            // Spacing between messages comes from the item's Gap value rather than a fixed margin.
            message.Bind(Layoutable.MarginProperty, Bound("Gap"));
            root.Children.Add(message);

            var stamp = new TextBlock();
            stamp.Classes.Add("caption");
            stamp.Classes.Add("stamp");
            stamp.Bind(TextBlock.TextProperty, Bound("Time"));
            stamp.Bind(Visual.IsVisibleProperty, Bound("ShowStamp"));
            message.Children.Add(stamp);

            var sender = new TextBlock { Margin = new Thickness(10, 0, 0, 0) };
            sender.Classes.Add("caption");
            sender.Bind(TextBlock.TextProperty, Bound("Name"));
            sender.Bind(Visual.IsVisibleProperty, Bound("ShowName"));
            message.Children.Add(sender);

            var bubble = new Border();
            bubble.Classes.Add("bubble");
            // The "tail" and "failed" classes follow their boolean properties. The tooltip reuses
            // Time, so the time is available on hover even when the stamp row is hidden.
            bubble.BindClass("tail", Bound("Tail"), null);
            bubble.BindClass("failed", Bound("Failed"), null);
            bubble.Bind(ToolTip.TipProperty, Bound("Time"));
            message.Children.Add(bubble);

            var content = new StackPanel { Spacing = 8 };
            bubble.Child = content;

            var imageButton = new Button
            {
                Padding = new Thickness(0),
                MinHeight = 0,
                HorizontalContentAlignment = HorizontalAlignment.Left
            };
            imageButton.Classes.Add("ghost");
            imageButton.Bind(Visual.IsVisibleProperty, Bound("ShowImage"));
            // The command lives on the view's DataContext, not on the message item, so it is
            // reached through ViewCommand.
            imageButton.Bind(Button.CommandProperty, ViewCommand("OpenFileCommand"));
            // An empty Binding binds to the whole DataContext, so OpenFileCommand receives the
            // message item itself.
            imageButton.Bind(Button.CommandParameterProperty, new Binding());
            content.Children.Add(imageButton);

            var imageFrame = new Border
            {
                CornerRadius = new CornerRadius(12),
                ClipToBounds = true
            };
            imageButton.Content = imageFrame;

            // Uniform stretch within the max bounds keeps the aspect ratio. For example, a
            // 1040x440 source scales by min(260/1040, 220/440) = 0.25 to 260x110.
            var image = new Image
            {
                MaxWidth = 260,
                MaxHeight = 220,
                Stretch = Stretch.Uniform
            };
            image.Bind(Image.SourceProperty, Bound("Thumb"));
            imageFrame.Child = image;

            var file = new Border();
            file.Classes.Add("attach");
            file.Bind(Visual.IsVisibleProperty, Bound("ShowCard"));
            content.Children.Add(file);

            // Columns give the icon its own width, let the name and info take the remaining space,
            // and keep the open button at its natural width.
            var fileGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
            file.Child = fileGrid;

            var fileIcon = new PathIcon
            {
                Width = 18,
                Height = 18,
                VerticalAlignment = VerticalAlignment.Center
            };
            fileIcon.Bind(PathIcon.DataProperty, Bound("CardIcon"));
            // Foreground follows the BkMuted resource through an observable, so it updates if that
            // resource changes.
            fileIcon.Bind(TemplatedControl.ForegroundProperty, fileIcon.GetResourceObservable("BkMuted"));
            fileGrid.Children.Add(fileIcon);

            var fileInfo = new StackPanel
            {
                Margin = new Thickness(10, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(fileInfo, 1);
            fileGrid.Children.Add(fileInfo);

            // MaxWidth 140 with character ellipsis cuts a long file name instead of widening the
            // card.
            var fileName = new TextBlock
            {
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 140
            };
            fileName.Classes.Add("strong");
            fileName.Bind(TextBlock.TextProperty, Bound("CardName"));
            fileInfo.Children.Add(fileName);

            var fileSize = new TextBlock();
            fileSize.Classes.Add("caption");
            fileSize.Bind(TextBlock.TextProperty, Bound("CardInfo"));
            fileInfo.Children.Add(fileSize);

            var openButton = new Button
            {
                MinHeight = 32,
                Padding = new Thickness(12, 0, 12, 0),
                FontSize = 12
            };
            Grid.SetColumn(openButton, 2);
            openButton.Classes.Add("secondary");
            // ProvideValue may yield either a binding or a plain value, and Assign applies
            // whichever it gets.
            Assign(openButton, ContentControl.ContentProperty, new T("chat.file.open").ProvideValue(serviceProvider));
            // The same Opening flag also disables the play button, so both actions are blocked
            // while Opening is true.
            openButton.Bind(InputElement.IsEnabledProperty, Bound("!Opening"));
            openButton.Bind(Button.CommandProperty, ViewCommand("OpenFileCommand"));
            openButton.Bind(Button.CommandParameterProperty, new Binding());
            fileGrid.Children.Add(openButton);

            var voice = new Border();
            voice.Classes.Add("attach");
            voice.Bind(Visual.IsVisibleProperty, Bound("ShowVoice"));
            content.Children.Add(voice);

            var voiceGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
            voice.Child = voiceGrid;

            var playButton = new Button();
            playButton.Classes.Add("secondary");
            playButton.Classes.Add("icon");
            playButton.Bind(InputElement.IsEnabledProperty, Bound("!Opening"));
            playButton.Bind(Button.CommandProperty, ViewCommand("PlayVoiceCommand"));
            playButton.Bind(Button.CommandParameterProperty, new Binding());
            Assign(playButton, ToolTip.TipProperty, new T("chat.voice.play").ProvideValue(serviceProvider));
            Assign(playButton, AutomationProperties.NameProperty, new T("chat.voice.play").ProvideValue(serviceProvider));
            voiceGrid.Children.Add(playButton);

            var playIcon = new PathIcon { Width = 14, Height = 14 };
            playIcon.Bind(PathIcon.DataProperty, Bound("VoiceIcon"));
            playButton.Content = playIcon;

            // The range is 0 to 1, so VoiceProgress is a fraction: 0.25 fills a quarter of the
            // bar.
            var progress = new ProgressBar
            {
                Minimum = 0,
                Maximum = 1,
                Height = 4,
                MinWidth = 110,
                Margin = new Thickness(10, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(progress, 1);
            progress.Bind(RangeBase.ValueProperty, Bound("VoiceProgress"));
            voiceGrid.Children.Add(progress);

            var duration = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(duration, 2);
            duration.Classes.Add("caption");
            duration.Bind(TextBlock.TextProperty, Bound("VoiceTime"));
            voiceGrid.Children.Add(duration);

            // Body is shared with the system note; HasBody hides this block when the message has
            // no text.
            var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
            text.Bind(TextBlock.TextProperty, Bound("Body"));
            text.Bind(Visual.IsVisibleProperty, Bound("HasBody"));
            content.Children.Add(text);

            // Both templates ignore their data argument. The chip gets its Suggestion through the
            // DataContext the ItemsControl assigns to each item container.
            var suggestions = new ItemsControl
            {
                ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)TopicChipsPanel(serviceProvider)),
                ItemTemplate = new FuncDataTemplate<Suggestion>((_, _) => (Control)TopicChip(serviceProvider))
            };
            suggestions.Bind(ItemsControl.ItemsSourceProperty, Bound("Choices"));
            suggestions.Bind(Visual.IsVisibleProperty, Bound("HasChoices"));
            content.Children.Add(suggestions);

            var articles = new ItemsControl
            {
                ItemTemplate = new FuncDataTemplate<Article>((_, _) => (Control)ArticleRow(serviceProvider))
            };
            articles.Bind(ItemsControl.ItemsSourceProperty, Bound("Articles"));
            articles.Bind(Visual.IsVisibleProperty, Bound("HasArticles"));
            content.Children.Add(articles);

            var quickReplies = new ItemsControl
            {
                Margin = new Thickness(0, 6, 0, 0),
                ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)QuickRepliesPanel(serviceProvider)),
                ItemTemplate = new FuncDataTemplate<string>((_, _) => (Control)QuickReply(serviceProvider))
            };
            quickReplies.Bind(ItemsControl.ItemsSourceProperty, Bound("Replies"));
            quickReplies.Bind(Visual.IsVisibleProperty, Bound("HasReplies"));
            // Added to the message column rather than the bubble content, so quick replies render
            // below the bubble instead of inside it.
            message.Children.Add(quickReplies);

            // Right-aligned under the bubble; ShowStatus controls the whole row, and CanRetry
            // additionally controls the retry link inside it.
            var errorRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 2, 6, 0)
            };
            errorRow.Bind(Visual.IsVisibleProperty, Bound("ShowStatus"));
            message.Children.Add(errorRow);

            var errorText = new TextBlock();
            errorText.Classes.Add("caption");
            errorText.Bind(TextBlock.TextProperty, Bound("ReceiptText"));
            errorRow.Children.Add(errorText);

            var retryButton = new Button
            {
                MinHeight = 0,
                Padding = new Thickness(0),
                FontSize = 12
            };
            retryButton.Classes.Add("link");
            retryButton.Bind(Visual.IsVisibleProperty, Bound("CanRetry"));
            Assign(retryButton, ContentControl.ContentProperty, new T("chat.retry").ProvideValue(serviceProvider));
            // RetryCommand receives the message item through the empty Binding, the same way the
            // file and voice commands do.
            retryButton.Bind(Button.CommandProperty, ViewCommand("RetryCommand"));
            retryButton.Bind(Button.CommandParameterProperty, new Binding());
            errorRow.Children.Add(retryButton);

            // The returned Panel is the root for this one item; the caller decides where it is
            // placed.
            return root;
        }

        // The choices and quick replies are chips of the topic and reply templates; an article opens in the reader.
        private static object TopicChipsPanel(IServiceProvider _) => TopicChipsPanelTemplate.Build()!;

        /// <summary>
        /// The service provider is not used; the chip comes from TopicChipTemplate.Build called
        /// with null.
        /// </summary>
        private static object TopicChip(IServiceProvider _) => TopicChipTemplate.Build(null)!;

        /// <summary>
        /// Builds one row per Article. The row is a full-width button whose parameter is the
        /// Article itself and whose command is OpenArticleCommand on the view.
        /// </summary>
        private static object ArticleRow(IServiceProvider _)
        {
            var button = new Button { HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(0, 2, 0, 2) };
            button.Classes.Add("chatrow");
            button.Bind(Button.CommandProperty, ViewCommand("OpenArticleCommand"));
            button.Bind(Button.CommandParameterProperty, new Binding());
            var panel = new StackPanel { Spacing = 2 };
            var title = new TextBlock { TextWrapping = TextWrapping.Wrap };
            title.Classes.Add("strong");
            title.Bind(TextBlock.TextProperty, Bound("Title"));
            panel.Children.Add(title);
            // MaxLines 2 with ellipsis caps the snippet at two lines however long the text is.
            var snippet = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxLines = 2, TextTrimming = TextTrimming.CharacterEllipsis };
            snippet.Classes.Add("caption");
            snippet.Bind(TextBlock.TextProperty, Bound("Snippet"));
            panel.Children.Add(snippet);
            button.Content = panel;
            return button;
        }

        private static object QuickRepliesPanel(IServiceProvider _) => QuickRepliesPanelTemplate.Build()!;

        private static object QuickReply(IServiceProvider _) => QuickReplyTemplate.Build(null)!;

        /// <summary>
        /// A plain path is resolved against the element's own DataContext, which is the message
        /// item or, inside item templates, the list entry.
        /// </summary>
        private static Binding Bound(string path) => new Binding(path);

        /// <summary>
        /// FindAncestor picks the nearest UserControl above the element. A UserControl nested
        /// between the item and the thread view would be found first and would receive the command
        /// lookup instead.
        /// </summary>
        private static Binding ViewCommand(string command) => new Binding("DataContext." + command)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        };

        /// <summary>
        /// If the value is a binding it is bound, so the target keeps updating; any other value,
        /// including null, is set once as a local value.
        /// </summary>
        private static void Assign(AvaloniaObject target, AvaloniaProperty property, object? value)
        {
            if (value is BindingBase binding)
                target.Bind(property, binding);
            else
                target.SetValue(property, value);
        }
    }
}
