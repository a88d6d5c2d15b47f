using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Lorbenia.Desktop.ViewModels;

/// <summary>
/// The umbrella over the stock list, its adjustments, the stock counts and the
/// transfers between outlets — four sub-tabs.
/// </summary>
public sealed partial class InventoryViewModel : ViewModelBase
{
    public InventoryViewModel() { }

    /// <summary>The stock list screen.</summary>
    public StockViewModel Stock { get; } = new();

    /// <summary>Stock adjustment screen.</summary>
    public AdjustmentsViewModel Adjustments { get; } = new();

    /// <summary>Stock count (audit) screen.</summary>
    public StockTakesViewModel Takes { get; } = new();

    /// <summary>Stock transfer screen.</summary>
    public TransfersViewModel Transfers { get; } = new();

    /// <summary>The active tab.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(OnStock), nameof(OnAdjust), nameof(OnTakes), nameof(OnTransfers))]
    private string tab = "stock";

    /// <summary>Tab visibility.</summary>
    public bool OnStock => Tab == "stock";

    /// <summary>See <see cref="OnStock"/>.</summary>
    public bool OnAdjust => Tab == "adjust";

    /// <summary>See <see cref="OnStock"/>.</summary>
    public bool OnTakes => Tab == "takes";

    /// <summary>See <see cref="OnStock"/>.</summary>
    public bool OnTransfers => Tab == "transfers";

    /// <summary>
    /// Switches tab and starts the screen behind the one taken.
    /// </summary>
    [RelayCommand]
    private async Task Show(string value)
    {
        // The tab flips before Start is awaited, so the pane shows at once. "stock" starts nothing
        // here because StockViewModel starts itself from its constructor. Every switch calls Start
        // again, not only the first one. An unknown value leaves every On* flag false.
        Tab = value;
        await (value switch
        {
            "adjust" => Adjustments.Start(),
            "takes" => Takes.Start(),
            "transfers" => Transfers.Start(),
            _ => Task.CompletedTask,
        });
    }
}
