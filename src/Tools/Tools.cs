using System;
using System.Windows;
using System.Windows.Input;
using ScreenshotTool.Drawing;
using ScreenshotTool.History.Actions;
using ScreenshotTool.Services;
using ScreenshotTool.Views;

namespace ScreenshotTool.Tools;

public abstract class ToolBase
{
    protected EditorCanvas Editor { get; }
    protected ToolBase(EditorCanvas editor) => Editor = editor;

    public virtual void OnActivate() { }
    /// <summary>The cursor shown over the canvas when this tool is active.</summary>
    public virtual System.Windows.Input.Cursor IdleCursor => Cursors.Cross;
    public virtual void OnDeactivate() { }
    public virtual void OnMouseDown(Point pos, MouseButtonEventArgs e) { }
    public virtual void OnMouseMove(Point pos, MouseEventArgs e) { }
    public virtual void OnMouseUp(Point pos, MouseButtonEventArgs e) { }
    public virtual void OnKeyDown(KeyEventArgs e) { }
    /// <summary>Tools that place annotations directly under the cursor (stickers) must own
    /// hit-testing while active: otherwise a click lands on the *topmost annotation in
    /// z-order* — with a huge image sticker on top, a tiny text near the bottom-right
    /// corner would win the click and refuse the drop.</summary>
    public virtual bool OwnsCanvasHitTesting => false;
    /// <summary>Esc cancel hook — abandons any in-flight gesture (the ghost, a drag state).
    /// Only called while this tool is active.</summary>
    public virtual void CancelGesture() { }
}

public class TextTool : ToolBase
{
    public TextTool(EditorCanvas editor) : base(editor) { }

    // A real I-beam over the canvas.
    public override Cursor IdleCursor => Cursors.IBeam;

    public override void OnActivate()
    {
        Editor.DrawingSurface.Cursor = Cursors.IBeam;
        Editor.SetSelection(null);
    }

    public override void OnMouseDown(Point pos, MouseButtonEventArgs e)
    {
        // Double-click an existing Text box to edit it in place.
        if (e.ClickCount == 2 && Editor.FindAnnotationAt(pos) is TextAnnotation existing)
        {
            existing.BeginEdit(false);
            return;
        }

        var p = Editor.Properties;
        var text = new TextAnnotation
        {
            FontFamilyName = p.TextFontFamily,
            FontSizeValue = p.TextFontSize,
            TextColor = p.TextColor,
            Weight = p.TextWeight,
            FontStyleValue = p.TextStyle,
            Underline = p.TextUnderline,
            Direction = p.TextDirection,
            Alignment = p.TextAlign,
            BackgroundColor = p.TextBgColor,
            BackgroundOpacity = p.TextBgOpacity,
            BorderColor = p.TextBorderColor,
            BorderThicknessValue = p.TextBorderThickness,
            BorderPaddingValue = p.TextBorderPadding,
            BoxWidth = p.TextBoxWidth,
            BoxHeight = p.TextBoxHeight,
            VerticalAlign = p.TextVerticalAlign,
            AutoFontSize = p.TextAutoFontSize,
            Position = pos,
            Text = ""
        };
        AnnotationHelper.ApplyShadowDefaults(text, p);
        // "Num" toggle: the new text becomes a numbered step (text + a badge above it).
        if (p.TextNumbered && FreeTier.AllowedNewSteps(NumberBadge.CountIn(Editor.Annotations), 1, FreeTier.IsPro) > 0)
        {
            text.Number = NumberBadge.NextNumber(Editor.Annotations);
            text.Numbered = true;
        }
        Editor.InsertAnnotation(text);
        // The undo entry is pushed after insertion, so undo removes an annotation that is already
        // on the canvas.
        Editor.UndoStack.Push(new AddAnnotationAction(Editor, text));
        Editor.SetSelection(text);
        Editor.MarkSelectionJustPlaced();
        // Editing starts last, after the box is inserted and selected.
        text.BeginEdit(false);
        // One-shot by default — keep the tool switched for chained placements (Shift+click).
        if ((Keyboard.Modifiers & ModifierKeys.Shift) == 0)
            Editor.CurrentTool = ToolType.Selection;
    }
}

public class StickerTool : ToolBase
{
    // Displayed colour for emoji stickers: the "cursor" vector takes the theme's cursor
    // ink while a style theme is set, so the placed sticker stays visible on the theme
    // card. Everything else keeps the chosen sticker colour.
    private static System.Windows.Media.Color ColorFor(ToolProperties p) =>
        p.StickerEmoji == "vec:cursor" && !string.IsNullOrEmpty(SettingsService.Current.StyleThemeId)
            ? Drawing.VectorStickers.CursorInk
            : p.StickerColor;
    private const double DragThreshold = 4; // px before a press becomes "drag to size"
    private string _ghostKey = ""; // what the current ghost represents (emoji+size / image path)
    private Drawing.Annotation? _ghost;
    private System.Windows.Media.Imaging.BitmapSource? _imageBitmap;
    private Point _downPos;
    private bool _pressed, _dragging;

    public StickerTool(EditorCanvas editor) : base(editor) { }
    public override bool OwnsCanvasHitTesting => true;

    public override void OnActivate()
    {
        Editor.DrawingSurface.Cursor = Cursors.Cross;
        Editor.SetSelection(null);
        // Ghost only lives while the cursor is over the image — leaving it would drop a
        // lone (0.55-opacity) emoji stuck at the last hover position.
        Editor.DrawingSurface.MouseLeave += OnSurfaceMouseLeave;
    }

    public override void OnDeactivate()
    {
        // This must pair with the subscription in OnActivate, or a second activation would attach
        // the handler twice.
        Editor.DrawingSurface.MouseLeave -= OnSurfaceMouseLeave;
        // Capture is taken only on press, so it is released only then.
        if (_pressed) Editor.DrawingSurface.ReleaseMouseCapture();
        _pressed = false; _dragging = false;
        RemoveGhost();
    }

    private void OnSurfaceMouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
    {
        // While pressed, the mouse is captured and the drag ghost must stay visible outside the
        // surface.
        if (!_pressed && _ghost != null) _ghost.Visibility = Visibility.Hidden;
    }

    // ----- press → hover/drag ghost → release to place -----

    public override void OnMouseDown(Point pos, MouseButtonEventArgs e)
    {
        _downPos = pos;
        _pressed = true;
        _dragging = false;
        EnsureGhost();
        // The press shows the default-size preview at once. It is replaced only if the press
        // becomes a drag.
        PlaceGhostDefault(pos);
        Editor.DrawingSurface.CaptureMouse();
    }

    public override void OnMouseMove(Point pos, MouseEventArgs e)
    {
        EnsureGhost();
        if (_ghost is null) return;
        if (_pressed)
        {
            // Once the threshold is crossed, dragging stays on until release, even if the cursor
            // comes back near the press point.
            if (!_dragging && (pos - _downPos).Length >= DragThreshold) _dragging = true;
            if (_dragging) PlaceGhostDragged(pos);
        }
        else
        {
            PlaceGhostDefault(pos);
            _ghost.Visibility = Visibility.Visible;
        }
    }

    public override void OnMouseUp(Point pos, MouseButtonEventArgs e)
    {
        if (!_pressed) return;
        _pressed = false;
        Editor.DrawingSurface.ReleaseMouseCapture();

        var p = Editor.Properties;
        Drawing.Annotation sticker;

        if (p.StickerImagePath is { } path)
        {
            // This reuses the bitmap EnsureGhost loaded on press. It only loads again if that
            // earlier load failed.
            var bmp = _imageBitmap ?? StickerLibrary.Load(path);
            if (bmp is null)
            {
                // Clearing the path changes the ghost key, so the next EnsureGhost builds an emoji
                // ghost.
                p.StickerImagePath = null;   // stale pick → fall back to the emoji next time
                RemoveGhost();
                return;
            }
            double w, h; Point top;
            // A plain click places the sticker at the press point, not the release point.
            if (!_dragging)
            {
                (w, h, top) = ImageRectDefault(bmp, _downPos);
            }
            else
            {
                (w, h, top) = ImageRectForDrag(bmp, pos);
            }
            sticker = new Drawing.ImageAnnotation { Source = bmp, Position = top, ImageWidth = w, ImageHeight = h };
        }
        else
        {
            double size; Point center;
            if (!_dragging)
            {
                // A plain click uses the configured size, not the 16–512 drag range.
                size = p.StickerSize;
                center = _downPos;
            }
            else
            {
                (size, center) = EmojiForDrag(pos);
            }
            sticker = new Drawing.StickerAnnotation { Center = center, Emoji = p.StickerEmoji, Size = size, Color = ColorFor(p) };
        }

        // The drag flag is cleared before the ghost is removed, so the next press starts from a
        // plain click.
        _dragging = false;
        RemoveGhost();
        AnnotationHelper.ApplyShadowDefaults(sticker, p);
        Editor.InsertAnnotation(sticker);
        Editor.UndoStack.Push(new ScreenshotTool.History.Actions.AddAnnotationAction(Editor, sticker));
        Editor.SetSelection(sticker);
        Editor.MarkSelectionJustPlaced();

        // One-shot by default — back to Selection after one placement (unless Shift held,
        // which keeps the sticker tool for chained placements), mirrors TextTool.
        if ((Keyboard.Modifiers & ModifierKeys.Shift) == 0)
            Editor.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (Editor.CurrentTool == ToolType.Sticker) Editor.CurrentTool = ToolType.Selection;
            }));
    }

    public override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        CancelGesture();
        Editor.CurrentTool = ToolType.Selection;
        e.Handled = true;
    }

    public override void CancelGesture()
    {
        if (_pressed) Editor.DrawingSurface.ReleaseMouseCapture();
        _pressed = false;
        _dragging = false;
        if (_ghost != null) _ghost.Visibility = Visibility.Hidden;
    }

    // ----- sizing preview / commit math -----

    /// <summary>Image sticker: natural pixel size, scaled down so a single drop covers at
    /// most half the screenshot in each direction (never below 8 px). Aspect is preserved
    /// (both sides use the same scale).</summary>
    private (double w, double h, Point top) ImageRectDefault(System.Windows.Media.Imaging.BitmapSource bmp, Point center)
    {
        double w = bmp.PixelWidth, h = bmp.PixelHeight;
        // Big imported PNGs are scaled down to fit within half the screenshot.
        var screen = Editor.CurrentScreenshot?.Image;
        if (screen != null)
        {
            // The cap is the scale that fits half the screenshot in each direction. Limiting k to
            // 1 means small images are never enlarged. For example, a 2000×1000 image on a
            // 1920×1080 screenshot gives cap = min(0.48, 0.54) = 0.48, so the result is 960×480.
            var cap = Math.Min(screen.PixelWidth * 0.5 / w, screen.PixelHeight * 0.5 / h);
            var k = Math.Min(1.0, cap);
            // The 8 px floor is applied to each side separately, after scaling.
            w = Math.Max(8, w * k); h = Math.Max(8, h * k);
        }
        return (w, h, new Point(center.X - w / 2, center.Y - h / 2));
    }

    /// <summary>Drag: the larger drag extent sets the image's size (height follows the
    /// aspect ratio); the anchor (press point) stays fixed, so the image grows toward the
    /// drag direction — like emoji drag-sizing.</summary>
    private (double w, double h, Point top) ImageRectForDrag(System.Windows.Media.Imaging.BitmapSource bmp, Point pos)
    {
        var aspect = bmp.PixelWidth > 0 ? (double)bmp.PixelHeight / bmp.PixelWidth : 1.0;
        var dx = pos.X - _downPos.X;
        var dy = pos.Y - _downPos.Y;
        // A vertical drag is turned into a width through the aspect ratio, and the wider of the
        // two wins. For example, a 200×100 image (aspect 0.5) dragged dx=60, dy=50 gives w =
        // max(60, 100) = 100 and h = 50. The 0.01 floor keeps a zero aspect from dividing by zero.
        var w = Math.Max(8, Math.Max(Math.Abs(dx), Math.Abs(dy) / Math.Max(0.01, aspect)));
        var h = w * aspect;
        // When the drag goes left or up, the press point becomes the right or bottom edge instead
        // of the left or top.
        var left = dx >= 0 ? _downPos.X : _downPos.X - w;
        var top = dy >= 0 ? _downPos.Y : _downPos.Y - h;
        return (w, h, new Point(left, top));
    }

    /// <summary>Emoji: the larger drag extent sets the size (16–512), anchored at the press point.</summary>
    private (double size, Point center) EmojiForDrag(Point pos)
    {
        var dx = pos.X - _downPos.X;
        var dy = pos.Y - _downPos.Y;
        var size = Math.Clamp(Math.Max(Math.Abs(dx), Math.Abs(dy)), 16, 512);
        // Grow toward the drag direction, from the press point as an anchor corner.
        var cx = _downPos.X + (Math.Sign(dx == 0 ? 1 : dx) * size) / 2;
        var cy = _downPos.Y + (Math.Sign(dy == 0 ? 1 : dy) * size) / 2;
        return (size, new Point(cx, cy));
    }

    /// <summary>The semi-transparent preview shown while hovering or dragging to size the sticker.</summary>
    private void EnsureGhost()
    {
        var p = Editor.Properties;
        // Rebuild the ghost when the represented sticker changes — emoji type/size or the
        // selected image file.
        var key = p.StickerImagePath is { } path ? "img:" + path : "emoji:" + p.StickerEmoji + ":" + p.StickerSize;
        // The key includes the emoji size, so changing the size also rebuilds the ghost.
        if (_ghost is not null && key == _ghostKey) return;
        RemoveGhost();
        _ghostKey = key;
        if (p.StickerImagePath is { } imagePath)
        {
            // Kept for the drop in OnMouseUp, so the image is loaded once per ghost.
            _imageBitmap = StickerLibrary.Load(imagePath);
            // If the load fails, no ghost is made. Because _ghost stays null, the next EnsureGhost
            // tries the load again, and OnMouseMove bails out until then.
            if (_imageBitmap is null) return;
            _ghost = new Drawing.ImageAnnotation
            {
                Source = _imageBitmap,
                ImageWidth = _imageBitmap.PixelWidth,
                ImageHeight = _imageBitmap.PixelHeight,
            };
        }
        else
        {
            _imageBitmap = null;
            _ghost = new Drawing.StickerAnnotation { Emoji = p.StickerEmoji, Size = p.StickerSize, Color = ColorFor(p) };
        }
        _ghost.Opacity = 0.55;
        // The ghost sits under the cursor, so it must not take the clicks it previews.
        _ghost.IsHitTestVisible = false;
        _ghost.Visibility = Visibility.Hidden;
        // It lives in the selection layer rather than being inserted as an annotation, so it gets
        // no undo entry.
        Editor.SelectionLayer.Children.Add(_ghost);
    }

    private void PlaceGhostDefault(Point center)
    {
        switch (_ghost)
        {
            case Drawing.StickerAnnotation emoji:
                emoji.Size = Editor.Properties.StickerSize;
                emoji.Center = center;
                break;
            case Drawing.ImageAnnotation img when _imageBitmap is not null:
                (double w, double h, Point top) = ImageRectDefault(_imageBitmap, center);
                img.ImageWidth = w; img.ImageHeight = h; img.Position = top;
                break;
        }
    }

    private void PlaceGhostDragged(Point pos)
    {
        switch (_ghost)
        {
            case Drawing.StickerAnnotation emoji:
                (double size, Point c) = EmojiForDrag(pos);
                emoji.Size = size;
                emoji.Center = c;
                break;
            case Drawing.ImageAnnotation img when _imageBitmap is not null:
                (double w, double h, Point origin) = ImageRectForDrag(_imageBitmap, pos);
                img.ImageWidth = w; img.ImageHeight = h; img.Position = origin;
                break;
        }
        if (_ghost is not null) _ghost.Visibility = Visibility.Visible;
    }

    private void RemoveGhost()
    {
        if (_ghost is null) return;
        Editor.SelectionLayer.Children.Remove(_ghost);
        _ghost = null;
        // Resetting the key forces the next EnsureGhost to build a fresh ghost.
        _ghostKey = "";
    }
}
