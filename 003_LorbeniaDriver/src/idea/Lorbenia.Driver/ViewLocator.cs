using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Lorbenia.Driver.ViewModels;

namespace Lorbenia.Driver;

/// <summary>Resolves a view from its view-model by naming convention: Foo.ViewModels.BarViewModel → Foo.Views.BarView.</summary>
public sealed class ViewLocator : IDataTemplate
{
    public Control Build(object? data)
    {
        if (data is null) return null!;
        var name = data.GetType().FullName!.Replace(".ViewModels.", ".Views.").Replace("ViewModel", "View");
        var type = Type.GetType(name);
        return type is not null ? (Control)Activator.CreateInstance(type)! : new TextBlock { Text = name };
    }

    public bool Match(object? data) => data is ViewModelBase;
}
