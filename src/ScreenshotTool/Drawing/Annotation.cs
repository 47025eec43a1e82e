using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace ScreenshotTool.Drawing;

/// <summary>
/// Base of everything drawn on the editor: a Canvas holding the kind's own shapes in local
/// coordinates, moved as a whole by <see cref="Offset"/> (a render translation), with an
/// optional drop shadow, a lock flag and a group id shared with the items it was grouped with.
/// </summary>
public abstract class Annotation : Canvas
{
    /// <summary>A text-like annotation asked to finish its edit and copy the result (Ctrl+Enter).</summary>
    public static event Action? FinishAndCopyRequested;

    private readonly TranslateTransform _translate = new();
    private Vector _offset;
    private bool _shadowEnabled;
    private Color _shadowColor = Colors.Black;
    private double _shadowBlur = 10;
    private double _shadowDepth = 4;
    private double _shadowOpacity = .5;

    protected Annotation()
    {
        RenderTransform = _translate;
    }

    public abstract string Kind { get; }

    /// <summary>Moves the whole annotation; its own geometry stays in local coordinates.</summary>
    public Vector Offset
    {
        get => _offset;
        set
        {
            if (_offset == value) return;
            _offset = value;
            _translate.X = value.X;
            _translate.Y = value.Y;
            OnOffsetChanged();
        }
    }

    public void Translate(Vector delta) => Offset += delta;

    public string? GroupId { get; set; }
    public bool Locked { get; set; }

    public bool ShadowEnabled { get => _shadowEnabled; set { _shadowEnabled = value; UpdateShadow(); } }
    public Color ShadowColor { get => _shadowColor; set { _shadowColor = value; UpdateShadow(); } }
    public double ShadowBlur { get => _shadowBlur; set { _shadowBlur = Math.Max(0, value); UpdateShadow(); } }
    public double ShadowDepth { get => _shadowDepth; set { _shadowDepth = Math.Max(0, value); UpdateShadow(); } }
    public double ShadowOpacity { get => _shadowOpacity; set { _shadowOpacity = Math.Clamp(value, 0, 1); UpdateShadow(); } }

    private void UpdateShadow()
    {
        Effect = _shadowEnabled
            ? new DropShadowEffect
            {
                Color = _shadowColor,
                BlurRadius = _shadowBlur,
                ShadowDepth = _shadowDepth,
                Opacity = _shadowOpacity,
                Direction = 315
            }
            : null;
    }

    /// <summary>Bounds of the annotation in local coordinates (selection frame, hit area).</summary>
    public abstract Rect LogicalBounds { get; }

    /// <summary>Bounds of the visible ink in local coordinates; by default the logical bounds.</summary>
    public virtual Rect InkBounds => LogicalBounds;

    /// <summary>True when local point p is on the annotation (within tolerance).</summary>
    public virtual bool HitTest(Point p, double tolerance)
    {
        var b = LogicalBounds;
        if (b.IsEmpty) return false;
        b.Inflate(tolerance, tolerance);
        return b.Contains(p);
    }

    /// <summary>Hit test used while a drawing tool is active: only the drawn geometry counts.</summary>
    public virtual bool HitTestForDrawing(Point p, double tolerance) => HitTest(p, tolerance);

    public virtual IReadOnlyList<ResizeHandle> CreateResizeHandles() => Array.Empty<ResizeHandle>();

    protected virtual void OnOffsetChanged() { }

    /// <summary>Hides editing chrome (caret, edit box) for a render; returns the action that restores it.</summary>
    public virtual Action? SuppressEditChromeForRender() => null;

    public virtual void SetTypingCaret(bool on) { }
    public virtual bool TypingCaretShown => false;
    public virtual bool IsBeingEdited => false;

    protected void RequestFinishAndCopy() => FinishAndCopyRequested?.Invoke();

    /// <summary>
    /// The eight handles of a box drawn from <paramref name="start"/> to <paramref name="end"/> (local
    /// coordinates); a drag hands the new corners, back in local coordinates, to <paramref name="setCorners"/>.
    /// </summary>
    protected IReadOnlyList<ResizeHandle> BoxResizeHandles(Point start, Point end, Action<Point, Point> setCorners)
    {
        var off = Offset;
        double x1 = Math.Min(start.X, end.X) + off.X, y1 = Math.Min(start.Y, end.Y) + off.Y;
        double x2 = Math.Max(start.X, end.X) + off.X, y2 = Math.Max(start.Y, end.Y) + off.Y;
        void apply(Point tl, Point br) =>
            setCorners(new Point(tl.X - off.X, tl.Y - off.Y), new Point(br.X - off.X, br.Y - off.Y));
        return new[]
        {
            new ResizeHandle { Position = new Point(x1, y1), Cursor = Cursors.SizeNWSE, Apply = p => apply(p, new Point(x2, y2)) },
            new ResizeHandle { Position = new Point((x1 + x2) / 2, y1), Cursor = Cursors.SizeNS, Apply = p => apply(new Point(x1, p.Y), new Point(x2, y2)) },
            new ResizeHandle { Position = new Point(x2, y1), Cursor = Cursors.SizeNESW, Apply = p => apply(new Point(x1, p.Y), new Point(p.X, y2)) },
            new ResizeHandle { Position = new Point(x2, (y1 + y2) / 2), Cursor = Cursors.SizeWE, Apply = p => apply(new Point(x1, y1), new Point(p.X, y2)) },
            new ResizeHandle { Position = new Point(x2, y2), Cursor = Cursors.SizeNWSE, Apply = p => apply(new Point(x1, y1), p) },
            new ResizeHandle { Position = new Point((x1 + x2) / 2, y2), Cursor = Cursors.SizeNS, Apply = p => apply(new Point(x1, y1), new Point(x2, p.Y)) },
            new ResizeHandle { Position = new Point(x1, y2), Cursor = Cursors.SizeNESW, Apply = p => apply(new Point(p.X, y1), new Point(x2, p.Y)) },
            new ResizeHandle { Position = new Point(x1, (y1 + y2) / 2), Cursor = Cursors.SizeWE, Apply = p => apply(new Point(p.X, y1), new Point(x2, y2)) },
        };
    }

    /// <summary>
    /// An in-place editor: Enter ends the edit, Escape puts <paramref name="original"/> back first, and once
    /// shown it takes the focus with its text selected; losing the focus ends the edit too.
    /// <paramref name="current"/> tells whether it is still the open editor when the focus comes.
    /// </summary>
    protected void WireInlineEditor(TextBox editor, string original, Func<TextBox?> current, Action endEdit)
    {
        editor.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) { endEdit(); e.Handled = true; }
            else if (e.Key == Key.Escape) { editor.Text = original; endEdit(); e.Handled = true; }
        };
        Dispatcher.BeginInvoke(() =>
        {
            if (!ReferenceEquals(editor, current())) return;
            editor.Focus();
            Keyboard.Focus(editor);
            editor.SelectAll();
            editor.LostKeyboardFocus += (_, _) => endEdit();
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>True when p lies within tolerance of the outline of r.</summary>
    protected static bool OnRectEdge(Rect r, Point p, double tolerance)
    {
        if (r.IsEmpty) return false;
        var outer = new Rect(r.X - tolerance, r.Y - tolerance, r.Width + tolerance * 2, r.Height + tolerance * 2);
        if (!outer.Contains(p)) return false;
        var inner = new Rect(r.X + tolerance, r.Y + tolerance,
            Math.Max(0, r.Width - tolerance * 2), Math.Max(0, r.Height - tolerance * 2));
        return !inner.Contains(p) || inner.Width <= 0 || inner.Height <= 0;
    }

    protected static double DistanceToSegment(Point p, Point a, Point b)
    {
        var ab = b - a;
        double len2 = ab.LengthSquared;
        if (len2 < 1e-9) return (p - a).Length;
        double t = Math.Clamp(((p - a) * ab) / len2, 0, 1);
        return (p - (a + ab * t)).Length;
    }
}
