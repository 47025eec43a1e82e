/*
 * Moves the source rectangle of each listed magnifier by a fixed vector. Undo applies the negated
 * vector, so Execute followed by Undo puts every rectangle back where it began.
 */
using ScreenshotTool.Drawing;

namespace ScreenshotTool.History.Actions;

public class ShiftMagnifierSourcesAction : IUndoableAction
{
    public string Description => "Shift magnifier sources";
    private readonly List<MagnifierAnnotation> _magnifiers;
    private readonly System.Windows.Vector _delta;

    public ShiftMagnifierSourcesAction(IEnumerable<MagnifierAnnotation> magnifiers, System.Windows.Vector delta)
    {
        _magnifiers = magnifiers.ToList();
        _delta = delta;
    }

    public void Execute() => Shift(_delta);
    public void Undo() => Shift(-_delta);

    private void Shift(System.Windows.Vector d)
    {
        // Rect is a value type, so a copy is offset and then assigned back to SourceRect.
        foreach (var m in _magnifiers) { var s = m.SourceRect; s.Offset(d); m.SourceRect = s; }
    }
}
