/*
 * Records adding several annotations as one undoable step: Execute passes the whole list to the
 * editor's InsertAnnotations, and Undo passes the same list to ExtractAnnotations.
 */
using ScreenshotTool.Drawing;
using ScreenshotTool.Views;

namespace ScreenshotTool.History.Actions;

/// <summary>Add/Undo/Redo for multiple annotations (e.g. callout + target from Find &amp; magnify).</summary>
public class AddAnnotationsAction : IUndoableAction
{
    private readonly EditorCanvas _editor;
    private readonly List<Annotation> _annotations;

    public AddAnnotationsAction(EditorCanvas editor, IEnumerable<Annotation> annotations)
    {
        _editor = editor;
        // The caller's sequence is copied into a list here. Changing that sequence later does not
        // change what Redo inserts or Undo removes.
        _annotations = annotations.ToList();
    }

    public IReadOnlyList<Annotation> Annotations => _annotations;

    public string Description => $"Add {_annotations.Count} item(s)";

    public void Execute() => _editor.InsertAnnotations(_annotations);

    public void Undo() => _editor.ExtractAnnotations(_annotations);
}
