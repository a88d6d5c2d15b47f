/*
 * Avalonia user control code-behind whose constructor loads its markup.
 */
using Avalonia.Controls;

namespace Lorbenia.Desktop.Views
{
    public partial class PurchaseView : UserControl
    {
        public PurchaseView()
        {
            // Builds the controls from markup, so it must run before accessing them.
            InitializeComponent();
        }
    }
}
