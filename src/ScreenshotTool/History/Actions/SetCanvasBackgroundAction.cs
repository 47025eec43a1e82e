using ScreenshotTool.Views;

namespace ScreenshotTool.History.Actions;

/// <summary>
/// Sets the canvas background colour as a hex string. The old value may be null, and `Undo` passes
/// that null back to the editor unchanged.
/// </summary>
public class SetCanvasBackgroundAction(EditorCanvas editor, string? oldHex, string newHex) : IUndoableAction
{
    private readonly EditorCanvas _editor = editor;
    private readonly string? _old = oldHex;
    private readonly string _new = newHex;

    public string Description => "Canvas background";

    public void Execute() => _editor.SetCanvasBackgroundHex(_new);
    public void Undo() => _editor.SetCanvasBackgroundHex(_old);
}
