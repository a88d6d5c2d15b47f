/*
 * Avalonia user control whose content is defined in its markup file.
 */
using Avalonia.Controls;

namespace Lorbenia.Desktop.Views;

public partial class TableView : UserControl
{
    /// <summary>
    /// Loads that markup when the control is constructed.
    /// </summary>
    public TableView() => InitializeComponent();
}
