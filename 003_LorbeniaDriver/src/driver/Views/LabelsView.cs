/*
 * Defines a user control whose layout lives in its paired XAML markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Lorbenia.Driver.Views;

public partial class LabelsView : UserControl
{
    public LabelsView()
    {
        // Loads that markup when the control is constructed.
        InitializeComponent(true);
    }
}
