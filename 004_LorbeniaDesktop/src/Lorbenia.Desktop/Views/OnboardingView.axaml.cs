/*
 * Avalonia user control whose constructor only loads its XAML layout.
 */
using Avalonia.Controls;

namespace Lorbenia.Desktop.Views;

public partial class OnboardingView : UserControl
{
    /// <summary>
    /// Child controls from the markup exist only after this call.
    /// </summary>
    public OnboardingView() => InitializeComponent();
}
