/*
 * Stores the pairing record as JSON in one file. On Windows the file is encrypted with DPAPI for
 * the current user; elsewhere the JSON is stored as is. Read returns null with Error unset when
 * the file is missing, and null with Error set when it cannot be decrypted, parsed or read.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Lorbenia.Driver.Services;

// 刷り込み情報(永続トークン)。平文では持たない
// 目的: 盗まれても「このマシンの利用者」でなければ読めない
public sealed record Pairing(string Token, string Tenant, string Name, string Origin, DateTime PairedAt);

public sealed class PairingStore
{
    private string file;

    public PairingStore(string file = null) => this.file = file;

    private string FilePath => file ?? Path.Combine(Store.Directory, "pairing.bin");

    // 読みにいって壊れているのと、最初からないのは別の事である。
    public string Error { get; private set; }

    public Pairing Read()
    {
        Error = null;
        if (!File.Exists(FilePath)) return null;
        try
        {
            byte[] cipher = File.ReadAllBytes(FilePath);
            byte[] plain = OperatingSystem.IsWindows() ? ProtectedData.Unprotect(cipher, null, DataProtectionScope.CurrentUser) : cipher;
            Pairing pairing = JsonSerializer.Deserialize<Pairing>(plain, Store.Json);
            // A record whose saved origin differs from the current endpoint reads as unpaired,
            // without setting Error.
            return pairing?.Origin == Core.Net.Endpoint.Origin ? pairing : null;
        }
        catch (Exception e) when (e is CryptographicException or JsonException or IOException)
        {
            Error = e.Message;
            Log.Write("pairing", "unreadable: " + e.Message);
            return null; // 読めないときは、再度「刷り込み」させる
        }
    }

    public void Save(Pairing pairing)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
        // Save always stamps the current origin, whatever the caller passed, so Read's origin
        // check matches on this endpoint.
        byte[] plain = JsonSerializer.SerializeToUtf8Bytes(pairing with { Origin = Core.Net.Endpoint.Origin }, Store.Json);
        byte[] cipher = OperatingSystem.IsWindows() ? ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser) : plain;
        // Writing a .tmp file and then moving it over the target means a failed write leaves the
        // previous file in place.
        File.WriteAllBytes(FilePath + ".tmp", cipher);
        File.Move(FilePath + ".tmp", FilePath, overwrite: true);
    }

    public void Clear()
    {
        if (File.Exists(FilePath)) File.Delete(FilePath);
    }
}

// 刷り込みの失敗。Code は失敗の理由を表す値。
public sealed class PairFailure : Exception
{
    public PairFailure(string code) : base(code) => Code = code;
    public string Code { get; }
}
