/*
 * Records the before and after state strings of several annotations and has the editor apply one
 * side or the other in a single call. `RemapAnnotation` lets the history swap an annotation object
 * for its replacement. Matching is by reference, so entries keep pointing at live objects.
 */
using ScreenshotTool.Drawing;
using ScreenshotTool.Views;

namespace ScreenshotTool.History.Actions;

public class ModifyAnnotationsAction(EditorCanvas editor, IEnumerable<ModifyAnnotationsAction.Entry> entries) : IUndoableAction, IRemapsAnnotations
{
    public void RemapAnnotation(Annotation from, Annotation to)
    {
        // Reference comparison is used so that a distinct but equal annotation is never remapped
        // by mistake.
        foreach (var e in _entries)
            if (ReferenceEquals(e.Annotation, from)) e.Annotation = to;
    }

    private readonly EditorCanvas _editor = editor;
    private readonly List<Entry> _entries = entries.ToList();

    public IReadOnlyList<Entry> Entries => _entries;

    public string Description => $"Change {_entries.Count} item(s)";

    public void Execute() => _editor.ApplyAnnotationStates(_entries.Select(e => (e.Annotation, e.After)).ToList());
    public void Undo() => _editor.ApplyAnnotationStates(_entries.Select(e => (e.Annotation, e.Before)).ToList());

    public sealed class Entry(Annotation annotation, string before, string after)
    {
        /// <summary>
        /// This field is left mutable, unlike the two state strings, because `RemapAnnotation`
        /// rewrites it.
        /// </summary>
        public Annotation Annotation = annotation;
        public readonly string Before = before;
        public readonly string After = after;
    }
}
