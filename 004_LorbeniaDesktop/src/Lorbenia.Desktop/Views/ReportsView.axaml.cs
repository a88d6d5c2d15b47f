using Avalonia.Controls;

namespace Lorbenia.Desktop.Views;

/// <summary>The reports and the analytics hub: report tabs, the filter row, stat cards, charts, tables and insights.</summary>
public partial class ReportsView : UserControl
{
    public ReportsView() => InitializeComponent();
}
