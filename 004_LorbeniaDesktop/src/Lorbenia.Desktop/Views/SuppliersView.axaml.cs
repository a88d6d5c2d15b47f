/*
 * Avalonia user control whose constructor builds its layout from the paired markup.
 */
using Avalonia.Controls;

namespace Lorbenia.Desktop.Views
{
    public partial class SuppliersView : UserControl
    {
        public SuppliersView()
        {
            // Controls declared in markup exist only after this call.
            InitializeComponent();
        }
    }
}
