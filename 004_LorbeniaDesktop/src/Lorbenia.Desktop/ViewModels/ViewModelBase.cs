/*
 * Empty abstract base giving derived view models ObservableObject's property-change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Lorbenia.Desktop.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
}
