namespace Lorbenia.Core.Purchasing;

/// <summary>
/// One supplier's form, as typed.
/// </summary>
public sealed record SupplierInput(
    string Name, string Email, string Phone, string Country, string City,
    string Address, string TaxNo, string Opening, string Credit, bool Active);
