using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Media.Imaging;

namespace ScreenshotTool.Services;

/// <summary>
/// An in-process clipboard of annotation objects for Copy/Cut/Paste.  The copy
/// is also put on the system clipboard, marked with a token in a format of its
/// own and optionally with a flattened preview image, so other applications
/// receive the picture and a later paste can tell whether the system clipboard
/// still holds this copy.
/// </summary>
public static class AnnotationClipboard
{
    // Clipboard format that carries the copy's token.
    private const string TokenFormat = "ScreenSlinger.Objects";

    private static string? _token;
    // Whether the token was actually written to the system clipboard.
    private static bool _tokenInClipboard;
    // The clipboard sequence number when the copy was set (0 means unknown).
    private static uint _sequenceWhenSet;

    public static List<AnnotationDto>? Contents { get; private set; }
    public static BitmapSource? BackgroundImage { get; private set; }
    public static string? SourcePath { get; private set; }
    public static int PasteCount { get; set; }
    public static bool HasContent => Contents is { Count: > 0 };

    /// <summary>
    /// Whether this copy can still be pasted: the clipboard has not changed
    /// since, or it still carries this copy's token.
    /// </summary>
    public static bool IsFresh()
    {
        // A background image with no objects still counts as something to paste.
        if (!HasContent && BackgroundImage is null) return false;
        if (_token is null) return false;
        // An unchanged sequence number answers without opening the clipboard at all.
        if (SequenceUnchanged()) return true;
        // The sequence changed and the token was never written, so nothing on the clipboard can be
        // this copy.
        if (!_tokenInClipboard) return false;
        // Never block on a clipboard another process is holding.
        if (!AppClipboard.Current.IsFree()) return false;
        try
        {
            if (!AppClipboard.Current.ContainsData(TokenFormat)) return false;
            if (AppClipboard.Current.GetData(TokenFormat) is not Stream stream) return false;
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            return Encoding.UTF8.GetString(ms.ToArray()) == _token;
        }
        catch { return false; }
    }

    private static bool SequenceUnchanged()
    {
        // A sequence of 0 means unknown and never matches.
        try { return _sequenceWhenSet != 0 && AppClipboard.Current.Sequence() == _sequenceWhenSet; }
        catch { return false; }
    }

    /// <summary>
    /// Puts the copied objects on the system clipboard as well.  Returns false,
    /// and keeps the previous copy, if the system clipboard could not be written.
    /// </summary>
    public static bool Set(IEnumerable<AnnotationDto> dtos,
        BitmapSource? backgroundImage = null, string? sourcePath = null,
        BitmapSource? preview = null)
    {
        // The objects are copied to a list first. If the clipboard write fails, nothing is
        // remembered and the previous copy stays.
        var list = dtos.ToList();
        var token = NewToken();
        try { ExportService.SetClipboardWithRetry(BuildData(token, preview)); }
        catch (Exception ex)
        {
            ErrorLog.LogException(ex, "AnnotationClipboard.Set");
            return false;
        }
        // Remember resets _tokenInClipboard to false, so it must be set to true after this call.
        Remember(list, backgroundImage, sourcePath, token);
        _tokenInClipboard = true;
        NoteSequence();
        return true;
    }

    /// <summary>
    /// Records the copy at once and writes it to the system clipboard as soon
    /// as the clipboard is free.
    /// </summary>
    public static void SetWhenFree(IEnumerable<AnnotationDto> dtos,
        BitmapSource? backgroundImage = null, string? sourcePath = null,
        BitmapSource? preview = null, Action<string>? notify = null,
        Func<string, Action?>? showWaiting = null, ClipboardRetry? retry = null,
        Action? copied = null)
    {
        // The copy is recorded in memory before the clipboard is free, so pasting inside the app
        // works while the write waits.
        var token = Remember(dtos, backgroundImage, sourcePath);
        NoteSequence();
        try { ExportService.CopyWhenFree(BuildData(token, preview), () =>
            {
                // If a newer copy was made while waiting, _token differs and this write does not
                // mark that copy as on the clipboard.
                _tokenInClipboard = _token == token;
                NoteSequence();
                copied?.Invoke();
            }, notify, showWaiting, retry); }
        catch (Exception ex) { ErrorLog.LogException(ex, "AnnotationClipboard.SetWhenFree"); }
    }

    /// <summary>
    /// "N" gives 32 hex digits with no hyphens.
    /// </summary>
    private static string NewToken() => Guid.NewGuid().ToString("N");

    /// <summary>
    /// The copy recorded in memory; returns its token.
    /// </summary>
    private static string Remember(IEnumerable<AnnotationDto> dtos, BitmapSource? backgroundImage,
        string? sourcePath, string? token = null)
    {
        Contents = dtos.ToList();
        BackgroundImage = backgroundImage;
        SourcePath = sourcePath;
        // A new copy restarts the paste offset at the first step.
        PasteCount = 0;
        _token = token ?? NewToken();
        _tokenInClipboard = false;
        return _token;
    }

    /// <summary>The preview image, if any, and the token in one data object.</summary>
    private static DataObject BuildData(string token, BitmapSource? preview)
    {
        DataObject data = preview is null ? new DataObject() : ExportService.BuildImageDataObject(preview, false);
        // The token is stored as a UTF-8 stream, and IsFresh reads it back as a stream.
        data.SetData(TokenFormat, new MemoryStream(Encoding.UTF8.GetBytes(token)), false);
        return data;
    }

    private static void NoteSequence()
    {
        try { _sequenceWhenSet = AppClipboard.Current.Sequence(); }
        catch { _sequenceWhenSet = 0; }
    }

    /// <summary>
    /// How far to move pasted objects: to the given point if there is one; for a
    /// copy from another file, not at all unless it would lie outside the image,
    /// then to its centre; otherwise 20 more pixels down and right per paste.
    /// </summary>
    public static Vector PasteDelta(Rect bounds, Point? at, string? currentPath, Rect imageRect)
    {
        // Empty bounds put the centroid at the origin.
        var centroid = bounds.IsEmpty ? new Point(0, 0) : new Point(bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 2);
        // An explicit point moves the centroid onto it. With empty bounds the point is ignored.
        if (at is { } p && !bounds.IsEmpty)
            return p - centroid;
        // Paths are compared ignoring case.
        if (SourcePath != null && !string.Equals(SourcePath, currentPath, StringComparison.OrdinalIgnoreCase))
        {
            // Objects from another file keep their place if any part overlaps the image.
            if (bounds.IsEmpty || bounds.IntersectsWith(imageRect))
                return new Vector(0, 0);
            // For an 800×600 image and a centroid at (1000, 100), the delta is (-600, 200). The
            // centre is taken from the size alone, not from imageRect's position.
            return new Point(imageRect.Width / 2, imageRect.Height / 2) - centroid;
        }
        PasteCount++;
        // The first paste moves 20 px, the second 40 px, each measured from the copied position.
        var offset = 20 * PasteCount;
        return new Vector(offset, offset);
    }

    public static void Clear()
    {
        Contents = null;
        BackgroundImage = null;
        SourcePath = null;
        PasteCount = 0;
        // With no token, IsFresh returns false whatever the recorded sequence number is.
        _token = null;
        _tokenInClipboard = false;
    }
}
