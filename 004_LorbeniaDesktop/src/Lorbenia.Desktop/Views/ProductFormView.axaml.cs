using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Lorbenia.Core.Text;
using Lorbenia.Desktop.ViewModels;

namespace Lorbenia.Desktop.Views;

public partial class ProductFormView : UserControl
{
    private static readonly FilePickerFileType Images = new(null)
    {
        Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.webp" },
    };

    public ProductFormView() => InitializeComponent();

    /// <summary>Satu foto utama.</summary>
    private void PickImage(object? sender, RoutedEventArgs e) => Pick(false);

    /// <summary>Foto galeri tambahan.</summary>
    private void PickGallery(object? sender, RoutedEventArgs e) => Pick(true);

    private async void Pick(bool gallery)
    {
        if (DataContext is not ProductFormViewModel vm
            || TopLevel.GetTopLevel(this) is not { } top)
            return;

        var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = L.T("catalog.photo.pick"),
            AllowMultiple = false,
            FileTypeFilter = new[] { Images },
        });
        if (files.Count == 0) return;

        var props = await files[0].GetBasicPropertiesAsync();
        await using var stream = await files[0].OpenReadAsync();
        await vm.Upload(files[0].Name, (long)(props.Size ?? 0), stream, gallery);
    }
}
