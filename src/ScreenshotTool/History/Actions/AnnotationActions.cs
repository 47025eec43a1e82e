/*
 * Undoable edits to annotations on the editor canvas: shifting, moving, removing, regrouping,
 * flattening them into the picture, and lifting a region of the picture out as a floating image.
 * Each class captures what it needs when it is constructed, and `Execute` and `Undo` apply the
 * change and its exact inverse. Annotation sequences are copied into lists at construction, so the
 * same objects are acted on every time. The image-swapping actions build a new `Screenshot` that
 * keeps the current file path and capture time and changes only the bitmap. They do nothing to the
 * image while the editor has no current screenshot.
 */
using System.Windows;
using System.Windows.Media.Imaging;
using ScreenshotTool.Drawing;
using ScreenshotTool.Models;
using ScreenshotTool.Services;
using ScreenshotTool.Views;

namespace ScreenshotTool.History.Actions;

/// <summary>
/// Writes to `Offset` directly rather than calling `Translate`. With delta (10,-5), `Execute` adds
/// (10,-5) and `Undo` adds (-10,5), which returns every annotation to where it started.
/// </summary>
public class ShiftAnnotationsAction(IEnumerable<Annotation> annotations, Vector delta, bool pictureMoved = false) : IUndoableAction
{
    private readonly List<Annotation> _annotations = annotations.ToList();
    private readonly Vector _delta = delta;
    private readonly bool _pictureMoved = pictureMoved;
    public string Description => "Shift annotations";

    public void Execute() => Shift(_delta);
    public void Undo() => Shift(-_delta);

    private void Shift(Vector d)
    {
        foreach (var a in _annotations)
        {
            a.Offset += d;
            // A magnifier's `SourceRect` is moved with it only when the picture itself moved;
            // otherwise only the annotation's offset changes.
            if (_pictureMoved && a is MagnifierAnnotation mm)
            {
                // `Rect` is a struct, so the copy is offset and assigned back; offsetting the
                // property's returned copy would change nothing.
                var r = mm.SourceRect;
                r.Offset(d);
                mm.SourceRect = r;
            }
        }
    }
}

/// <summary>
/// The editor is optional: with the two-argument constructor it is null and the canvas size is not
/// recomputed after a move.
/// </summary>
public class MoveAnnotationsAction(EditorCanvas? editor, IEnumerable<Annotation> annotations, Vector delta) : IUndoableAction
{
    private readonly EditorCanvas? _editor = editor;
    private readonly List<Annotation> _annotations = annotations.ToList();
    private readonly Vector _delta = delta;
    public MoveAnnotationsAction(IEnumerable<Annotation> annotations, Vector delta)
        : this(null, annotations, delta) { }

    public string Description => $"Move {_annotations.Count} item(s)";

    public void Execute()
    {
        foreach (var a in _annotations) a.Translate(_delta);
        // Runs after every annotation has moved, so the size is computed once from the final
        // positions.
        _editor?.RecomputeCanvasSize();
    }

    public void Undo()
    {
        var inv = new Vector(-_delta.X, -_delta.Y);
        foreach (var a in _annotations) a.Translate(inv);
        _editor?.RecomputeCanvasSize();
    }
}

/// <summary>
/// Moves a single annotation by `Translate` and, unlike the multi-item version, never asks the
/// editor to recompute the canvas size.
/// </summary>
public class MoveAnnotationAction(Annotation annotation, Vector delta) : IUndoableAction
{
    private readonly Annotation _annotation = annotation;
    private readonly Vector _delta = delta;

    public string Description => "Move " + _annotation.Kind;

    public void Execute()
    {
        _annotation.Translate(_delta);
    }

    public void Undo()
    {
        _annotation.Translate(new Vector(-_delta.X, -_delta.Y));
    }
}

/// <summary>
/// `Undo` reinserts the same instance that `Execute` extracted, so later history entries that
/// reference it still point to a live object.
/// </summary>
public class RemoveAnnotationAction(EditorCanvas editor, Annotation annotation) : IUndoableAction
{
    private readonly EditorCanvas _editor = editor;
    private readonly Annotation _annotation = annotation;

    public string Description => "Remove " + _annotation.Kind;

    public void Execute() => _editor.ExtractAnnotation(_annotation);
    public void Undo() => _editor.InsertAnnotation(_annotation);
}

public class RemoveAnnotationsAction(EditorCanvas editor, IEnumerable<Annotation> annotations) : IUndoableAction
{
    private readonly EditorCanvas _editor = editor;
    private readonly List<Annotation> _annotations = annotations.ToList();

    public string Description => $"Remove {_annotations.Count} item(s)";

    public void Execute() => _editor.ExtractAnnotations(_annotations);
    public void Undo() => _editor.InsertAnnotations(_annotations);
}

/// <summary>
/// Each annotation's current `GroupId` is read at construction, so the action must be built before
/// any group is changed. `Undo` then restores every item's own previous id, even when they
/// differed.
/// </summary>
public class SetGroupAction(IEnumerable<Annotation> annotations, string? newId) : IUndoableAction
{
    private readonly List<(Annotation, string?)> _items = annotations.Select(a => (a, a.GroupId)).ToList();
    private readonly string? _newId = newId;

    /// <summary>
    /// A null new id is labelled as an ungroup.
    /// </summary>
    public string Description => _newId == null ? "Ungroup" : "Group";

    public void Execute()
    {
        foreach (var (a, _) in _items) a.GroupId = _newId;
    }

    public void Undo()
    {
        foreach (var (a, old) in _items) a.GroupId = old;
    }
}

/// <summary>
/// Burns the given annotations into the picture by swapping in `newImage`. It also translates the
/// other annotations by `shift` so they keep their place over the new image.
/// </summary>
public class FlattenAction(
    EditorCanvas editor,
    IEnumerable<Annotation> annotations,
    BitmapSource oldImage,
    BitmapSource newImage,
    Vector shift,
    IEnumerable<Annotation> shiftedOthers) : IHeavyUndoableAction
{
    private readonly EditorCanvas _editor = editor;
    private readonly List<Annotation> _annotations = annotations.ToList();
    private readonly BitmapSource _oldImage = oldImage;
    private readonly BitmapSource _newImage = newImage;
    private readonly Vector _shift = shift;
    private readonly List<Annotation> _shiftedOthers = shiftedOthers.ToList();

    public long RetainedBytes => BitmapBytes.Of(_oldImage) + BitmapBytes.Of(_newImage);

    public string Description => _annotations.Count == 1
        ? "Flatten " + _annotations[0].Kind
        : $"Flatten ({_annotations.Count} items)";

    public void Execute()
    {
        // Without a current screenshot nothing happens at all, including the shift of the other
        // annotations.
        if (_editor.CurrentScreenshot == null) return;
        foreach (var o in _shiftedOthers) o.Translate(_shift);
        _editor.UpdateImageOnly(new Screenshot
        {
            FilePath = _editor.CurrentScreenshot.FilePath,
            Image = _newImage,
            CapturedAt = _editor.CurrentScreenshot.CapturedAt
        });
        // The flattened annotations are removed only after the new image is in place, because
        // their pixels now live in that bitmap.
        _editor.ExtractAnnotations(_annotations);
    }

    public void Undo()
    {
        if (_editor.CurrentScreenshot == null) return;
        // `Undo` runs `Execute`'s steps in reverse order: reinsert the flattened annotations,
        // shift the others back, then restore the old image.
        _editor.InsertAnnotations(_annotations);
        var inv = new Vector(-_shift.X, -_shift.Y);
        foreach (var o in _shiftedOthers) o.Translate(inv);
        _editor.UpdateImageOnly(new Screenshot
        {
            FilePath = _editor.CurrentScreenshot.FilePath,
            Image = _oldImage,
            CapturedAt = _editor.CurrentScreenshot.CapturedAt
        });
    }
}

/// <summary>
/// Cuts a region out of the picture as the floating image annotation: `newImage` is the picture
/// with the region taken out, and `floating` holds the lifted pixels.
/// </summary>
public class LiftRegionAction(EditorCanvas editor, BitmapSource oldImage, BitmapSource newImage, ImageAnnotation floating) : IHeavyUndoableAction
{
    private readonly EditorCanvas _editor = editor;
    private readonly BitmapSource _oldImage = oldImage;
    private readonly BitmapSource _newImage = newImage;
    private readonly ImageAnnotation _floating = floating;

    public long RetainedBytes => BitmapBytes.Of(_oldImage) + BitmapBytes.Of(_newImage);

    public string Description => "Lift region";

    public void Execute()
    {
        ReplaceImage(_newImage);
        // The floating annotation is inserted even when `ReplaceImage` skipped the image change
        // because there is no current screenshot.
        _editor.InsertAnnotation(_floating);
    }

    public void Undo()
    {
        // Reverse order of `Execute`: the floating piece is removed before the old image returns.
        _editor.ExtractAnnotation(_floating);
        ReplaceImage(_oldImage);
    }

    private void ReplaceImage(BitmapSource img)
    {
        if (_editor.CurrentScreenshot == null) return;
        _editor.UpdateImageOnly(new Screenshot
        {
            FilePath = _editor.CurrentScreenshot.FilePath,
            Image = img,
            CapturedAt = _editor.CurrentScreenshot.CapturedAt
        });
    }
}
