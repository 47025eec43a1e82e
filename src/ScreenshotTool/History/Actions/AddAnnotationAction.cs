using ScreenshotTool.Drawing;
using ScreenshotTool.Views;

namespace ScreenshotTool.History.Actions;

/// <summary>
/// Undo/Redo for an annotation that has already been handled by the editor (after Extract), e.g. after Enter with a magnifier/crop.
/// </summary>
public class AddAnnotationAction : IUndoableAction
{
    /// <summary>
    /// Holds the annotation instance itself, so Redo inserts the same object that Undo took out.
    /// </summary>
    private readonly EditorCanvas _editor;
    private readonly Annotation _annotation;

    public AddAnnotationAction(EditorCanvas editor, Annotation annotation)
    {
        _editor = editor;
        _annotation = annotation;
    }

    public Annotation Annotation => _annotation;

    public string Description => "Add " + _annotation.Kind;

    /// <summary>
    /// Only inserts; nothing here creates or copies the annotation, so the caller's instance is
    /// what the editor gets back on every Redo.
    /// </summary>
    public void Execute() => _editor.InsertAnnotation(_annotation);

    public void Undo() => _editor.ExtractAnnotation(_annotation);
}
