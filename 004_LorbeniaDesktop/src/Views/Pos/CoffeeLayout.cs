/*
 * A user control with no logic of its own; its constructor only loads the content defined in its
 * paired markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Automation;
using Avalonia.Layout;
using Lorbenia.Desktop.Controls;
using Lorbenia.Desktop.ViewModels;
using Lorbenia.Desktop.Infrastructure;

namespace Lorbenia.Desktop.Views.Pos;

public partial class CoffeeLayout : UserControl
{
    /// <summary>
    /// Builds the markup's child controls when the control is constructed.
    /// </summary>
    public CoffeeLayout() => InitializeComponent();
}
