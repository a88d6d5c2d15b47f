/*
 * Avalonia user control whose constructor only loads the layout defined in its markup.
 */
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls;
using Avalonia.Input;
using Lorbenia.Desktop.Infrastructure;
using Avalonia;
using Avalonia.Threading;

namespace Lorbenia.Desktop.Views.Pos;

public partial class OrderPanel : UserControl
{
    public OrderPanel()
    {
        // Named child controls exist only after this call.
        InitializeComponent();
    }
}
