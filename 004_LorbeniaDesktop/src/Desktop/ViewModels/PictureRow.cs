using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Lorbenia.Desktop.Infrastructure;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Lorbenia.Desktop.ViewModels;

/// <summary>One row of a picture list; Load fills in its image.</summary>
public sealed partial class PictureRow : ObservableObject
{
    public PictureRow(string url) => Url = url;
    public string Url { get; }

    [ObservableProperty]
    private Bitmap? image;

    /// <summary>
    /// Image stays null until the load completes. Setting it raises change notification so a bound
    /// view fills in.
    /// </summary>
    public async Task Load() => Image = await ImageCache.Load(Url, 360);
}
