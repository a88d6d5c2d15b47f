/*
 * Lock screen view that creates one KeyCapture, the first time its DataContext becomes a
 * LockViewModel, from itself and that model's Pin and Badge.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Lorbenia.Core;
using Lorbenia.Desktop.Infrastructure;
using Lorbenia.Desktop.ViewModels;

namespace Lorbenia.Desktop.Views;

/// <summary>The lock screen.</summary>
public partial class LockView : UserControl
{
    KeyCapture? capture;

    public LockView()
    {
        InitializeComponent();

        DataContextChanged += (_, _) =>
        {
            // The null check keeps the first capture, so later DataContext changes never create
            // another or rebind to a new view model.
            if (DataContext is LockViewModel vm && capture is null)
            {
                capture = new KeyCapture(this, vm.Pin, vm.Badge);
            }
        };
    }
}
