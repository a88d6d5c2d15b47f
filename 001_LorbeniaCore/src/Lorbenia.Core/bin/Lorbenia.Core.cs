using System.Net.Http;
using System.Text.Json;
using System.Data.Common;
using System.Net.Http.Json;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Net.Http.Headers;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Web;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
namespace Lorbenia.Core.Pos;

/// <summary>
/// Satu baris barang di struk. Total adalah subtotal baris (sudah dikali qty dan
/// didiskon), sedangkan UnitPrice adalah harga satuan setelah modifier (awalan
/// menempel), agar qty × UnitPrice = Total.
/// </summary>
public sealed record ReceiptLine(
    string Name,
    double Qty,
    string Unit,
    long UnitPrice,
    long Total,
    long Discount,
    string Note,
    IReadOnlyList<ReceiptMod>? Mods = null,
    bool Packed = false,
    IReadOnlyList<string>? Serials = null);

/// <summary>Pembayaran pada riwayat penjualan.</summary>
public sealed record ReceiptPayment(string Method, long Amount);

/// <summary>
/// Data struk sebuah penjualan, siap dirender sebagai struk teks (ASCII) maupun PDF.
/// </summary>
public sealed record Receipt(
    string BusinessName,
    string StoreName,
    string Address,
    string Phone,
    string Footer,
    string NoRef,
    string CreatedAt,
    string Cashier,
    string Customer,
    string Table,
    IReadOnlyList<ReceiptLine> Lines,
    long Subtotal,
    long Discount,
    long Tax,
    long Shipping,
    long Total,
    long Paid,
    long Change,
    IReadOnlyList<ReceiptPayment> Payments,
    string Currency,
    bool Offline,
    string Terminal = "",
    string OrderType = "",
    string SaleId = "",
    long Service = 0,
    long Rounding = 0,
    string ServiceLabel = "",
    string IssuedAt = "",
    string EInvoiceUrl = "");
