/*
 * Lets the user switch modifier options for one product line, enforcing each group's selection
 * limit as options toggle. It keeps a live price, a readiness flag and a hint naming the first
 * unsatisfied group. The constructor wraps every group and option in view objects, applies
 * defaults, then subscribes to toggles. Changed runs on each toggle and refreshes the derived
 * properties and Add's availability. Add passes the picks, trimmed note, quantity and pack to
 * PosViewModel.Add.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lorbenia.Core.Pos;

namespace Lorbenia.Desktop.ViewModels;

/// <summary>
/// Modifier picker: toggling an option re-totals the add button, and Add is
/// allowed only while every modifier group is satisfied.
/// </summary>
public sealed partial class ModsSheet : ObservableObject
{
    private readonly PosViewModel pos;
    private readonly CatalogProduct product;
    private readonly CatalogVariant? variant;
    private readonly CatalogBatch? batch;
    private readonly long unit;
    private readonly PackUnit? pack;

    public string Title { get; }

    public IReadOnlyList<ModGroupView> Groups { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(QtyText), nameof(AddText))]
    private double qty;
    [ObservableProperty] private string note;

    /// <summary>
    /// Invariant "0.###" drops trailing zeros: 2 shows "2" and 1.5 shows "1.5".
    /// </summary>
    public string QtyText => Qty.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Recomputed on every read from the options currently on, across all groups in order.
    /// </summary>
    public IEnumerable<ModPick> Picked =>
        Groups.SelectMany(g => g.Options).Where(o => o.On).Select(o => new ModPick(o.Data.Id, o.Data.Name, o.Data.Price));

    /// <summary>
    /// Modifier prices are combined with the unit price first, then multiplied by Qty, then rounded
    /// by GoRound before formatting.
    /// </summary>
    public string AddText =>
        Core.Text.L.T("pos.add.for", Infrastructure.Fmt.Money(Pricing.GoRound(Pricing.WithModifiers(unit, Picked.Select(p => p.Price)) * Qty)));

    /// <summary>
    /// Add is enabled only while every group reports Met, and with no groups it is always enabled.
    /// </summary>
    public bool CanAdd => Groups.All(g => g.Met);

    /// <summary>Why something is missing.</summary>
    public string Hint => Groups.FirstOrDefault(g => !g.Met) is { } group
        ? Core.Text.L.T("pos.mod.need", group.Title)
        : "";

    public bool HasHint => Hint.Length > 0;

    private bool settling;

    public ModsSheet(
        PosViewModel pos, CatalogProduct product, CatalogVariant? variant, CatalogBatch? batch,
        IReadOnlyList<ModifierGroup> groups, string note, double qty, PackUnit? pack = null)
    {
        this.pos = pos;
        this.pack = pack;
        this.product = product;
        this.variant = variant;
        this.batch = batch;
        this.note = note;
        this.qty = qty;
        // The sheet prices the unit actually picked.
        unit = Packing.Sell(variant?.Price ?? product.Price, pack?.Factor ?? 1, pack?.Price);
        Title = variant is null ? product.Name : $"{product.Name} · {variant.Name}";
        Groups = [.. groups.Select(g => new ModGroupView(g, [.. g.Options.Select(o => new ModChoice(o))]))];
        foreach (var group in Groups)
            foreach (var option in group.Options)
            {
                // Defaults are applied before Toggled is subscribed, so building the sheet does
                // not run Changed.
                option.On = group.Data.Defaults().Contains(option.Data);
                option.Toggled += Changed;
            }
    }

    private void Changed(ModChoice choice)
    {
        // Changed sets On on other options itself, which raises Toggled again; the settling flag
        // makes those nested calls return at once.
        if (settling) return;
        settling = true;
        var group = Groups.First(g => g.Options.Contains(choice));
        // A group with MaxSelect 1 acts like radio buttons: turning one option on turns the rest
        // off.
        if (choice.On && group.Data.MaxSelect == 1)
            foreach (var other in group.Options.Where(o => !ReferenceEquals(o, choice))) other.On = false;
        else if (choice.On && group.Data.MaxSelect > 0 && group.Count > group.Data.MaxSelect)
            choice.On = false;
        settling = false;
        // The picks changed, so price, readiness and hint are re-announced and the Add command
        // re-queries CanAdd.
        OnPropertyChanged(nameof(AddText));
        OnPropertyChanged(nameof(CanAdd));
        OnPropertyChanged(nameof(Hint));
        OnPropertyChanged(nameof(HasHint));
        AddCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private void Step(string delta) => Qty = Math.Max(1, Qty + double.Parse(delta, System.Globalization.CultureInfo.InvariantCulture));

    [RelayCommand(CanExecute = nameof(CanAdd))]
    private void Add() => pos.Add(product, variant, batch, [.. Picked], Note.Trim(), Qty, pack);
}
