using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Lorbenia.Core.Catalog;

/// <summary>
/// The files behind a store row: saving a store without its old pictures would grow the
/// tenant's storage forever.
/// </summary>
public static class MediaKeys
{
    public const long MaxBytes = 5 * 1024 * 1024;

    /// <summary>The content-store key behind a stored URL (tenants/...).</summary>
    public static string Of(string url)
    {
        var at = url.IndexOf("/tenants/", StringComparison.Ordinal);
        // The key starts after the first "/tenants/" slash: ".../x/tenants/a/b.png" gives
        // "tenants/a/b.png". A URL without it gives "".
        return at < 0 ? "" : url[( at + 1 )..];
    }

    /// <summary>The picture types and size a store accepts.</summary>
    public static string? Check(string fileName, long length)
    {
        var ext = Path.GetExtension(fileName).ToLowerInvariant();
        // Gif is not accepted here, unlike chat images.
        if (ext is not ( ".png" or ".jpg" or ".jpeg" or ".webp" ))
            return "catalog.err.image_type";
        // Exactly 5 MB is still accepted.
        return length <= MaxBytes ? null : "catalog.err.image_size";
    }

    /// <summary>Pictures a save would orphan: the ones dropped or replaced, not re-entered.</summary>
    public static IEnumerable<string> Orphans(IEnumerable<string> dropped, IEnumerable<string> kept)
        => dropped.Where(u => u.Length > 0 && !kept.Contains(u)).Distinct();
}
