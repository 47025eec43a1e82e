/*
 * Records a canvas resize as two complete states, each four doubles plus an optional crop count.
 * Execute and Undo replay one state or the other through SetManualExtends, so Undo restores the
 * stored values exactly rather than reversing a change.
 */
using ScreenshotTool.Views;

namespace ScreenshotTool.History.Actions;

/// <summary>Canvas resize with exact old state restore (for aspect ratio and grid crop).</summary>
public class CanvasExtendsAction : IUndoableAction
{
    private readonly EditorCanvas _editor;
    private readonly (double, double, double, double) _old, _new;
    /// <summary>
    /// Both counts are null when the caller passes none, and they go to SetManualExtends unchanged.
    /// </summary>
    private readonly int? _oldCrops, _newCrops;

    public CanvasExtendsAction(EditorCanvas editor, (double, double, double, double) oldExtends,
        (double, double, double, double) newExtends, int? oldCrops = null, int? newCrops = null)
    {
        _editor = editor;
        _old = oldExtends;
        _new = newExtends;
        _oldCrops = oldCrops;
        _newCrops = newCrops;
    }

    public string Description => "Canvas resize";

    public void Execute() => _editor.SetManualExtends(_new.Item1, _new.Item2, _new.Item3, _new.Item4, _newCrops);
    public void Undo() => _editor.SetManualExtends(_old.Item1, _old.Item2, _old.Item3, _old.Item4, _oldCrops);
}
