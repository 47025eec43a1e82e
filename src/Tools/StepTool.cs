using System.Windows;
using System.Windows.Input;
using ScreenshotTool.Drawing;

namespace ScreenshotTool.Tools;

/// <summary>
/// Click to drop a numbered badge. Number auto-advances to next-available in document.
/// Double-click an existing badge opens its text editor.
/// </summary>
public class StepTool : ToolBase
{
    public StepTool(Views.EditorCanvas editor) : base(editor) { }

    public override void OnActivate()
    {
        Editor.DrawingSurface.Cursor = Cursors.Cross;
        Editor.SetSelection(null);
    }

    public override void OnMouseDown(Point pos, MouseButtonEventArgs e)
    {
        if (e.ClickCount == 2 && Editor.FindAnnotationAt(pos) is StepAnnotation existing)
        {
            existing.BeginEdit();
            return;
        }

        // One badge is requested. A result of 0 means the limit is reached, and nothing is
        // inserted.
        if (Services.FreeTier.AllowedNewSteps(Drawing.NumberBadge.CountIn(Editor.Annotations), 1,
            Services.FreeTier.IsPro) == 0)
        { Services.FreeTier.Nudge("pro.StepLimit"); return; }

        var props = Editor.Properties;
        var N = ComputeNextStepNumber();
        // A click on an existing arrow's head stamps this number there instead of floating a badge.
        var pointing = Editor.StepPointingAt(pos, N);
        // The number is computed before insertion, so it reflects the badges already in the
        // document.
        var ann = pointing ?? Editor.NewStep(pos, N, null);
        AnnotationHelper.ApplyShadowDefaults(ann, props);
        // Both a pointed stamp and a free badge are inserted and recorded as a single undoable
        // addition.
        Editor.InsertAnnotation(ann);
        Editor.UndoStack.Push(new History.Actions.AddAnnotationAction(Editor, ann));
    }

    private int ComputeNextStepNumber()
        => Drawing.NumberBadge.NextNumber(Editor.Annotations);
}
