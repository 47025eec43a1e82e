using System.IO;
using System.Windows.Media.Imaging;

namespace ScreenshotTool.Services;

/// <summary>Writes a bitmap to a PNG file (the folder is made when missing).</summary>
public static class PngSaver
{
    public static void Save(BitmapSource image, string path)
    {
        var folder = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));
        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        encoder.Save(stream);
    }
}
