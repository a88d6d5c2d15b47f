/*
 * Code-behind for an Avalonia user control with no logic beyond loading its markup.
 */
using Avalonia.Controls;

namespace Lorbenia.Driver.Views;

public partial class QueueView : UserControl
{
    public QueueView()
    {
        // Builds the control tree from the paired XAML; named controls exist only afterward.
        InitializeComponent();
    }
}
