/*
 * A user control that loads its markup when constructed, with a helper that builds a trimmed
 * caption text block showing its data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Lorbenia.Core.Services;
using Lorbenia.Core.ViewModels;
using Lorbenia.Desktop.Common;
using Lorbenia.Desktop.Dialogs;
using Lorbenia.Desktop.Infrastructure;
using Lorbenia.Desktop.ViewModels;

namespace Lorbenia.Desktop.Views.Pos;

public partial class MarketLayout: UserControl
{
    public MarketLayout() => InitializeComponent();

    private static Control BuildCaptionText()
    {
        var text = new TextBlock();
        text.Classes.Add("caption");
        text.Classes.Add("trim");
        // A Binding with no path binds to the whole DataContext, so the block shows that object's
        // string form.
        text.Bind(TextBlock.TextProperty, new Binding());
        text.TextTrimming = TextTrimming.CharacterEllipsis;
        return text;
    }
}
