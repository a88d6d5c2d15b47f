/*
 * Avalonia dashboard user control that builds its layout when constructed.
 */
using Avalonia.Controls;

namespace Lorbenia.Desktop.Views;

public partial class DashboardView : UserControl
{
    public DashboardView()
    {
        // Runs once for each new instance.
        BuildLayout();
    }
}
