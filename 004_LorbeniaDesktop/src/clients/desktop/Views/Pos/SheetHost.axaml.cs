/*
 * Builds the contents of point-of-sale sheets in code: a style picker and a scrollable list of
 * held rows. The builders are static and take an IServiceProvider only so that SetText can resolve
 * text keys. The controls hold no data themselves and bind by property name to whatever
 * DataContext they end up under.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Lorbenia.Desktop.Infrastructure;
using Lorbenia.Desktop.ViewModels;

namespace Lorbenia.Desktop.Views.Pos;

public partial class SheetHost : UserControl
{
    public SheetHost() => InitializeComponent();

    private static Control BuildStyleSheet(IServiceProvider services)
    {
        var panel = new StackPanel { Spacing = 14 };

        var title = new TextBlock();
        title.Classes.Add("h2");
        SetText(title, "pos.style.title", services);
        panel.Children.Add(title);

        var hint = new TextBlock { TextWrapping = TextWrapping.Wrap };
        hint.Classes.Add("caption");
        SetText(hint, "pos.style.hint", services);
        panel.Children.Add(hint);

        var banner = new Border();
        banner.Classes.Add("banner");
        // The banner and the options list read IsLocked in opposite senses, so while locked the
        // note shows and the choices stay visible but cannot be pressed.
        banner.Bind(Visual.IsVisibleProperty, new Binding("IsLocked"));
        var tableNote = new TextBlock { TextWrapping = TextWrapping.Wrap };
        SetText(tableNote, "pos.style.table", services);
        banner.Child = tableNote;
        panel.Children.Add(banner);

        var options = new ItemsControl();
        options.Bind(ItemsControl.ItemsSourceProperty, new Binding("Options"));
        options.Bind(InputElement.IsEnabledProperty, new Binding("!IsLocked"));
        // The template arguments are ignored because the button takes all its values from
        // bindings.
        options.ItemTemplate = new FuncDataTemplate<StyleOption>((_, _) => BuildStyleOption());
        panel.Children.Add(options);

        return panel;
    }

    private static Control BuildStyleOption()
    {
        var button = new Button();
        button.Classes.Add("ghost");
        button.BindClass("primary", new Binding("IsSelected"), null);
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.HorizontalContentAlignment = HorizontalAlignment.Left;
        button.Margin = new Thickness(0, 0, 0, 6);
        button.Bind(ContentControl.ContentProperty, new Binding("Label"));
        // Inside the template the DataContext is the StyleOption, so the command comes from the
        // enclosing ItemsControl's DataContext; the empty binding below passes the option itself
        // as the parameter.
        button.Bind(Button.CommandProperty, new Binding("DataContext.SelectCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        });
        button.Bind(Button.CommandParameterProperty, new Binding());
        return button;
    }

    private static Control BuildHeldSheet(IServiceProvider services)
    {
        var panel = new StackPanel { Spacing = 14 };

        var title = new TextBlock();
        title.Classes.Add("h2");
        SetText(title, "pos.drafts", services);
        panel.Children.Add(title);

        // A long list scrolls inside the sheet instead of growing past 520.
        var scroller = new ScrollViewer { MaxHeight = 520 };
        var rows = new ItemsControl();
        rows.Bind(ItemsControl.ItemsSourceProperty, new Binding("Rows"));
        rows.ItemTemplate = new FuncDataTemplate<HeldRow>((_, _) => BuildHeldRow(services));
        scroller.Content = rows;
        panel.Children.Add(scroller);

        return panel;
    }

    private static void SetText(TextBlock target, string key, IServiceProvider services)
    {
        // A binding result is attached so the text follows later changes; anything else is set
        // once, and null leaves the text empty.
        var value = new T(key).ProvideValue(services);
        if (value is BindingBase binding)
            target.Bind(TextBlock.TextProperty, binding);
        else
            target.Text = value?.ToString();
    }
}
