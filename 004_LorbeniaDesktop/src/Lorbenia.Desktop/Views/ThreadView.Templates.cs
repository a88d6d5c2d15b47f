/*
 * Builds, in code, the panels and item templates the thread view uses for topic chips, chat rows,
 * quick replies and star ratings. Each item template creates a button or icon whose visible parts
 * bind to the item, while its command is found on the view model through the nearest UserControl
 * ancestor. The two star templates are instance properties because they look up the star icon from
 * this control's resources.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Lorbenia.Desktop.ViewModels;

namespace Lorbenia.Desktop.Views;

public partial class ThreadView : UserControl
{
    /// <summary>
    /// A WrapPanel lets chips flow onto new lines, with 6 units between items and between lines.
    /// </summary>
    internal static ITemplate<Panel?> TopicChipsPanelTemplate { get; } =
        new FuncTemplate<Panel?>(() => new WrapPanel { ItemSpacing = 6, LineSpacing = 6 });

    internal static IDataTemplate TopicChipTemplate { get; } =
        new FuncDataTemplate<object>((_, _) =>
            CreatePillButton(new Binding("Label"), nameof(ThreadViewModel.ChooseCommand)));

    internal static IDataTemplate ChatRowTemplate { get; } =
        new FuncDataTemplate<object>((_, _) =>
        {
            var button = new Button { Margin = new Thickness(0, 2, 0, 2) };
            button.Classes.Add("chatrow");
            // An empty Binding passes the whole item as the parameter, so OpenChatCommand receives
            // the chat item itself.
            button.Bind(Button.CommandParameterProperty, new Binding());
            // Inside a template the button's DataContext is the item, so the command must come
            // from the view's DataContext instead.
            button.Bind(Button.CommandProperty, ViewModelCommand("OpenChatCommand"));

            var panel = new StackPanel { Spacing = 2 };

            var title = new TextBlock { TextWrapping = TextWrapping.Wrap };
            title.Classes.Add("strong");
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            panel.Children.Add(title);

            // The preview stops at two lines and ends in an ellipsis, which keeps rows at a steady
            // height.
            var preview = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                MaxLines = 2,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            preview.Classes.Add("body");
            preview.Classes.Add("muted");
            preview.Bind(TextBlock.TextProperty, new Binding("Preview"));
            panel.Children.Add(preview);

            button.Content = panel;
            return button;
        });

    internal static ITemplate<Panel?> QuickRepliesPanelTemplate { get; } =
        new FuncTemplate<Panel?>(() => new WrapPanel { ItemSpacing = 6, LineSpacing = 6 });

    /// <summary>
    /// The reply item is both the button's content and its command parameter.
    /// </summary>
    internal static IDataTemplate QuickReplyTemplate { get; } =
        new FuncDataTemplate<object>((_, _) =>
            CreatePillButton(new Binding(), nameof(ThreadViewModel.QuickCommand)));

    internal static ITemplate<Panel?> RatingPanelTemplate { get; } =
        new FuncTemplate<Panel?>(() => new StackPanel { Orientation = Orientation.Horizontal });

    /// <summary>
    /// Each read builds a new template. If "Icon.Star" is missing or is not a Geometry, the icon's
    /// Data is null.
    /// </summary>
    internal IDataTemplate RatingStarTemplate =>
        new FuncDataTemplate<object>((_, _) =>
        {
            var button = new Button();
            button.Classes.Add("star");
            // The item's On value toggles the "on" style class, so styles can mark filled stars.
            button.BindClass("on", new Binding("On"), null);
            // The star's Value is sent to SetStarsCommand and also serves as its accessible name.
            button.Bind(Button.CommandParameterProperty, new Binding("Value"));
            button.Bind(Button.CommandProperty, ViewModelCommand(nameof(ThreadViewModel.SetStarsCommand)));
            button.Bind(AutomationProperties.NameProperty, new Binding("Value"));
            button.Content = new PathIcon
            {
                Data = this.FindResource("Icon.Star") as Geometry,
                Width = 22,
                Height = 22
            };
            return button;
        });

    internal static ITemplate<Panel?> StarMarksPanelTemplate { get; } =
        new FuncTemplate<Panel?>(() => new StackPanel { Orientation = Orientation.Horizontal });

    /// <summary>
    /// These star marks display a rating only and have no command.
    /// </summary>
    internal IDataTemplate StarMarkTemplate =>
        new FuncDataTemplate<object>((_, _) =>
        {
            var icon = new PathIcon
            {
                Data = this.FindResource("Icon.Star") as Geometry,
                Width = 16,
                Height = 16,
                Margin = new Thickness(2, 0, 2, 0)
            };
            icon.Classes.Add("starmark");
            icon.BindClass("on", new Binding("On"), null);
            return icon;
        });

    /// <summary>
    /// Shared by topic chips and quick replies, this gives both the same pill styling and the item
    /// as the command parameter.
    /// </summary>
    private static Button CreatePillButton(Binding content, string commandName)
    {
        var button = new Button();
        button.Classes.Add("pill");
        button.Classes.Add("small");
        button.Bind(ContentControl.ContentProperty, content);
        button.Bind(Button.CommandParameterProperty, new Binding());
        button.Bind(Button.CommandProperty, ViewModelCommand(commandName));
        return button;
    }

    /// <summary>
    /// For example, "QuickCommand" becomes the path DataContext.QuickCommand on the nearest
    /// UserControl above the item.
    /// </summary>
    private static Binding ViewModelCommand(string commandName) =>
        new($"DataContext.{commandName}")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        };
}
