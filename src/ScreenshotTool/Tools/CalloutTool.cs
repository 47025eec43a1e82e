using ScreenshotTool.Drawing;
using ScreenshotTool.History.Actions;
using ScreenshotTool.Services;
using ScreenshotTool.Views;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace ScreenshotTool.Tools;

/// <summary>
/// The callout is created on press but inserted only once the drag passes DragThreshold. A bare
/// click therefore has nothing to remove when it is handled as a one-click placement instead.
/// </summary>
public class CalloutTool : ToolBase
{
    CalloutAnnotation? _active;
    Point _startPoint;
    bool _inserted; // leading tip dragged out — commit as a drawn callout

    public CalloutTool(EditorCanvas editor) : base(editor) { }

    /// <summary>Leading tip clicked but not dragged — this far, nothing is inserted.</summary>
    double DragThreshold => 8 / System.Math.Min(1, Editor.ZoomLevel > 0 ? Editor.ZoomLevel : 1);

    public override void OnActivate()
    {
        Editor.DrawingSurface.Cursor = Cursors.Cross;
        Editor.SetSelection(null);
    }

    public override void OnMouseDown(Point pos, MouseButtonEventArgs e)
    {
        // A double-click on an existing callout reopens its text; a double-click elsewhere falls
        // through and starts a new one.
        if (e.ClickCount == 2)
        {
            if (Editor.FindAnnotationAt(pos) is CalloutAnnotation existing)
            {
                existing.BeginEdit(false);
                return;
            }
        }

        _startPoint = pos;
        var props = Editor.Properties;
        _active = new CalloutAnnotation
        {
            // Leading tip = where you clicked; the box rides towards the top-right of it.
            TipPoint = pos,
            Position = new Point(pos.X + 40, pos.Y - 60),
            // Remembered label-box size + text treatment.
            BoxWidth = props.CalloutBoxWidth,
            BoxHeight = props.CalloutBoxHeight,
            VerticalAlign = props.CalloutVerticalAlign,
            AutoFontSize = props.CalloutAutoFontSize,
            PaddingValue = props.CalloutPadding,
            Text = "",
            FontFamilyName = props.CalloutFontFamily, FontSizeValue = props.CalloutFontSize,
            TextColor = props.CalloutTextColor,
            Weight = props.CalloutWeight, FontStyleValue = props.CalloutStyle,
            Underline = props.CalloutUnderline, Direction = props.CalloutDirection,
            Alignment = props.CalloutAlign,
            FillColor = props.CalloutFillColor, BorderColor = props.CalloutBorderColor,
            BorderThicknessValue = props.CalloutBorderThickness,
            TailStyleValue = props.CalloutTailStyle, TailHeadValue = props.CalloutTailHead,
            BubbleShapeValue = props.CalloutBubbleShape,
        };
        AnnotationHelper.ApplyShadowDefaults(_active, props);
        _inserted = false;
        // Capture keeps the move and up events coming when the pointer leaves the surface
        // mid-drag.
        Editor.DrawingSurface.CaptureMouse();
    }

    public override void OnMouseMove(Point pos, MouseEventArgs e)
    {
        if (_active == null) return;
        if (!_inserted)
        {
            // The threshold is 8 units at zoom 1 or above and grows when zoomed out: zoom 0.5
            // gives 16 units, still 8 screen pixels.
            if ((pos - _startPoint).Length < DragThreshold) return;
            Editor.InsertAnnotation(_active);
            _inserted = true;
        }
        // Dragging out places the box under the cursor; the tip stays where the drag began.
        _active.Position = new Point(pos.X, pos.Y);
        Editor.RecomputeCanvasSize();
    }

    public override void OnMouseUp(Point pos, MouseButtonEventArgs e)
    {
        if (_active == null) return;
        Editor.DrawingSurface.ReleaseMouseCapture();

        if (!_inserted)
        {
            // Bare click: on a control if the picked shape has one; else a full callout at its defaults around
            // the click (tip at the click, box top-right of it).
            if (Editor.OneClickOnControl(ToolType.Callout, _startPoint)) { _active = null; SwitchToSelection(); return; }
            Editor.InsertAnnotation(_active);
            // A bare click lands the box at +50/−70 from the tip, further out than the +40/−60 set
            // on press.
            _active.Position = new Point(_startPoint.X + 50, _startPoint.Y - 70);
        }
        else
            _active.Position = new Point(pos.X, pos.Y);

        // Number it BEFORE the push, so the add carries the badge too.
        var added = _active;
        // The count excludes this callout itself, so it neither blocks nor numbers itself. It is
        // numbered only if the free tier allows at least one more numbered item.
        if (Editor.Properties.CalloutNumbered && !added.Numbered
            && Services.FreeTier.AllowedNewSteps(NumberBadge.CountIn(Editor.Annotations.Where(a => a != added)), 1, Services.FreeTier.IsPro) > 0)
        {
            added.Number = NumberBadge.NextNumber(Editor.Annotations.Where(a => a != added));
            added.Numbered = true;
        }
        Editor.UndoStack.Push(new AddAnnotationAction(Editor, added));
        Editor.SetSelection(added);
        Editor.MarkSelectionJustPlaced();
        added.BeginEdit(false);
        _active = null;
        SwitchToSelection();
    }

    void SwitchToSelection()
    {
        // Holding Shift keeps the callout tool active for placing the next one.
        if ((Keyboard.Modifiers & ModifierKeys.Shift) == 0)
            Editor.CurrentTool = ToolType.Selection;
    }
}
