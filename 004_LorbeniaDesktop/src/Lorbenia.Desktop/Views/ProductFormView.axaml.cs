using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Lorbenia.Core.Text;
using Lorbenia.Desktop.ViewModels;

namespace Lorbenia.Desktop.Views;

public partial class ProductFormView : UserControl
{
    private static readonly FilePickerFileType Images = new(null)
    {
        Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.webp" },
    };

    public ProductFormView()
    {
        InitializeComponent();
        Loaded += (_, _) => KeepChoices(this);
    }

    /// <summary>The pickers' lists arrive after their values: each picker takes its value again once its list changes.</summary>
    internal static void KeepChoices(Control view)
    {
        foreach (var box in view.GetLogicalDescendants().OfType<ComboBox>())
        {
            Reselect(box);
            // Posted rather than run inline, so the check happens after the picker has finished
            // handling the list change.
            box.Items.CollectionChanged += (_, _) => Dispatcher.UIThread.Post(() => Reselect(box));
        }
    }

    /// <summary>A picker left without a choice by its rebuilt list shows its bound value again: the value
    /// it still holds is dropped first, since the binding only sends a value that differs.</summary>
    private static void Reselect(ComboBox box)
    {
        // A picker that still has a choice is left alone, so a user's selection is never reset.
        if (box.SelectedItem is not null) return;
        foreach (var property in new AvaloniaProperty[] { SelectingItemsControl.SelectedValueProperty, SelectingItemsControl.SelectedItemProperty })
            if (BindingOperations.GetBindingExpressionBase(box, property) is { } binding)
            {
                box.SetCurrentValue(property, null);
                binding.UpdateTarget();
            }
    }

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
        // A cancelled dialog yields an empty list, so nothing is uploaded.
        if (files.Count == 0) return;

        var props = await files[0].GetBasicPropertiesAsync();
        // The stream stays open until Upload completes and is disposed afterwards.
        await using var stream = await files[0].OpenReadAsync();
        // A size the storage provider doesn't report is passed as 0.
        await vm.Upload(files[0].Name, (long)(props.Size ?? 0), stream, gallery);
    }
}
