using System.Runtime.Versioning;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Lorbenia.Desktop.Infrastructure;
using Lorbenia.Desktop.ViewModels;

namespace Lorbenia.Desktop.Views;

public partial class OperatorView : UserControl
{
    private KeyCapture? capture;
    public OperatorView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            if (DataContext is OperatorViewModel vm && capture == null)
                capture = new KeyCapture(this, vm.Pin, vm.Badge);
        };
    }
}
