/*
 * Restores the whole editor state from captured snapshots: the annotation list as DTOs, optionally
 * the image, and optionally the browser parts. `Execute` applies the after state and `Undo`
 * applies the before state, in the same order: image, then annotations, then browser parts.
 */
using System.Windows;
using System.Windows.Media.Imaging;
using ScreenshotTool.Drawing;
using ScreenshotTool.Services;
using ScreenshotTool.Views;

namespace ScreenshotTool.History.Actions;

public class SnapshotRestoreAction(
    EditorCanvas editor,
    List<AnnotationDto> before,
    List<AnnotationDto> after,
    BitmapSource? beforeImage = null,
    BitmapSource? afterImage = null,
    List<BrowserPartDto>? beforeBrowser = null,
    List<BrowserPartDto>? afterBrowser = null) : IUndoableAction
{
    private readonly EditorCanvas _editor = editor;
    private readonly List<AnnotationDto> _beforeSnapshot = before;
    private readonly List<AnnotationDto> _afterSnapshot = after;
    private readonly BitmapSource? _beforeImage = beforeImage;
    private readonly BitmapSource? _afterImage = afterImage;
    private readonly List<BrowserPartDto>? _beforeBrowser = beforeBrowser;
    private readonly List<BrowserPartDto>? _afterBrowser = afterBrowser;

    public string Description => "Restore step";

    public void Execute()
    {
        // The image is passed on even when it is null, so `RestoreImageForHistory` decides what a
        // missing image means.
        _editor.RestoreImageForHistory(_afterImage);
        _editor.ReplaceAnnotationsFromSnapshot(_afterSnapshot);
        // Browser parts are replaced only when a snapshot of them was supplied; a null list leaves
        // the current parts as they are.
        if (_afterBrowser != null) _editor.SetBrowserPartsRaw(EditorCanvas.FromDtos(_afterBrowser));
    }

    public void Undo()
    {
        _editor.RestoreImageForHistory(_beforeImage);
        _editor.ReplaceAnnotationsFromSnapshot(_beforeSnapshot);
        if (_beforeBrowser != null) _editor.SetBrowserPartsRaw(EditorCanvas.FromDtos(_beforeBrowser));
    }
}
