using System.Windows;
using ScreenshotTool.Drawing;
using ScreenshotTool.Views;

namespace ScreenshotTool.History.Actions;

/// <summary>
/// Moves an arrow, a callout or a step's pointer to the next side, turning it clockwise.
/// The two endpoints or a paired center/tip change together, also on Undo and Redo.
/// </summary>
public class ChangeSideAction : IUndoableAction
{
    private readonly EditorCanvas _editor;
    private readonly Annotation _target;
    private readonly Point _beforeA, _beforeB, _afterA, _afterB;

    /// <summary>The visible footprint of the change. For a step, the numbered circle is included, not just its click point.</summary>
    public Rect AfterBounds { get; }

    /// <summary>Where the tip lands after the change.</summary>
    public Point AfterTip => _afterB;

    /// <summary>Whether the tip stays inside the given view, with a small tolerance.</summary>
    public static bool StaysInView(Rect view, Point tip)
    {
        var inside = view;
        // The 2 px margin lets a tip that sits exactly on the view edge, or just past it after
        // rounding, still count as inside.
        inside.Inflate(2, 2);
        return inside.Contains(tip);
    }

    public string Description => "Change side";

    public static bool CanChange(Annotation a)
        => a is ArrowAnnotation || a is CalloutAnnotation || a is StepAnnotation { HasPointer: true };

    /// <summary>Whether <paramref name="tip"/> would sit on one of the four faces of <paramref name="region"/>.</summary>
    public static bool TipOnEdge(Point tip, Rect region, double gap)
    {
        var outer = region;
        // The band runs from 4 px inside the region to gap + 4 px outside it. If the region is
        // under 8 px on a side, the negative Inflate leaves inner empty, so anywhere in outer
        // counts.
        outer.Inflate(gap + 4, gap + 4);
        var inner = region;
        inner.Inflate(-4, -4);
        return outer.Contains(tip) && (inner.IsEmpty || !inner.Contains(tip));
    }

    /// <summary>Clockwise, which reads as "next side" on screen where +x is right and +y is down.</summary>
    public static Vector Clockwise(Vector v) => new(-v.Y, v.X);

    /// <summary>Where the pair lands next: the tail turned clockwise, and with a region the tip moved onto the face the new tail points from.</summary>
    public static (Point Tip, Vector Tail) Next(Point tip, Vector tail, Rect? region, double gap)
    {
        // Example: a tail pointing up, (0, -10), turns into (10, 0), pointing right.
        var to = Clockwise(tail);
        // The tip moves only when there is a region, the turned tail is at least 1 long and the
        // tip already sits on a face; otherwise only the tail turns.
        if (region is { } r && to.Length >= 1 && TipOnEdge(tip, r, gap))
        {
            var dir = to / to.Length;
            // The dominant axis of the new tail picks the face, and a 45° tie goes to the left or
            // right face. The tip lands at the middle of that face, gap away from it.
            return (Math.Abs(dir.X) >= Math.Abs(dir.Y)
                ? new Point(dir.X > 0 ? r.Right + gap : r.Left - gap, r.Y + r.Height / 2)
                : new Point(r.X + r.Width / 2, dir.Y > 0 ? r.Bottom + gap : r.Top - gap), to);
        }
        return (tip, to);
    }

    public ChangeSideAction(EditorCanvas editor, Annotation target, Rect? region, double gap)
    {
        _editor = editor;
        _target = target;

        switch (target)
        {
            case ArrowAnnotation ar:
                _beforeA = ar.Start;
                _beforeB = ar.End;
                // The tail runs from End back to Start, and Start is rebuilt as tip + tail, so the
                // arrow keeps its length.
                var (tip, tail) = Next(ar.End, ar.Start - ar.End, region, gap);
                _afterA = tip + tail; _afterB = tip;
                AfterBounds = new Rect(_afterA, _afterB);
                break;
            case StepAnnotation st:
                _beforeA = st.Center;
                _beforeB = st.PointerTip;
                var (stip, stail) = Next(st.PointerTip, st.Center - st.PointerTip, region, gap);
                _afterA = stip + stail; _afterB = stip;
                // A square of Size centred on Center, widened to take in the tip.
                var stepBounds = new Rect(_afterA.X - st.Size / 2, _afterA.Y - st.Size / 2, st.Size, st.Size);
                stepBounds.Union(_afterB);
                AfterBounds = stepBounds;
                break;
            case CalloutAnnotation c:
                _beforeA = c.Position;
                _beforeB = c.TipPoint;
                var bw = c.BoxWidth;
                var bh = c.ActualBoxHeight;              // The box is the size it is actually laid out at.

                // With a region the tip lands right on its face; without one the tip stays where it is.
                var calloutGap = region.HasValue ? 0 : gap;

                // The tail is turned from the tip towards the box centre; the box is then placed along the new tail.
                var toBox = new Vector(c.Position.X + bw / 2 - c.TipPoint.X, c.Position.Y + bh / 2 - c.TipPoint.Y);
                var (ctip, ctail) = Next(c.TipPoint, toBox, region, calloutGap);
                // A zero-length tail falls back to +x so the division never hits zero.
                var dir = ctail.Length > 0 ? ctail / ctail.Length : new Vector(1, 0);
                // depth is the half-extent of the box across the new tail (its extent along the
                // old one); reach is the half-extent along the new tail.
                var depth = Math.Abs(dir.Y) > Math.Abs(dir.X) ? bw / 2 : bh / 2;
                var reach = Math.Abs(dir.X) >= Math.Abs(dir.Y) ? bw / 2 : bh / 2;

                // This keeps the tip-to-near-edge distance when the tails lie along the axes.
                // Example: a 200×100 box centred 150 above the tip has its edge 100 away. After
                // the turn, the centre goes 150 − 50 + 100 = 200 to the right, and the near edge
                // is again 100 away.
                var centre = ctip + dir * (ctail.Length - depth + reach);
                _afterA = new Point(centre.X - bw / 2, centre.Y - bh / 2);
                _afterB = ctip;
                // Keeps the bounds at least 1×1 even when a box dimension is 0.
                var calloutBounds = new Rect(_afterA, new Size(Math.Max(1, bw), Math.Max(1, bh)));
                calloutBounds.Union(_afterB);
                AfterBounds = calloutBounds;
                break;
            default:
                // Only the types accepted by CanChange get this far.
                throw new ArgumentException("no side to change", nameof(target));
        }
    }

    private void Apply(Point a, Point b)
    {
        switch (_target)
        {
            case ArrowAnnotation ar: ar.Start = a; ar.End = b; break;
            case StepAnnotation st: st.Center = a; st.PointerTip = b; break;
            case CalloutAnnotation c: c.Position = a; c.TipPoint = b; break;
        }
        // Called once after both points are set, so listeners never see half a change.
        _editor.NotifyAnnotationModified();
    }

    public void Execute() => Apply(_afterA, _afterB);
    public void Undo() => Apply(_beforeA, _beforeB);
}
