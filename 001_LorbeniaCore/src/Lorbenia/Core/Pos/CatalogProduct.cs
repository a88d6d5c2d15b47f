namespace Lorbenia.Core.Pos;

using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>Satu item katalog.</summary>
public sealed record CatalogProduct
{
    /// <summary>ID produk.</summary>
    public string Id { get; init; } = "";
    /// <summary>Kode barang.</summary>
    public string Code { get; init; } = "";
    /// <summary>Nama.</summary>
    public string Name { get; init; } = "";
    /// <summary>Jenis.</summary>
    public string Type { get; init; } = "standard";
    /// <summary>ID kategori.</summary>
    public string CategoryId { get; init; }
    /// <summary>ID merek.</summary>
    public string BrandId { get; init; }
    /// <summary>Satuan.</summary>
    public string Unit { get; init; } = "";
    /// <summary>Deskripsi.</summary>
    public string Description { get; init; } = "";
    /// <summary>URL gambar.</summary>
    public string ImageUrl { get; init; } = "";
    /// <summary>Harga jual satuan dasar (Rupiah).</summary>
    public long Price { get; init; }
    /// <summary>Harga pokok (HPP) satuan dasar (Rupiah).</summary>
    public long Cost { get; init; }
    /// <summary>Harga grosir satuan dasar (Rupiah).</summary>
    public long WholesalePrice { get; init; }
    /// <summary>Tarif PPN (0–100).</summary>
    public double TaxRate { get; init; }
    /// <summary>Klasifikasi pajak: "" (ikut pengaturan toko), "ppn_exclusive", "ppn_inclusive", atau "non_taxable".</summary>
    public string TaxType { get; init; } = "";
    /// <summary>Batas stok minimum (peringatan restock).</summary>
    public int StockAlert { get; init; }
    /// <summary>Apakah produk memakai serial number.</summary>
    public bool HasSerial { get; init; }
    /// <summary>Varian produk.</summary>
    public IReadOnlyList<CatalogVariant> Variants { get; init; } = [];
    /// <summary>Stok tersedia di cabang aktif (satuan dasar, desimal).</summary>
    public double Qty { get; init; }
    /// <summary>Total terjual.</summary>
    public double Sold { get; init; }
    /// <summary>Mode resep: "inventory" atau "production". "" jika bukan bundle.</summary>
    public string RecipeMode { get; init; } = "";
    /// <summary>True untuk item berbasis berat.</summary>
    public bool SoldByWeight { get; init; }
    /// <summary>ID stasiun cetak tiket dapur/bar. "" jika tanpa stasiun.</summary>
    public string Station { get; init; } = "";

    /// <summary>Apakah stok dilacak (bukan layanan atau digital).</summary>
    [JsonIgnore]
    public bool Stocked => Type is not ("service" or "digital");

    /// <summary>True jika jenis bundle (resep/bahan).</summary>
    [JsonIgnore]
    public bool IsBundle => Type == "bundle";
}
