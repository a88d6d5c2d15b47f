/*
 * Avalonia user control that builds its content by calling InitializeComponent when constructed.
 */
using Avalonia.Controls;
namespace Lorbenia.Desktop.Views {
    public partial class PendingView : UserControl {
        public PendingView() {
            this.InitializeComponent();
        }
    }
}
