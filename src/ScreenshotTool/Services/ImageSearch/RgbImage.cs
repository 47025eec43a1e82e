/*
 * Converts a WPF bitmap into a packed 3-byte RGB buffer with any transparency blended onto white.
 * It also supplies resized copies and single-channel or grayscale float planes for matching.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ScreenshotTool.Services.ImageSearch;

/// <summary>Obraz RGB (8 bitów na kanał), przezroczystość złożona na białym tle.</summary>
public sealed class RgbImage
{
    public required int Width { get; init; }
    public required int Height { get; init; }
    public required byte[] Rgb { get; init; }

    public static RgbImage FromBitmap(BitmapSource source)
    {
        // Converting to Bgra32 fixes the byte order to B, G, R, A, so the loop can index channels
        // directly.
        BitmapSource bgra = source.Format == PixelFormats.Bgra32
            ? source : new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        int w = bgra.PixelWidth, h = bgra.PixelHeight;
        int stride = w * 4;
        var buf = new byte[stride * h];
        bgra.CopyPixels(buf, stride, 0);
        var rgb = new byte[w * h * 3];
        for (int s = 0, d = 0; s < buf.Length; s += 4, d += 3)
        {
            // Na białym tle: kanał = channel * alpha + 255 * (1 - alpha).
            byte a = buf[s + 3];
            if (a == 255)
            {
                // Reorders BGR to RGB.
                rgb[d] = buf[s + 2]; rgb[d + 1] = buf[s + 1]; rgb[d + 2] = buf[s];
            }
            else
            {
                int inv = 255 - a;
                // Integer blend with truncation. Example: a=128 over a 0 channel gives 255·127/255
                // = 127.
                rgb[d] = (byte)((buf[s + 2] * a + 255 * inv) / 255);
                rgb[d + 1] = (byte)((buf[s + 1] * a + 255 * inv) / 255);
                rgb[d + 2] = (byte)((buf[s] * a + 255 * inv) / 255);
            }
        }
        return new RgbImage { Width = w, Height = h, Rgb = rgb };
    }

    /// <summary>Przeskalowanie każdego kanału osobno do wymiaru nw×nh.</summary>
    public RgbImage Resize(int nw, int nh)
    {
        // When the size is unchanged, the same instance and buffer are returned, not a copy.
        if (nw == Width && nh == Height) return this;
        var dst = new byte[nw * nh * 3];
        for (int channel = 0; channel < 3; channel++)
        {
            var plane = new float[Width * Height];
            for (int i = 0; i < plane.Length; i++) plane[i] = Rgb[i * 3 + channel];
            var resized = Planes.Resize(plane, Width, Height, nw, nh);
            for (int i = 0; i < resized.Length; i++)
                dst[i * 3 + channel] = (byte)Math.Clamp((int)(resized[i] + 0.5f), 0, 255);
        }
        return new RgbImage { Width = nw, Height = nh, Rgb = dst };
    }

    /// <summary>
    /// c selects the channel: 0 red, 1 green, 2 blue.
    /// </summary>
    public float[] Channel(int c)
    {
        var r = new float[Width * Height];
        for (int i = 0; i < r.Length; i++) r[i] = Rgb[i * 3 + c];
        return r;
    }

    public float[] Gray()
    {
        var g = new float[Width * Height];
        for (int i = 0, s = 0; i < g.Length; i++, s += 3)
            g[i] = 0.299f * Rgb[s] + 0.587f * Rgb[s + 1] + 0.114f * Rgb[s + 2];
        return g;
    }
}
