/*
 * Avalonia user control whose content is built from its paired markup file.
 */
using Avalonia.Controls;

namespace Lorbenia.Installer.Views
{
    public partial class OptionsPage : UserControl
    {
        public OptionsPage()
        {
            this.InitializeComponent();
        }
    }
}
