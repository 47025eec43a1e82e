/*
 * Rotates the picture by a quarter turn and moves the annotations so they stay over the same
 * content. The image change is delegated to an inner `ReplaceImageAction`. Positions are computed
 * once, in the constructor, from the old image's size. Blur annotations get new start and end
 * points. Every other annotation is translated by the amount its ink-bounds centre moves; the
 * shape itself is not rotated. After either direction, `Retarget` points every image-sampling
 * annotation at the current bitmap and refreshes the composite layers.
 */
using System.Windows;
using System.Windows.Media.Imaging;
using ScreenshotTool.Drawing;
using ScreenshotTool.Views;

namespace ScreenshotTool.History.Actions;

public class RotateShotAction : IHeavyUndoableAction
{
    private readonly EditorCanvas _editor;
    private readonly ReplaceImageAction _image;
    private readonly List<(BlurAnnotation b, Point oldS, Point oldE, Point newS, Point newE)> _blurs = [];
    private readonly List<(Annotation a, Vector delta)> _moved = [];

    /// <summary>
    /// A positive angle means clockwise: (x,y) becomes (h−y, x), otherwise (y, w−x). For a 100×50
    /// image, (10,20) maps clockwise to (30,10) and counter-clockwise to (20,90).
    /// </summary>
    public static Point MapPoint(Point p, double degrees, double w, double h)
        => degrees > 0 ? new Point(h - p.Y, p.X) : new Point(p.Y, w - p.X);

    public static Rect MapRect(Rect r, double degrees, double w, double h)
        => new(MapPoint(r.TopLeft, degrees, w, h), MapPoint(r.BottomRight, degrees, w, h));

    public RotateShotAction(EditorCanvas editor, BitmapSource oldImage, BitmapSource newImage, double degrees,
                            IEnumerable<Annotation> annotations)
    {
        _editor = editor;
        _image = new ReplaceImageAction(editor, oldImage, newImage, degrees > 0 ? "Rotate CW" : "Rotate CCW");

        double w = oldImage.PixelWidth, h = oldImage.PixelHeight;
        foreach (var a in annotations)
        {
            if (a is BlurAnnotation b)
            {
                var src = b.LogicalBounds;                      // pre-rotation, in editor space
                src.Offset(b.Offset.X, b.Offset.Y);
                var dst = MapRect(src, degrees, w, h);          // post-rotation, in editor space
                var off = b.Offset;
                // The offset is subtracted again, so the blur keeps its offset and only its start
                // and end points change to cover the mapped area.
                _blurs.Add((b, b.Start, b.End, dst.TopLeft - off, dst.BottomRight - off));
            }
            else
            {
                var ib = a.InkBounds;
                // Annotations with empty ink bounds have no centre to map, so they are not moved.
                if (ib.IsEmpty) continue;
                ib.Offset(a.Offset.X, a.Offset.Y);
                var c = new Point(ib.X + ib.Width / 2, ib.Y + ib.Height / 2);   // offset-inclusive
                _moved.Add((a, MapPoint(c, degrees, w, h) - c));
            }
        }
    }

    public string Description => _image.Description;

    public long RetainedBytes => _image.RetainedBytes;

    public void Execute()
    {
        _image.Execute();
        // `Undo` subtracts this same stored delta, so both directions use the geometry captured at
        // construction.
        foreach (var (a, d) in _moved) a.Offset += d;
        foreach (var (b, _, _, ns, ne) in _blurs) { b.Start = ns; b.End = ne; }
        Retarget();
    }

    public void Undo()
    {
        _image.Undo();
        foreach (var (a, d) in _moved) a.Offset -= d;
        foreach (var (b, os, oe, _, _) in _blurs) { b.Start = os; b.End = oe; }
        Retarget();
    }

    private void Retarget()
    {
        // This loops over every annotation in the editor, not only the ones passed to the
        // constructor.
        var img = _editor.CurrentScreenshot?.Image;
        if (img is null) return;
        foreach (var a in _editor.Annotations)
        {
            switch (a)
            {
                case BlurAnnotation bl: bl.Source = img; break;
                case HighlighterAnnotation hl: hl.Source = img; break;
                case SpotlightAnnotation sl: sl.Source = img; break;
                case MagnifierAnnotation mg: mg.Source = img; break;
            }
        }
        _editor.RefreshCompositeLayers();
    }
}
