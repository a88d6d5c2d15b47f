/*
 * Switches the purchasing screen between its orders and suppliers tabs, starting the suppliers
 * list whenever that tab is shown.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Lorbenia.Desktop.ViewModels;

public sealed partial class PurchaseViewModel : ViewModelBase
{
    public bool OnOrders => Tab == "orders";
    public bool OnSuppliers => Tab == "suppliers";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(OnOrders)), NotifyPropertyChangedFor(nameof(OnSuppliers))]
    private string tab = "orders";

    public PurchaseListViewModel Orders { get; } = new();
    public SuppliersViewModel Suppliers { get; } = new();

    [RelayCommand]
    private async Task Show(string value)
    {
        Tab = value;
        // Start is awaited on every switch to suppliers, not only the first one.
        if (value == "suppliers") await Suppliers.Start();
    }
}
