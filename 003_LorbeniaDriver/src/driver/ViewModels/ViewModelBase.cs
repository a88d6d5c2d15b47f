/*
 * Shared observable base for the view models, adding nothing to ObservableObject.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Lorbenia.Driver.ViewModels;

public abstract class ViewModelBase : ObservableObject;
