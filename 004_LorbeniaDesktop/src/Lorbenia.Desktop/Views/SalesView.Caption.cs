/*
 * Builds a wrapping, caption-styled text block whose text follows its data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;

namespace Lorbenia.Desktop.Views;

public partial class SalesView : UserControl
{
    private static TextBlock BuildCaptionText()
    {
        var text = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 2)
        };
        text.Classes.Add("caption");
        // A path-less Binding shows the DataContext object itself as the text.
        text.Bind(TextBlock.TextProperty, new Binding());
        return text;
    }
}
