/*
 * Places a magnifier by dragging a source rectangle. Two temporary rectangle annotations trace the
 * drag. On release they are removed, and if the rectangle is at least 8×8 pixels, a
 * MagnifierAnnotation is added that shows it enlarged by the configured zoom beside the source,
 * with an undo entry. A non-null _preview marks an active drag.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using ScreenshotTool.Drawing;
using ScreenshotTool.History.Actions;
using ScreenshotTool.Views;

namespace ScreenshotTool.Tools;

public class MagnifierTool : ToolBase
{
    private RectangleAnnotation? _previewDark;
    private RectangleAnnotation? _preview;
    private Point _startPoint;

    public MagnifierTool(EditorCanvas editor) : base(editor) { }

    public override void OnActivate()
    {
        Editor.DrawingSurface.Cursor = Cursors.Cross;
        Editor.SetSelection(null);
    }

    public override void OnMouseDown(Point pos, MouseButtonEventArgs e)
    {
        if (Editor.CurrentScreenshot == null) return;
        _startPoint = pos;
        // Two rectangles over each other — dark underneath, white dashes on top, both narrow —
        // so the selection rectangle is visible on both bright and dark backgrounds.
        _previewDark = new RectangleAnnotation
        {                                                     // ~0.67 opacity
            Start = pos, End = pos, Stroke = Color.FromArgb(170, 32, 32, 32),
            StrokeThickness = 3, ShadowEnabled = false
        };
        _preview = new RectangleAnnotation
        {
            Start = pos, End = pos, Stroke = Color.FromRgb(255, 255, 255),
            StrokeThickness = 1.5, Dashed = true, ShadowEnabled = false
        };
        Editor.InsertAnnotation(_previewDark);
        Editor.InsertAnnotation(_preview);
        // Capturing the mouse lets the release arrive even when the pointer leaves the surface.
        Editor.DrawingSurface.CaptureMouse();
    }

    public override void OnMouseMove(Point pos, MouseEventArgs e)
    {
        if (_preview == null) return;
        _preview.End = pos;
        if (_previewDark != null) _previewDark.End = pos;
    }

    public override void OnMouseUp(Point pos, MouseButtonEventArgs e)
    {
        if (_preview == null) return;
        Editor.DrawingSurface.ReleaseMouseCapture();
        // The previews go before the size check, so a too-small drag leaves nothing behind.
        Editor.ExtractAnnotation(_preview);
        if (_previewDark != null) Editor.ExtractAnnotation(_previewDark);
        _preview = null;
        _previewDark = null;

        // Min and Abs accept a drag in any direction: press (100,50), release (40,90) gives x 40,
        // y 50, 60×40.
        var srcRect = new Rect(
            Math.Min(_startPoint.X, pos.X), Math.Min(_startPoint.Y, pos.Y),
            Math.Abs(pos.X - _startPoint.X), Math.Abs(pos.Y - _startPoint.Y));

        if (srcRect.Width < 8 || srcRect.Height < 8 || Editor.CurrentScreenshot == null) return;

        double zoom = Editor.Properties.MagnifierZoom;
        var magSize = new Size(srcRect.Width * zoom, srcRect.Height * zoom);
        var image = Editor.CurrentScreenshot.Image;

        // The view goes 24 px right of the source, or 24 px left of it (at least 0) if it would
        // pass the image's right edge: source x 100–160, zoom 2 gives width 120 and destX 184; on
        // a 250-wide image, 304 > 250, so destX = max(0, 100−120−24) = 0.
        double destX = srcRect.Right + 24;
        if (destX + magSize.Width > image.PixelWidth) destX = Math.Max(0, srcRect.Left - magSize.Width - 24);
        double destY = srcRect.Bottom + 24;
        if (destY + magSize.Height > image.PixelHeight) destY = Math.Max(0, srcRect.Top - magSize.Height - 24);

        var mag = new MagnifierAnnotation
        {
            Source = image,
            SourceRect = srcRect,
            Zoom = zoom,
            Circle = Editor.Properties.MagnifierCircle,
            Position = new Point(destX, destY),
        };
        AnnotationHelper.ApplyShadowDefaults(mag, Editor.Properties);
        // Inserted first, then pushed on the undo stack, as with the other drawing tools.
        Editor.InsertAnnotation(mag);
        Editor.UndoStack.Push(new AddAnnotationAction(Editor, mag));
        Editor.SetSelection(mag);
        Editor.MarkSelectionJustPlaced();
    }
}
