/*
 * Loads the image file that ImageCache maps a store id and file name to, decoded at the requested
 * pixel width. Frozen results are memoized per path and width, so repeat requests reuse one
 * bitmap.
 */
using System.Windows.Media.Imaging;
using TellaVia.Core.Media;

namespace TellaVia.App.Media;

public static class Photos
{
    private static readonly Dictionary<string, System.Windows.Media.ImageSource?>
        Memo = new(StringComparer.Ordinal);

    public static System.Windows.Media.ImageSource? Load(long storeId,
        string? fileName, int width)
    {
        var path = ImageCache.PathFor(storeId, fileName);
        if (path == null) return null;

        var key = path + "@" + width;
        if (Memo.TryGetValue(key, out var memoized)) return memoized;

        try
        {
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.UriSource = new Uri(path);
            bmp.DecodePixelWidth = width;   
            // OnLoad reads the whole image during EndInit. Freeze then lets the bitmap be shared
            // across threads.
            bmp.CacheOption = BitmapCacheOption.OnLoad;   
            bmp.EndInit();
            bmp.Freeze();
            Memo[key] = bmp;
            return bmp;
        }
        catch
        {
            // A failed decode is not stored in Memo, so a later call with the same key tries
            // again.
            return null;   
        }
    }
}
