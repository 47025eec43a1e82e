using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ScreenshotTool.Services.Imaging;

/// <summary>96 dpi baseline for BitmapSource values. To96 only retags, never resamples.</summary>
public static class ImageDpi
{
    public static bool Is96(BitmapSource image) =>
        Math.Abs(image.DpiX - 96.0) < 0.5 && Math.Abs(image.DpiY - 96.0) < 0.5;

    public static BitmapSource To96(BitmapSource image)
    {
        // Images within half a dpi of 96 (e.g. 96.4) and images with no pixels are returned
        // unchanged.
        if (Is96(image) || image.PixelWidth <= 0 || image.PixelHeight <= 0) return image;

        // 32-bit formats are copied as they are; anything else is converted to Bgra32 first.
        var src = image.Format == PixelFormats.Bgra32 || image.Format == PixelFormats.Pbgra32 || image.Format == PixelFormats.Bgr32
            ? image
            : new FormatConvertedBitmap(image, PixelFormats.Bgra32, null, 0);

        // All three accepted formats use 4 bytes per pixel, so w * 4 is a packed stride with no
        // padding.
        int w = src.PixelWidth, h = src.PixelHeight, stride = w * 4;
        var px = new byte[stride * h];
        src.CopyPixels(px, stride, 0);
        var b = BitmapSource.Create(w, h, 96, 96, src.Format, null, px, stride);
        // Frozen so the result can be shared across threads.
        b.Freeze();
        return b;
    }
}
