/*
 * Builds in code the visual for one customer in a pickable list: a styled button whose grid holds
 * an initials avatar, the name and phone, and a member chip. It reads from the customer it is
 * bound to and sends clicks to a PickCommand on the DataContext of an enclosing ItemsControl.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Lorbenia.Desktop.Infrastructure;

namespace Lorbenia.Desktop.Views.Pos;

public partial class SheetHost : UserControl
{
    private static Button BuildCustomerRow(IServiceProvider services)
    {
        var row = new Button();
        row.Classes.Add("rowbtn");
        // The row's own DataContext is the customer, so the command is looked up on the
        // DataContext of the nearest ItemsControl ancestor.
        row.Bind(Button.CommandProperty, new Binding("DataContext.PickCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
        });
        // An empty-path binding passes the bound customer itself as the command parameter.
        row.Bind(Button.CommandParameterProperty, new Binding());

        // Avatar, details and chip take columns 0, 1 and 2, and the middle column fills the
        // remaining width.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        row.Content = grid;

        var avatar = new Border
        {
            Width = 36,
            Height = 36,
            CornerRadius = new CornerRadius(18)
        };
        avatar.Classes.Add("avatar");
        var initials = new TextBlock { FontSize = 12 };
        initials.Bind(TextBlock.TextProperty, new Binding("Name") { Converter = Conv.Initials });
        avatar.Child = initials;
        grid.Children.Add(avatar);

        var details = new StackPanel
        {
            Margin = new Thickness(12, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(details, 1);
        var name = new TextBlock { FontWeight = FontWeight.SemiBold };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        details.Children.Add(name);
        var caption = new TextBlock();
        caption.Classes.Add("caption");
        caption.Bind(TextBlock.TextProperty, new Binding("Phone"));
        details.Children.Add(caption);
        grid.Children.Add(details);

        var memberChip = new Border { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(memberChip, 2);
        memberChip.Classes.Add("chip");
        memberChip.Classes.Add("accent");
        memberChip.Bind(Visual.IsVisibleProperty, new Binding("IsMember"));
        var memberLabel = new TextBlock();
        var memberText = new T("pos.member").ProvideValue(services);
        // A binding result is bound, so the label can update; any other result is set as text, and
        // a non-string value leaves the text null.
        if (memberText is BindingBase memberBinding)
            memberLabel.Bind(TextBlock.TextProperty, memberBinding);
        else
            memberLabel.Text = memberText as string;
        memberChip.Child = memberLabel;
        grid.Children.Add(memberChip);

        return row;
    }
}
