/*
 * Swaps the editor's bitmap for another and back again, keeping the current screenshot's file path
 * and capture time. It keeps both bitmaps alive and reports their combined size through
 * `RetainedBytes`. The caller chooses the description; `RotateShotAction` uses this class for its
 * image change. While the editor has no current screenshot, both directions do nothing.
 */
using System.Windows.Media.Imaging;
using ScreenshotTool.Drawing;
using ScreenshotTool.Models;
using ScreenshotTool.Views;

namespace ScreenshotTool.History.Actions;

public class ReplaceImageAction(EditorCanvas editor, BitmapSource oldImage, BitmapSource newImage, string description = "Replace image") : IHeavyUndoableAction
{
    private readonly EditorCanvas _editor = editor;
    private readonly BitmapSource _oldImage = oldImage;
    private readonly BitmapSource _newImage = newImage;
    private readonly string _description = description;

    public long RetainedBytes => BitmapBytes.Of(_oldImage) + BitmapBytes.Of(_newImage);

    public string Description => _description;

    public void Execute()
    {
        // A new `Screenshot` is built rather than editing the current one, and `UpdateImageOnly`
        // receives it with only `Image` changed.
        if (_editor.CurrentScreenshot == null) return;
        _editor.UpdateImageOnly(new Screenshot
        {
            FilePath = _editor.CurrentScreenshot.FilePath,
            Image = _newImage,
            CapturedAt = _editor.CurrentScreenshot.CapturedAt
        });
    }

    public void Undo()
    {
        if (_editor.CurrentScreenshot == null) return;
        _editor.UpdateImageOnly(new Screenshot
        {
            FilePath = _editor.CurrentScreenshot.FilePath,
            Image = _oldImage,
            CapturedAt = _editor.CurrentScreenshot.CapturedAt
        });
    }
}
