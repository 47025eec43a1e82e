using System.Windows.Media.Imaging;
using ScreenshotTool.Services;
using ScreenshotTool.Services.Imaging;
using ScreenshotTool.Services.Video;

namespace ScreenshotTool.Models;

public class Screenshot
{
    private BitmapSource? _image;
    private const int LoadFailureMemoryMs = 5_000;
    private long _loadFailedAt;

    /// <summary>Full image on disk.</summary>
    public required string FilePath { get; init; }

    public required DateTime CapturedAt { get; init; }

    public bool IsVideo => VideoFiles.IsVideo(FilePath);

    /// <summary>Full image as needed; reloaded from disk when released, a placeholder while loading fails.</summary>
    public required BitmapSource Image
    {
        get
        {
            if (_image is not null) return _image;
            // A failed load is remembered for 5 s of monotonic TickCount64 time, so repeated
            // getter calls return the placeholder instead of hitting the disk each time.
            if (_loadFailedAt != 0 && Environment.TickCount64 - _loadFailedAt < LoadFailureMemoryMs)
                return MissingImage;
            var decoded = ScreenshotStorage.ReloadImageFromDisk(FilePath);
            if (decoded is null)
            {
                _loadFailedAt = Environment.TickCount64;
                return MissingImage;
            }
            // A success clears the failure so a later release and reload is not blocked.
            _loadFailedAt = 0;
            _image = ImageDpi.To96(decoded);
            return _image;
        }
        init
        {
            // Before editing or sizing, the canvas always works at 96 DPI, even if the provided bitmap is a DPI copy.
            _image = ImageDpi.To96(value);
        }
    }

    /// <summary>
    /// Lets the next Image access retry the disk at once.
    /// </summary>
    public void ForgetLoadFailure() => _loadFailedAt = 0;

    private static BitmapSource CreateMissingImage()
    {
        // A 1×1 placeholder at 96 DPI, frozen so one shared instance can be used across threads.
        var image = BitmapSource.Create(1, 1, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, new byte[4], 4);
        image.Freeze();
        return image;
    }

    public static readonly BitmapSource MissingImage = CreateMissingImage();

    /// <summary>Whether the full bitmap is currently held in memory.</summary>
    public bool IsFullImageLoaded => _image is not null;

    /// <summary>Current Image must not be freed; the next ReloadImageFromDisk would show old disk state.</summary>
    public bool ImageDirty { get; set; }

    /// <summary>Does nothing while <see cref="ImageDirty"/>.</summary>
    public void ReleaseFullImage()
    {
        // A dirty image is the only copy of its edits, so it is never dropped here.
        if (ImageDirty) return;
        _image = null;
    }

    /// <summary>When selected and the full image is released: only this copy is shown, Image is reloaded on AI/save.</summary>
    public BitmapSource? DisplayImage { get; set; }

    public BitmapSource? Thumbnail { get; set; }

    /// <summary>Annotation canvas background; null when none is set.</summary>
    public string? CanvasBackground { get; set; }
}
