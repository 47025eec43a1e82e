using System.Windows;
using System.Windows.Input;
using ScreenshotTool.History.Actions;
using ScreenshotTool.Services;
using ScreenshotTool.Services.Imaging;
using ScreenshotTool.Views;

namespace ScreenshotTool.Tools;

/// <summary>
/// Paint Bucket: a single click floods a continuous area of the screenshot
/// or changes the canvas background around it.
/// </summary>
public class PaintBucketTool : ToolBase
{
    public PaintBucketTool(EditorCanvas editor) : base(editor) { }

    public override Cursor? IdleCursor => CursorFactory.PaintBucket();

    public override void OnActivate()
    {
        Editor.DrawingSurface.Cursor = CursorFactory.PaintBucket();
        Editor.ClearSelection();
    }

    public override void OnMouseDown(Point pos, MouseButtonEventArgs e)
    {
        if (Editor.CurrentScreenshot == null) return;
        // Position is rounded, not truncated, so −0.4 still counts as pixel 0.
        int x = (int)Math.Round(pos.X), y = (int)Math.Round(pos.Y);
        bool inBounds = x >= 0 && y >= 0 && x < Editor.CurrentScreenshot.Image.PixelWidth
            && y < Editor.CurrentScreenshot.Image.PixelHeight;
        // Inside the image → fill the continuous area (replacing those pixels with a solid color).
        // Outside it → set the canvas background around the image; a fully transparent color clears it.
        if (inBounds)
        {
            var filled = FloodFill.Fill(Editor.CurrentScreenshot.Image, x, y,
                Editor.Properties.BucketColor, Editor.Properties.BucketTolerance);
            // The old image is kept in the action so Undo can restore the unfilled pixels.
            Editor.UndoStack.Do(new ReplaceImageAction(Editor, Editor.CurrentScreenshot.Image, filled, "Fill"));
        }
        else
        {
            var c = Editor.Properties.BucketColor;
            // Written as #AARRGGBB. Alpha 0 gives null, which clears the background.
            string? color = c.A == 0 ? null : $"#{c.A:X2}{c.R:X2}{c.G:X2}{c.B:X2}";
            string? prev = Editor.CurrentScreenshot.CanvasBackground;
            // An unchanged background adds no undo entry. Case is ignored so hex written in
            // another case still counts as equal.
            if (!string.Equals(prev, color, StringComparison.OrdinalIgnoreCase))
                Editor.UndoStack.Do(new SetCanvasBackgroundAction(Editor, prev, color));
        }
    }
}
