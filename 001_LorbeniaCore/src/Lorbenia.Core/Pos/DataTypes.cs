namespace Lorbenia.Core.Pos;

/// Data konfigurasi kasir.
public sealed record PosCfg(
    string ReceiptPrefix = "RCP",
    bool DineIn = false,
    string DefaultPayment = "cash",
    string Costing = "",
    string Address = "",
    string Phone = "",
    bool AllowOverselling = false);

/// Data client intent pembayaran.
public sealed record PayIntent(string Signature, string ClientRef, string NoRef, string Date);

/// Baris pelanggan terpilih.
public sealed record CustomerRow(string Id, string Name, string Phone, bool Member, long Points, string? PriceGroupId = null);

/// Snapshot order ditahan.
public sealed record HeldOrder(
    string Id,
    long At,
    IReadOnlyList<CartLine> Lines,
    CustomerRow? Customer = null,
    string TableId = "",
    string TableName = "",
    string OrderType = "",
    string Note = "",
    long Discount = 0,
    long RedeemPoints = 0,
    bool ServiceWaived = false,
    Promo? Voucher = null,
    string VoucherCode = "");
