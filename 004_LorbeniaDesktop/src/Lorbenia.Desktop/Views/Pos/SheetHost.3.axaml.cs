/*
 * Builds pieces of a point-of-sale sheet in code, each bound by name to the data context it
 * receives. Chip buttons reach their enclosing ItemsControl for its SelectCommand and pass their
 * own item.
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
    private static Control BuildBatchHeader(IServiceProvider services)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };

        var title = new TextBlock { FontWeight = FontWeight.SemiBold };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));

        var caption = new TextBlock();
        caption.Classes.Add("caption");
        caption.Bind(TextBlock.TextProperty, new Binding("Caption"));

        grid.Children.Add(new StackPanel { Children = { title, caption } });

        var notice = new Border { VerticalAlignment = VerticalAlignment.Center };
        // Column 1 is Auto-sized, so the chip keeps its width at the right while the title stack
        // fills the rest.
        Grid.SetColumn(notice, 1);
        notice.Classes.Add("chip");
        notice.Classes.Add("warning");
        notice.Bind(Visual.IsVisibleProperty, new Binding("ShowsBatchNotice"));

        var noticeText = new TextBlock();
        ApplyText(noticeText, new T("pos.batch.soon").ProvideValue(services));
        notice.Child = noticeText;

        grid.Children.Add(notice);
        return grid;
    }

    private static Control BuildChipPanel()
    {
        return new WrapPanel { ItemSpacing = 8, LineSpacing = 8 };
    }

    private static Control BuildBatchChip()
    {
        var button = new Button();
        button.Classes.Add("chipbtn");
        // An empty-path binding uses the item itself, both as the label here and as the command
        // parameter below.
        button.Bind(ContentControl.ContentProperty, new Binding());
        // The command is looked up on the ancestor ItemsControl's DataContext rather than on the
        // item.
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

    private static Control BuildSerialPicker()
    {
        return new SerialPickerView();
    }

    private static void ApplyText(TextBlock target, object? value)
    {
        // A binding is attached so the text can follow later changes; any other value is set once
        // as its string, and null leaves the text empty.
        if (value is BindingBase binding)
            target.Bind(TextBlock.TextProperty, binding);
        else
            target.Text = value?.ToString();
    }
}
