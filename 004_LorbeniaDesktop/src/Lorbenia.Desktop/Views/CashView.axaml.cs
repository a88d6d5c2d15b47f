/*
 * Declares a user control whose constructor only loads its paired Avalonia markup layout.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Lorbenia.Desktop.ViewModels;
using Lorbenia.Hardware;

namespace Lorbenia.Desktop.Views
{
    public partial class CashView : UserControl
    {
        public CashView()
        {
            // Named child controls exist only after this call.
            InitializeComponent();
        }
    }
}
