/*
 * Defines a user control whose constructor builds its content by calling the partial class's
 * InitializeComponent.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Styling;

namespace Lorbenia.Desktop.Views;

public partial class TagChip : UserControl
{
    public TagChip()
    {
        // Must run first, before any code reads this control's content.
        InitializeComponent(true);
    }
}
