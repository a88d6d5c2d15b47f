/*
 * Holds one sale in a list, deriving a localized status label and a reversed flag from its status
 * code.
 */
using Lorbenia.Core.Text;
using Lorbenia.Desktop.Infrastructure;

namespace Lorbenia.Desktop.ViewModels;

public sealed record SaleRow(string Id, string Ref, string Time, string Total,
	string Status, string Method, string Items, long Amount = 0)
{
	/// <summary>
	/// The translation key is built from the status, so "refunded" looks up "sale.status.refunded".
	/// </summary>
	public string StatusLabel => L.T("sale.status." + Status);
	public bool Reversed => Status is "voided" or "refunded" or "void";
}
