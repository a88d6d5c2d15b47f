using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Lorbenia.Desktop.ViewModels;

namespace Lorbenia.Desktop.Views;

public partial class WorkspaceView : UserControl
{
    // The chat panel is shown in its own ChatWindow, tied to the window that
    // hosts this view.
    private ChatWindow? chat;

    public WorkspaceView()
    {
        InitializeComponent();
        // Attach/detach the chat window with the visual tree. Reacting to
        // DataContext too covers a view model that arrives or changes after
        // the view is attached.
        AttachedToVisualTree += (_, _) => Attach();
        DataContextChanged += (_, _) => Attach();
        DetachedFromVisualTree += (_, _) => Detach();
    }

    private void Attach()
    {
        // Release the previous chat window first, so both events firing never leave two open.
        Detach();
        // Stays null unless hosted in a Window with a WorkspaceViewModel.
        if (DataContext is WorkspaceViewModel vm && TopLevel.GetTopLevel(this) is Window window)
            chat = new ChatWindow(window, vm.Chat);
    }

    private void Detach()
    {
        chat?.Release();
        chat = null;
    }

}
