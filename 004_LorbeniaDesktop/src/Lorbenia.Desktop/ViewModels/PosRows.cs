using Lorbenia.Core.Pos;
using Lorbenia.Core.Text;
using Lorbenia.Desktop.Infrastructure;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Lorbenia.Desktop.ViewModels;

// One line of the cart as the screen shows it: formatted amounts, badges, and
// the serials held for it.
public sealed record CartRow(CartLine Line, string Unit, string Total, string Original, string Qty, string Detail, string Promo, bool Tier, bool Kitchen = false, int Index = 0, IReadOnlyList<string>? Extras = null, string Serials = "", bool Loose = false)
{
	public bool HasSerials => Serials.Length > 0;
	public bool HasExtras => Extras is { Count: > 0 };
	public string Key => Line.Key;

	// Ordered but not yet sent to the kitchen.
	public bool Unsent => Kitchen && Line.Qty > Line.Sent;

	public bool HasBadges => HasPromo || Tier || Unsent;
	public string Code => Line.Code;
	public bool HasDetail => Detail.Length > 0;
	public bool HasPromo => Promo.Length > 0;
	public bool Discounted => Original.Length > 0;
}

// One payment taken towards a sale.
public sealed record Tender(string Method, string Label, long Amount, string Text, string Ref = "");

// One variant of a product, with its price and stock already formatted.
public sealed record VariantChoice(CatalogVariant Variant, string Price, string Stock);

// The variants of one product, for the cashier to choose between.
public sealed partial class VariantSheet : ObservableObject
{
	private PosViewModel _pos;
	private CatalogProduct _product;

	public VariantSheet(PosViewModel pos, CatalogProduct product)
	{
		_pos = pos;
		_product = product;
		Variants = [.. _product.Variants.Select(Choice)];
	}

	public string Title => _product.Name;

	public IReadOnlyList<VariantChoice> Variants { get; }

	[RelayCommand]
	private void Pick(VariantChoice choice)
	{
		_pos.Choose(_product, choice.Variant, null);
	}

	private VariantChoice Choice(CatalogVariant v)
	{
		return new VariantChoice(v, Fmt.Money(v.Price), _product.Stocked ? L.T("pos.stock", Fmt.Qty(v.Qty), _product.Unit) : "");
	}
}

// One tappable option in a modifier group.
public sealed partial class ModChoice : ObservableObject
{
	public ModChoice(ModifierOption data)
	{
		Data = data;
		Text = data.Price == 0 ? data.Name : data.Name + " · " + (data.Price > 0 ? "+" : "-") + Fmt.Money(Math.Abs(data.Price));
	}

	public ModifierOption Data { get; }
	public string Text { get; }

	// Raised whenever the option is switched on or off.
	public event Action<ModChoice>? Toggled;

	[ObservableProperty]
	public partial bool On { get; set; }

	partial void OnOnChanged(bool value)
	{
		Toggled?.Invoke(obj: this);
	}
}

// One modifier group on a product card: its options, and whether the
// cashier has picked enough to let the product into the cart.
public sealed record ModGroupView(ModifierGroup Data, IReadOnlyList<ModChoice> Options)
{
	public string Title => Data.Name;
	public bool Required => Data.Need > 0;

	// A short rule caption, so the cashier sees what to do.
	public string Rule => Data switch
	{
		{ Need: > 0, MaxSelect: > 0 } when Data.MaxSelect == Data.Need => L.T("pos.mod.rule.exact", Data.Need),
		{ Need: > 0, MaxSelect: > 0 } => L.T("pos.mod.rule.range", Data.Need, Data.MaxSelect),
		{ Need: > 0 } => L.T("pos.mod.rule.min", Data.Need),
		{ MaxSelect: > 0 } => L.T("pos.mod.rule.max", Data.MaxSelect),
		_ => L.T("pos.mod.rule.free")
	};

	public int Count => Options.Count(o => o.On);
	public bool Met => Data.Accepts(Count);
}
