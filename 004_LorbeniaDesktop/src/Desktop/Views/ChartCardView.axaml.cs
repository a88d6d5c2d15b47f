/*
 * Avalonia user control with no logic of its own; its content is loaded from its paired markup.
 */
using Avalonia.Controls;

namespace Lorbenia.Desktop.Views
{
    public partial class ChartCardView : UserControl
    {
        public ChartCardView()
        {
            InitializeComponent();
        }
    }
}
