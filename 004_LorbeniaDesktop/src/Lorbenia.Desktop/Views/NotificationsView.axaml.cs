/*
 * Avalonia user control that loads its XAML layout, optionally binding the main window view model.
 */
using Lorbenia.Desktop.ViewModels;
using Avalonia.Controls;

namespace Lorbenia.Desktop.Views;

public partial class NotificationsView : UserControl
{
    public NotificationsView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chains to the parameterless constructor, so the layout exists before DataContext is set.
    /// </summary>
    public NotificationsView(MainWindowViewModel vm) : this()
    {
        DataContext = vm;
    }
}
