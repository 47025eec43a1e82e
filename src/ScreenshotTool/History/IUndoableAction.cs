namespace ScreenshotTool.History
{
    /// <summary>One step of the editor's undo history.</summary>
    public interface IUndoableAction
    {
        string Description { get; }
        void Execute();
        void Undo();
    }

    /// <summary>An action that keeps large data (bitmaps) alive; UndoStack caps the total.</summary>
    public interface IHeavyUndoableAction : IUndoableAction
    {
        long RetainedBytes { get; }
    }
}

namespace ScreenshotTool.History.Actions
{
    /// <summary>An action that refers to annotations and follows them when one is replaced by another.</summary>
    public interface IRemapsAnnotations
    {
        void RemapAnnotation(ScreenshotTool.Drawing.Annotation from, ScreenshotTool.Drawing.Annotation to);
    }
}
