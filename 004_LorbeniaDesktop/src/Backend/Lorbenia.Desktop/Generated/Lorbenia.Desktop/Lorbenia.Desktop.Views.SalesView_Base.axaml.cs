/*
 * Constructs SalesView by loading its markup content, with missing-XML-doc warning 1591 suppressed
 * throughout.
 */
#pragma warning disable 1591

namespace Lorbenia.Desktop.Views
{
    public partial class SalesView : global::Avalonia.Controls.UserControl
    {
        public SalesView()
        {
            InitializeComponent(true);
        }
    }
}

#pragma warning restore 1591
