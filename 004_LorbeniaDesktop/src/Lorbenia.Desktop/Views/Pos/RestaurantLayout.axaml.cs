/*
 * Avalonia user control whose content is declared in markup.
 */
using Avalonia.Controls;

namespace Lorbenia.Desktop.Views.Pos
{
    public partial class RestaurantLayout : UserControl
    {
        public RestaurantLayout()
        {
            // Builds the child controls from the paired markup.
            InitializeComponent();
        }
    }
}
