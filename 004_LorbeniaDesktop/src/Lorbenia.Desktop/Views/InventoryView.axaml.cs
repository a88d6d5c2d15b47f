/*
 * Code-behind for a user control that loads its XAML layout when constructed.
 */
using Avalonia.Controls;

namespace Lorbenia.Desktop.Views
{
    public partial class InventoryView : UserControl
    {
        public InventoryView()
        {
            // Passing true makes the generated method load the XAML into this instance.
            InitializeComponent(true);
        }
    }
}
