/*
 * Undoes a drag of a magnifier's source region by assigning the stored absolute old or new
 * rectangle, rather than applying a delta.
 */
using System.Windows;
using ScreenshotTool.Drawing;

namespace ScreenshotTool.History.Actions;

public class MagnifierSourceMoveAction(MagnifierAnnotation annotation, Rect oldRect, Rect newRect) : IUndoableAction
{
    private readonly MagnifierAnnotation _annotation = annotation;
    private readonly Rect _oldRect = oldRect;
    private readonly Rect _newRect = newRect;

    public string Description => "Move magnifier source";

    public void Execute() => _annotation.SourceRect = _newRect;
    public void Undo() => _annotation.SourceRect = _oldRect;
}
