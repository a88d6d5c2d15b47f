using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Lorbenia.Desktop.ViewModels;

namespace Lorbenia.Desktop.Views;

public partial class ReceiptsView : UserControl
{
  public ReceiptsView()
  {
    InitializeComponent();
  }

  private void Row_DoubleTapped(object? sender, TappedEventArgs e)
  {
    // Any other sender or context leaves the event unhandled so it keeps bubbling.
    if (sender is Border { DataContext: Lorbenia.Core.Models.Receipt r } && DataContext is ReceiptsViewModel vm)
    {
      // Direct invoke — don't rely on XAML binding routing for double-tap or it silently fails when
      // the ListBoxItem ancestry isn't right (same gotcha we hit with the fav chip).
      _ = vm.OpenReprintCommand.ExecuteAsync(r);
      // Stops the double-tap from reaching ancestor handlers.
      e.Handled = true;
    }
  }
}
