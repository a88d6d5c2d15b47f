/*
 * Lets files dragged onto the chat view be dropped: while dragging, a hint shows and a copy is
 * offered only when file data is present; leaving or dropping hides the hint, and the files' local
 * paths go to the view model's Drop.
 */
using System.Linq;
using Avalonia.Interactivity;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Lorbenia.Desktop.ViewModels;

namespace Lorbenia.Desktop.Views;

public partial class ChatView : UserControl
{
  public ChatView()
  {
    InitializeComponent();
    // Direct plus Bubble routing lets drags over child controls reach these handlers too.
    AddHandler(DragDrop.DragOverEvent, OnOver, RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
    AddHandler(DragDrop.DragLeaveEvent, (_, _) => DropHint.IsVisible = false, RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
    AddHandler(DragDrop.DropEvent, OnDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
  }
  private static bool HasFiles(DragEventArgs e) => e.DataTransfer.Contains(DataFormat.File);
  private void OnOver(object? sender, DragEventArgs e)
  {
    var ok = HasFiles(e);
    e.DragEffects = ok ? DragDropEffects.Copy : DragDropEffects.None;
    DropHint.IsVisible = ok;
    e.Handled = true;
  }
  private async void OnDrop(object? sender, DragEventArgs e)
  {
    DropHint.IsVisible = false;
    e.Handled = true;
    // Nothing happens unless the DataContext is a ChatViewModel and the drag carries files.
    if (DataContext is not ChatViewModel chat || e.DataTransfer.TryGetFiles() is not { } files) return;
    // Items without a local path give null and are filtered out, so three items with one non-local
    // yield two paths.
    var paths = files.Select(i => i.TryGetLocalPath()).OfType<string>().ToList();
    if (paths.Count > 0) await chat.Drop(paths);
  }
}
