/*
 * Defines an Avalonia user control whose layout comes from its XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace Lorbenia.Desktop.Views;

/// <summary>
/// Mount activation.
/// </summary>
public partial class ActivationView : UserControl
{
    /// <summary>
    /// InitializeComponent loads that markup, so the control's visual content exists only after
    /// this call runs.
    /// </summary>
    public ActivationView() => InitializeComponent();
}
