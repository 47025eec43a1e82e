/*
 * Turns drag-and-drop data into a frozen BitmapSource. ReadAsync tries sources in a fixed order:
 * raw PNG formats, then virtual-file contents, then a WPF bitmap. Only after those does it use a
 * link found by FindUrl, which FromUrlAsync downloads or decodes from a base64 data: link. Every
 * byte source goes through Decode, which uses TooLarge to check the first frame's size from the
 * header before a full decode. Decode then applies the EXIF orientation and copies the pixels into
 * a 32-bit bitmap with Materialize. TooLarge increments a shared static counter, and ReadAsync
 * compares it to stop trying other formats once a refusal has happened.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ScreenshotTool.Services;

namespace ScreenshotTool.Services;

/// <summary>读取拖拽数据:图像数据(PNG/文件内容/Bitmap)优先于链接,链接再异步下载。</summary>
public static class DroppedImageReader
{
    /// <summary>
    /// 40L &lt;&lt; 20 is 40 × 1,048,576 = 41,943,040 bytes. FromUrlAsync applies this cap to both
    /// the declared Content-Length and the actual body length.
    /// </summary>
    private const long MaxDownload = 40L << 20;

    /// <summary>落地图片的像素上限:解码前先读文件头做廉价预检,防止超大图或解压炸弹耗尽内存。</summary>
    public const long MaxPixels = 250_000_000;

    /// <summary>
    /// This only checks which formats are advertised and reads no payload. A true result does not
    /// guarantee that ReadAsync yields an image, because any text format counts as a possible link.
    /// </summary>
    public static bool MayContainImage(IDataObject data) =>
        data.GetDataPresent("PNG") || data.GetDataPresent("image/png") ||
        data.GetDataPresent(CaptureDragData.DataFormat) ||
        data.GetDataPresent("FileGroupDescriptorW") ||
        data.GetDataPresent(DataFormats.Bitmap) ||
        UrlFormats.Any(data.GetDataPresent);

    public static async System.Threading.Tasks.Task<BitmapSource?> ReadAsync(IDataObject data)
    {
        // Snapshot the refusal counter so the check below can tell whether decoding either PNG
        // format was refused for size.
        int refused0 = TooLargeRefusals;
        foreach (var native in new[] { "PNG", "image/png" })
        {
            // A missing format gives null from Get and then from Bytes, and Decode returns null
            // for null or input shorter than 8 bytes, so the loop just moves to the next format.
            var bmp = Decode(Bytes(Get(data, native)));
            if (bmp != null) return bmp;
        }
        // 预检已拒收大图时,不再从其它格式重复读取
        if (TooLargeRefusals != refused0) return null;
        // FileGroupDescriptorW only announces a virtual file; the actual bytes are read from the
        // FileContents format.
        if (data.GetDataPresent("FileGroupDescriptorW"))
        {
            var bmp = Decode(Bytes(Get(data, "FileContents")));
            if (bmp != null) return bmp;
        }
        if (Get(data, DataFormats.Bitmap) is BitmapSource bitmap)   // 图像数据优先于链接
        {
            // Freezing makes the bitmap immutable so it can be used from other threads.
            if (bitmap.CanFreeze) bitmap.Freeze();
            return bitmap;
        }
        string? url = FindUrl(data);
        // A download is attempted only when none of the image-data formats produced a bitmap.
        return url != null ? await FromUrlAsync(url) : null;
    }

    /// <summary>按优先级逐个探测的链接格式</summary>
    private static readonly string[] UrlFormats = { "UniformResourceLocatorW", "text/x-moz-url", "UniformResourceLocator", "Text", "UnicodeText" };

    public static string? FindUrl(IDataObject data)
    {
        foreach (var fmt in UrlFormats)
        {
            // Stream data is decoded as ASCII only for the legacy UniformResourceLocator format;
            // every other stream format is read as UTF-16.
            string? raw = Get(data, fmt) switch
            {
                string s => s,
                MemoryStream ms => fmt == "UniformResourceLocator" ? Encoding.ASCII.GetString(ms.ToArray())
                                                                   : Encoding.Unicode.GetString(ms.ToArray()),
                _ => null,
            };
            // text/x-moz-url 是两行(URL + 标题),只取首个非空行
            string? line = raw?.Split('\n', '\r', '\0').FirstOrDefault(l => l.Trim().Length > 0)?.Trim();
            if (line != null && (line.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || line.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                || line.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase)))
                return line;
        }
        return null;
    }

    /// <summary>支持 http(s) 与 base64 编码的 data: 链接</summary>
    public static async System.Threading.Tasks.Task<BitmapSource?> FromUrlAsync(string url)
    {
        try
        {
            if (url.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            {
                // For "data:image/png;base64,AAAA", the header before the first comma must contain
                // ";base64". Data links without it return null.
                int comma = url.IndexOf(',');
                if (comma < 0 || !url.Substring(0, comma).Contains(";base64",
                        StringComparison.OrdinalIgnoreCase)) return null;
                var raw = Convert.FromBase64String(url[(comma + 1)..]);
                return Decode(raw);
            }
            // ResponseHeadersRead lets the Content-Length header be checked before the body is
            // read.
            using var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            if (!resp.IsSuccessStatusCode) return null;
            // When Content-Length is absent the pattern is false, so the body is read and its real
            // length is checked at the next step.
            if (resp.Content.Headers.ContentLength is > MaxDownload) return null;
            var bytes = await resp.Content.ReadAsByteArrayAsync();
            return bytes.Length > MaxDownload ? null : Decode(bytes);
        }
        catch (Exception ex)
        {
            // Invalid base64, network errors, the 20-second timeout and other failures all end
            // here: they are logged and give null.
            ErrorLog.LogException(ex, "Drop/Url");
            return null;
        }
    }

    /// <summary>先读文件头预检尺寸,再解码并按 EXIF 方向摆正</summary>
    public static BitmapSource? Decode(byte[] bytes)
    {
        if (bytes == null || bytes.Length < 8) return null;
        try
        {
            using var ms = new MemoryStream(bytes);
            // With DelayCreation and no caching, only the header is parsed, so dimensions are
            // known without decoding pixels.
            var probe = BitmapDecoder.Create(ms, BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
            if (probe.Frames.Count > 0 && TooLarge(probe.Frames[0].PixelWidth, probe.Frames[0].PixelHeight)) return null;
            // The same stream is rewound so the full decoder reads from the start.
            ms.Position = 0;
            // OnLoad decodes everything immediately, which lets the MemoryStream be disposed when
            // the method returns.
            var decoder = BitmapDecoder.Create(ms, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            if (decoder.Frames.Count == 0) return null;
            var frame = decoder.Frames[0];
            int orient = ExifOrientation(frame);
            frame.Freeze();
            // The result is always a frozen 96 DPI bitmap in a 32-bit format, with orientation
            // already applied.
            return Materialize(Orient(frame, orient));
        }
        catch { return null; }
    }

    /// <summary>测试钩子:设置后拒收提示交给它处理,不弹通知</summary>
    public static Action<string>? TooLargeNoticeOverrideForTests { get; set; }
    /// <summary>
    /// Only TooLarge increments this counter; ReadAsync reads it to detect a refusal.
    /// </summary>
    public static int TooLargeRefusals { get; private set; }

    public static bool TooLarge(long width, long height)
    {
        // Multiplication is done in long. For example, 20000×15000 = 300,000,000 exceeds the cap
        // and is refused, while 10000×10000 = 100,000,000 passes. Non-positive dimensions are not
        // refused.
        if (width <= 0 || height <= 0 || width * height <= MaxPixels) return false;
        ErrorLog.LogMessage($"[paste] image too large: {width}x{height}");
        TooLargeRefusals++;
        var msg = string.Format(L.T("paste.ImageTooLarge"), width, height);
        // When the test hook is set, the message goes to the hook and no toast is shown.
        if (TooLargeNoticeOverrideForTests is { } sink) { sink(msg); return true; }
        // The toast is queued on the UI dispatcher so it works from any calling thread. Without a
        // current Application, no toast appears, but the refusal is still counted.
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            ScreenshotTool.Views.ToastWindow.ShowToast(msg)));
        return true;
    }

    /// <summary>按 EXIF 方向值摆正像素</summary>
    public static BitmapSource Orient(BitmapSource source, int orientation)
    {
        // The match covers EXIF values 2 to 8; 1, 0 and any other value return the source
        // unchanged. For example, 6 rotates 90° clockwise, and 5 and 7 combine a rotation with a
        // horizontal mirror.
        Transform? xform = orientation switch
        {
            2 => new ScaleTransform(-1, 1),
            3 => new RotateTransform(180),
            4 => new ScaleTransform(1, -1),
            5 => new TransformGroup { Children = { new RotateTransform(90), new ScaleTransform(-1, 1) } },
            6 => new RotateTransform(90),
            7 => new TransformGroup { Children = { new RotateTransform(270), new ScaleTransform(-1, 1) } },
            8 => new RotateTransform(270),
            _ => null,                                          // 1:恒等
        };
        if (xform is null) return source;
        var transformed = new TransformedBitmap(source, xform);
        transformed.Freeze();
        return transformed;
    }

    private static int ExifOrientation(BitmapFrame frame)
    {
        // Anything other than a ushort orientation, including missing metadata or a query
        // exception, is treated as 1, meaning no transform.
        try { return (frame.Metadata as BitmapMetadata)?.GetQuery("System.Photo.Orientation") is ushort v ? v : 1; }
        catch { return 1; }
    }

    internal static BitmapSource Materialize(BitmapSource frame)
    {
        var fmt = frame.Format;
        // These three formats already use 4 bytes per pixel; any other format is converted to
        // Bgra32 so that the stride of w×4 is valid.
        var converted = fmt == PixelFormats.Bgra32 || fmt == PixelFormats.Pbgra32 || fmt == PixelFormats.Bgr32
            ? frame : new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);
        int w = converted.PixelWidth, h = converted.PixelHeight, stride = w * 4;
        // For example, a 100×50 image has a stride of 400 and a 20,000-byte buffer.
        byte[] px = new byte[stride * h];
        converted.CopyPixels(px, stride, 0);
        // The copied pixels form a new 96 DPI bitmap that no longer depends on the decoder or the
        // transform chain.
        var bmp = BitmapSource.Create(w, h, 96, 96, converted.Format, null, px, stride);
        bmp.Freeze();
        return bmp;
    }

    private static object? Get(IDataObject data, string format)
    {
        // GetData can throw for some formats; such a failure is treated the same as an absent
        // format.
        try { return data.GetDataPresent(format) ? data.GetData(format) : null; }
        catch { return null; }
    }

    /// <summary>
    /// Byte arrays pass through unchanged; any other object type gives null.
    /// </summary>
    private static byte[]? Bytes(object? raw) => raw switch
    {
        MemoryStream ms => ms.ToArray(),
        Stream s => ReadAll(s),
        byte[] b => b,
        _ => null,
    };

    private static byte[] ReadAll(Stream s)
    {
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// A single client is shared by all downloads; its timeout throws, and FromUrlAsync catches
    /// that.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
}
