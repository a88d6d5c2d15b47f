using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

using Lorbenia.Core.Net;
using CoreLocal = Lorbenia.Core.Settings.LocalSettings;

namespace Lorbenia.Core.Auth;

/// <summary>
/// Raised when the stored binding cannot be decrypted, parsed or read.
/// </summary>
public sealed class UnreadableBinding(Exception inner) : Exception(inner.Message, inner);

/// <summary>
/// One refresh binding for one origin, stored as a single protected blob
/// (DPAPI, current-user scope).
/// </summary>
public sealed class DeviceStore(string? root = null)
{
    private readonly string directory = root ?? CoreLocal.Directory;

    private string File => Path.Combine(
        directory, "device-" + Scope + ".bin");

    // Development and production keep independent records, and each
    // origin gets its own file, keyed by a hash of the origin.
    private static string Scope => (Endpoint.IsDevelopment ? "debug-" : "release-") +
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Endpoint.Origin)))[..12].ToLowerInvariant();

    public Binding? Read()
    {
        if (!System.IO.File.Exists(File)) return null;
        try
        {
            var stored = System.IO.File.ReadAllBytes(File);
            // DPAPI is Windows only; elsewhere the file is kept as written.
            var bound = JsonSerializer.Deserialize<Binding>(OperatingSystem.IsWindows()
                ? ProtectedData.Unprotect(stored, null, DataProtectionScope.CurrentUser)
                : stored);
            return bound?.Origin == Endpoint.Origin ? bound : null;
        }
        catch (Exception ex) when (
            ex is CryptographicException or JsonException or IOException)
        {
            throw new UnreadableBinding(ex);
        }
    }

    public void Save(Binding binding)
    {
        Directory.CreateDirectory(directory);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(binding with { Origin = Endpoint.Origin });
        var options = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write };
        if (OperatingSystem.IsWindows())
            bytes = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
        else
        {
            // Without DPAPI the file is readable by its owner only.
            System.IO.File.Delete(File + ".tmp");
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        }
        // write-then-rename: a crash mid-write must not leave a torn file
        // in place of the previous binding.
        using (var stream = new FileStream(File + ".tmp", options))
            stream.Write(bytes);
        System.IO.File.Move(File + ".tmp", File, overwrite: true);
    }

    public void Clear()
    {
        if (System.IO.File.Exists(File)) System.IO.File.Delete(File);
    }
}
