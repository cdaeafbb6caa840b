using System.Globalization;
using TellaVia.Core.Data;

namespace TellaVia.Core.Media;

/// <summary>The product pictures sync group 2 downloads, one folder per store under the data folder.</summary>
public static class ImageCache
{
    public static string Folder(long storeId) =>
        Path.Combine(PosDatabase.Directory, "images", storeId.ToString(CultureInfo.InvariantCulture));

    /// <summary>The cached picture's full path, or null when the file name is blank or not cached.</summary>
    public static string? PathFor(long storeId, string? fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName)) return null;
        // Only the name is taken, so a name from the platform never points outside the folder.
        var path = Path.Combine(Folder(storeId), Path.GetFileName(fileName));
        return File.Exists(path) ? path : null;
    }
}
