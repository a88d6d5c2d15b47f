using Lorbenia.Core.Text;

namespace Lorbenia.Desktop.ViewModels;

/// <summary>
/// A tile whose screen isn't built yet — it shows what it will be and which phase builds it, rather than disabling the tile.
/// </summary>
public sealed class PendingViewModel : ViewModelBase
{
    public PendingViewModel(Tile item)
    {
        Item = item;
        // The text key comes from the tile key, so each tile needs its own "nav.<key>.plan" entry.
        Body = L.T("nav." + item.Key + ".plan");
        Phase = L.T("pending.phase", "C");
    }

    public Tile Item { get; }
    public string Body { get; }
    public string Phase { get; }
}
