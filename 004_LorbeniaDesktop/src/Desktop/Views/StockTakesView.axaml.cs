/*
 * Avalonia user control whose content is defined in its markup.
 */
using Avalonia.Controls;

namespace Lorbenia.Desktop.Views
{
    public partial class StockTakesView : UserControl
    {
        public StockTakesView()
        {
            // Loads the markup's controls; must run before they are accessed.
            InitializeComponent();
        }
    }
}
