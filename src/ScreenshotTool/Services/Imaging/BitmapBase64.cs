using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;

namespace ScreenshotTool.Services.Imaging;

public static class BitmapBase64
{
    // BitmapSource doesn't override GetHashCode/Equals, so key by identity — a value-equal
    // copy decodes once more, which is the cost being avoided rather than a correctness issue.
    private static readonly ConditionalWeakTable<BitmapSource, string> _encodeCache = new();

    // PNG encoding is the slow part here, so the result is cached per source and
    // repeated callers reuse it.
    public static string ToBase64(BitmapSource source)
    {
        if (_encodeCache.TryGetValue(source, out var encoded))
            return encoded;
        using var ms = new MemoryStream();
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(source));
        encoder.Save(ms);
        var b64 = Convert.ToBase64String(ms.ToArray());
        // Cache only read-only sources: a later mutation would otherwise serve stale text.
        if (source.IsFrozen)
            _encodeCache.AddOrUpdate(source, b64);
        return b64;
    }

    /// <summary>
    /// Returns null for blank input and for any malformed Base64 or undecodable image data, because
    /// every exception here is swallowed.
    /// </summary>
    public static BitmapSource? FromBase64(string base64)
    {
        if (string.IsNullOrWhiteSpace(base64)) return null;
        try
        {
            var bytes = Convert.FromBase64String(base64);
            using var ms = new MemoryStream(bytes);
            var img = new BitmapImage();
            img.BeginInit();
            // OnLoad decodes the whole image during EndInit, so the stream can be
            // disposed by the `using` afterwards.
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.StreamSource = ms;
            img.EndInit();
            // Freezing makes the image read-only. That satisfies the frozen-only rule of the
            // encode cache, so the entry below never goes stale.
            img.Freeze();
            // The string we already have maps straight back to this frozen instance,
            // so the inverse encode is free too.
            _encodeCache.AddOrUpdate(img, base64);
            return img;
        }
        catch
        {
            return null;
        }
    }
}
