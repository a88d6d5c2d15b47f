/*
 * Avalonia user control whose constructor sets up its layout by calling BuildLayout.
 */
using Avalonia.Controls;

namespace Lorbenia.Desktop.Views
{
    public partial class CatalogView : UserControl
    {
        public CatalogView()
        {
            BuildLayout();
        }
    }
}
