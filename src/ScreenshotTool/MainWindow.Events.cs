using Microsoft.Win32;
using ScreenshotTool.Drawing;
using ScreenshotTool.Models;
using ScreenshotTool.Services;
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using ScreenshotTool.Tools;
using ScreenshotTool.Views;
using ScreenshotTool.Views.PropertyPanels;
using WpfButton = System.Windows.Controls.Button;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfPanel = System.Windows.Controls.Panel;
using WpfImage = System.Windows.Controls.Image;
using WpfClipboard = System.Windows.Clipboard;
using WpfCanvas = System.Windows.Controls.Canvas;
using WpfColor = System.Windows.Media.Color;
using WpfBrush = System.Windows.Media.Brush;
using WpfCursors = System.Windows.Input.Cursors;
using WpfColorConverter = System.Windows.Media.ColorConverter;
using WpfImageSource = System.Windows.Media.ImageSource;
using WpfStretch = System.Windows.Media.Stretch;
using WpfPixelFormats = System.Windows.Media.PixelFormats;
using WpfRenderTargetBitmap = System.Windows.Media.Imaging.RenderTargetBitmap;
using WpfBitmapImage = System.Windows.Media.Imaging.BitmapImage;
using WpfPoint = System.Windows.Point;
using WpfSize = System.Windows.Size;
using WpfRect = System.Windows.Rect;
using WpfRectangle = System.Windows.Shapes.Rectangle;
using WpfKeyboard = System.Windows.Input.Keyboard;
using WpfMessageBox = System.Windows.MessageBox;
using WpfKey = System.Windows.Input.Key;
using WpfModifierKeys = System.Windows.Input.ModifierKeys;
using WpfDragEventArgs = System.Windows.DragEventArgs;
using WpfDragDrop = System.Windows.DragDrop;
using WpfDragDropEffects = System.Windows.DragDropEffects;
using WpfImageSourceConverter = System.Windows.Media.ImageSourceConverter;
using WpfTextBox = System.Windows.Controls.TextBox;

namespace ScreenshotTool;

public partial class MainWindow
{
    private void OnWindowKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // This check runs before everything else, so no shortcut, tool or text field sees keys
        // while a hide is pending.
        if (_inputBlockedForHiding)
        {
            // A hide is mid-flight — eat everything. Esc still skips the wait.
            if (e.Key == WpfKey.Escape) SkipHidingNow();
            e.Handled = true;
            return;
        }

        // Esc is not marked handled here, so it still goes on to clear a selection or a tool
        // further down.
        if (e.Key == WpfKey.Escape) Editor.DismissHoverPreview();

        // F1 opens the full shortcuts reference.
        if (e.Key == WpfKey.F1)
        {
            Toolbar.ShowShortcuts();
            e.Handled = true;
            return;
        }

        // These are true even when other modifiers are also held. The preset digits below instead
        // need Modifiers == None exactly.
        bool ctrl = (WpfKeyboard.Modifiers & WpfModifierKeys.Control) == WpfModifierKeys.Control;
        bool shift = (WpfKeyboard.Modifiers & WpfModifierKeys.Shift) == WpfModifierKeys.Shift;

        // Auto-repeat of Enter must not re-trigger an action that already ran; a real
        // press re-arms it.
        if (e.Key == WpfKey.Enter)
        {
            // _enterAlreadyActed is set only by the send chord below. A fresh press clears it, and
            // a held Enter is swallowed after the first send.
            if (!e.IsRepeat) _enterAlreadyActed = false;
            else if (_enterAlreadyActed) { e.Handled = true; return; }
        }

        // Typing must never be interrupted by a shortcut: keys meant for a text field go there.
        if (TypingGoesToText(e.Key)) return;

        // Digits 1–9 apply the matching saved property preset.
        if (WpfKeyboard.Modifiers == WpfModifierKeys.None && !e.IsRepeat
            && Editor.CurrentScreenshot != null
            && WpfKeyboard.FocusedElement is not WpfTextBox
            && WpfKeyboard.FocusedElement is not System.Windows.Controls.Primitives.TextBoxBase
            && DigitOf(e.Key) is int digit
            && PresetStrip.Current?.ApplySavedAt(digit - 1) == true)
        {
            e.Handled = true;
            return;
        }

        // Send the current image onward: Ctrl+Shift+Enter.
        if (e.Key == WpfKey.Enter && (WpfKeyboard.Modifiers & (WpfModifierKeys.Control | WpfModifierKeys.Shift)) == (WpfModifierKeys.Control | WpfModifierKeys.Shift)
            && !e.IsRepeat
            && WpfKeyboard.FocusedElement is not WpfTextBox
            && Editor.CurrentScreenshot != null)
        {
            e.Handled = true;
            // Marks the press as used, so auto-repeat of the still-held Enter cannot send the
            // image again.
            _enterAlreadyActed = true;
            SendAgainToLastWindow();
            return;
        }

        // A focused tile of the picker grid owns its own keys.
        if (WpfKeyboard.FocusedElement is CalloutStyleTile or StepStyleTile) return;

        // Tab is not handled here, so WPF still moves the focus. The flag only records that the
        // keys are now steering.
        if (e.Key == WpfKey.Tab) _keyboardNavigating = true;

        // F6 / Shift+F6 cycle the main regions (toolbar, canvas, properties, history).
        if (e.Key == WpfKey.F6 && !ctrl
            && WpfKeyboard.FocusedElement is not WpfTextBox)
        {
            CycleRegion(forward: !shift);
            e.Handled = true;
            return;
        }

        // A focused text field owns its Ctrl+Z — it must be able to undo its own typing, not rewind the image.
        if (ctrl && TryUndoFromTextBox(WpfKeyboard.FocusedElement as System.Windows.Controls.Primitives.TextBoxBase, e.Key, shift))
        {
            e.Handled = true;
            return;
        }

        // The remaining shortcuts edit the current image; a focused TextBox keeps its keys.
        if (WpfKeyboard.FocusedElement is WpfTextBox)
            return;

        // Read-only mode: only Esc, the arrows and the zoom chords get through; an editing
        // chord or Delete explains why it is refused instead.
        if (LicenseService.IsReadOnly)
        {
            // The "is … or …" pattern binds before &&, so ctrl applies to the whole list of zoom
            // keys.
            bool allowed = e.Key is WpfKey.Escape or WpfKey.Left or WpfKey.Up or WpfKey.Right or WpfKey.Down
                || (ctrl && e.Key is WpfKey.D0 or WpfKey.NumPad0 or WpfKey.Add or WpfKey.Subtract or WpfKey.OemPlus or WpfKey.OemMinus);
            if (!allowed)
            {
                bool editChord = ctrl && e.Key is WpfKey.A or WpfKey.C or WpfKey.D or WpfKey.N or WpfKey.S or WpfKey.V or WpfKey.X or WpfKey.Y or WpfKey.Z;
                if (editChord || e.Key == WpfKey.Delete)
                {
                    EnsureEditable();
                    e.Handled = true;
                }
                // Other refused keys leave unhandled, so none of the shortcuts below run in
                // read-only mode.
                return;
            }
        }

        // History keys first: what to do with the selected thumbnails.
        if (History.HasSelection)
        {
            // Keys not listed here fall through to the later shortcuts even while thumbnails are
            // selected.
            switch (e.Key)
            {
                case WpfKey.Delete:
                    History.DeleteSelection();
                    e.Handled = true;
                    return;
                case WpfKey.Escape:
                    History.ClearSelection();
                    e.Handled = true;
                    return;
                case WpfKey.C when ctrl:
                    History.CopySelectionToClipboard(CopySelectionFromGalleryFollowUp);
                    e.Handled = true;
                    return;
            }
        }
        // A focused thumbnail keeps its own Enter, Space and Delete.
        if (History.IsThumbFocus(FocusedNow)
            && e.Key is WpfKey.Enter or WpfKey.Space or WpfKey.Delete)
            return;

        // Keys that LockedShotKeyAllowed rejects stop here. Only Ctrl chords and Delete show the
        // explanation; plain letters are dropped silently.
        if (Editor.IsShotLocked && !LockedShotKeyAllowed(e.Key, ctrl, shift))
        {
            if (ctrl || e.Key == WpfKey.Delete) { Editor.ExplainShotLock(); e.Handled = true; }
            return; // read-only shot: draw-modifying keys blocked, paging is not
        }

        if (HandleKeyboardNavigation(e, ctrl, shift))
            return;



        // The active tool gets the key before the global letters, so a tool that sets Handled
        // overrides any shortcut below.
        Editor.ActiveTool.OnKeyDown(e);
        if (e.Handled)
            return;

        switch (e.Key)
        {
            case WpfKey.Escape:
                // Esc gives a predictable way out of a tool or a selection without closing the window.
                if (Editor.CurrentTool != Tools.ToolType.Selection) Editor.CurrentTool = Tools.ToolType.Selection;
                else
                {
                    Editor.SetSelection(null);
                    Editor.SetRegionSelection(null);
                }
                e.Handled = true;
                break;

            case WpfKey.G when ctrl && !shift:
                Editor.GroupSelected();
                e.Handled = true;
                break;

            case WpfKey.G when ctrl && shift:
                Editor.UngroupSelected();
                e.Handled = true;
                break;

            // The first matching case wins. Each guarded chord case must stay above its bare
            // letter case, or the chord would pick a tool instead. A bare letter case also matches
            // with Shift or Alt held.
            case WpfKey.A when ctrl:
                Editor.SetSelectionRange(EditorCanvas.WithLead(Editor.Annotations, null));
                e.Handled = true;
                break;
            case WpfKey.A:
                OnToolSelected(Tools.ToolType.Arrow);
                e.Handled = true;
                break;
            case WpfKey.P when !ctrl:
                OnToolSelected(Tools.ToolType.Pen);
                e.Handled = true;
                break;
            case WpfKey.H when !ctrl:
                OnToolSelected(Tools.ToolType.Highlighter);
                e.Handled = true;
                break;
            case WpfKey.T when !ctrl:
                OnToolSelected(Tools.ToolType.Text);
                e.Handled = true;
                break;
            // Ctrl+Shift+C must precede plain Ctrl+C for the same reason.
            case WpfKey.C when ctrl && shift:
                CopyFromButton();
                e.Handled = true;
                break;
            case WpfKey.C when ctrl:
                // The default target copies the whole screenshot when neither objects nor a region
                // win.
                switch (CtrlCTargetFor(Editor.SelectedAnnotations.Count, Editor.SelectionJustPlaced, Editor.RegionSelection.HasValue))
                {
                    case CtrlCTarget.Region:
                        CopyRegionToClipboard(Editor.RegionSelection!.Value);
                        break;
                    case CtrlCTarget.Objects:
                        CopySelectedAnnotations();
                        break;
                    default:
                        CopyScreenshot();
                        break;
                }
                e.Handled = true;
                break;
            case WpfKey.C:
                OnToolSelected(Tools.ToolType.Callout);
                e.Handled = true;
                break;
            case WpfKey.R when !ctrl:
                OnToolSelected(Tools.ToolType.Rectangle);
                e.Handled = true;
                break;
            case WpfKey.E when !ctrl:
                OnToolSelected(Tools.ToolType.Ellipse);
                e.Handled = true;
                break;
            case WpfKey.D when ctrl:
                // Ctrl+D duplicates the selected objects, or else the selected region.
                if (Editor.SelectedAnnotations.Count > 0) { if (EnsureEditable() && EnsureShotEditable()) { Editor.DuplicateSelection(); Editor.CurrentTool = Tools.ToolType.Selection; } }
                else if (Editor.RegionSelection is { } shotRegion) DuplicateRegion(shotRegion);
                e.Handled = true;
                break;
            case WpfKey.B when !ctrl:
                OnToolSelected(Tools.ToolType.Blur);
                e.Handled = true;
                break;
            case WpfKey.N when ctrl:
                CreateNewCanvas();
                e.Handled = true;
                break;
            case WpfKey.N:
                OnToolSelected(Tools.ToolType.Step);
                e.Handled = true;
                break;
            case WpfKey.F when !ctrl:
                OnToolSelected(Tools.ToolType.PaintBucket);
                e.Handled = true;
                break;
            case WpfKey.S when ctrl:
                SaveScreenshot(saveAs: shift);
                e.Handled = true;
                break;
            case WpfKey.S:
                OnToolSelected(Tools.ToolType.Spotlight);
                e.Handled = true;
                break;
            case WpfKey.M when !ctrl:
                OnToolSelected(Tools.ToolType.Magnifier);
                e.Handled = true;
                break;
            case WpfKey.K when !ctrl:
                OnToolSelected(Tools.ToolType.Sticker);
                e.Handled = true;
                break;
            case WpfKey.U when !ctrl:
                OnToolSelected(Tools.ToolType.UiElement);
                e.Handled = true;
                break;
            case WpfKey.I when !ctrl:
                OnToolSelected(Tools.ToolType.Eyedropper);
                e.Handled = true;
                break;
            case WpfKey.Delete:
                if (Editor.SelectedAnnotations.Count > 0) Editor.DeleteSelected();
                else if (Editor.RegionSelection is { } clearRegion)
                    ClearRegionFromImage(clearRegion);
                e.Handled = true;
                break;
            case WpfKey.X when ctrl:
                // With no objects or region targeted, nothing is cut, but the chord is still
                // consumed.
                switch (CtrlCTargetFor(Editor.SelectedAnnotations.Count, Editor.SelectionJustPlaced, Editor.RegionSelection.HasValue))
                {
                    case CtrlCTarget.Region:
                        CutRegion(Editor.RegionSelection!.Value);
                        break;
                    case CtrlCTarget.Objects:
                        Editor.CutSelected(() => CopySelectedAnnotations(forCut: true));
                        break;
                }
                e.Handled = true;
                break;

            // Arrows nudge the selected objects; Shift moves them ten times as far.
            case WpfKey.Left or WpfKey.Up or WpfKey.Right or WpfKey.Down when Editor.SelectedAnnotations.Count > 0:
            {
                // For example, Shift+Left gives dx = -10, dy = 0, and Down alone gives dx = 0, dy
                // = 1.
                int step = shift ? 10 : 1;
                double dx = e.Key == WpfKey.Left ? -step : e.Key == WpfKey.Right ? step : 0;
                double dy = e.Key == WpfKey.Up ? -step : e.Key == WpfKey.Down ? step : 0;
                Editor.MoveSelection(new Vector(dx, dy));
                e.Handled = true;
                break;
            }

            // F2 edits the text of a single selected text or callout.
            case WpfKey.F2 when Editor.SelectedAnnotations.Count == 1:
            {
                // Any other single selected annotation leaves F2 unhandled.
                if (Editor.SelectedAnnotation is TextAnnotation text)
                {
                    text.BeginEdit(true);
                    e.Handled = true;
                }
                else if (Editor.SelectedAnnotation is CalloutAnnotation callout)
                {
                    callout.BeginEdit(true);
                    e.Handled = true;
                }
                break;
            }

            // While deleted shots can be restored, Ctrl+Z brings them back instead of
            // undoing on the canvas.
            case WpfKey.Z when ctrl && !shift:
                if (UndoRestoresDeletedShot) RestoreDeletedShots();
                else Editor.UndoStack.Undo();
                e.Handled = true;
                break;
            // Ctrl+Shift+Z and Ctrl+Y both redo. Ctrl+Shift+Z must sit after the Ctrl-only Z case,
            // whose guard excludes shift.
            case WpfKey.Z when ctrl && shift:
            case WpfKey.Y when ctrl:
                Editor.UndoStack.Redo();
                e.Handled = true;
                break;

            case WpfKey.V when ctrl && shift:
                PasteAsNewImage();
                e.Handled = true;
                break;
            case WpfKey.V when ctrl:
                // With a screenshot open, fresh copied annotations are pasted onto it;
                // otherwise the clipboard content is pasted.
                if (Editor.CurrentScreenshot is not null
                    && AnnotationClipboard.IsFresh())
                    PasteAnnotations();
                else PasteFromClipboard();
                e.Handled = true;
                break;
            case WpfKey.V:
                OnToolSelected(Tools.ToolType.Selection);
                e.Handled = true;
                break;
            case WpfKey.Add when ctrl:
            case WpfKey.OemPlus when ctrl:
                Editor.ZoomIn();
                e.Handled = true;
                break;
            case WpfKey.Subtract when ctrl:
            case WpfKey.OemMinus when ctrl:
                Editor.ZoomOut();
                e.Handled = true;
                break;
            // Ctrl+Shift+0 (fit) must precede Ctrl+0 (reset), since the reset guard does not
            // exclude shift.
            case WpfKey.D0 when ctrl && shift:
            case WpfKey.NumPad0 when ctrl && shift:
                Editor.ZoomToFit();
                e.Handled = true;
                break;
            case WpfKey.D0 when ctrl:
            case WpfKey.NumPad0 when ctrl:
                Editor.ZoomReset();
                e.Handled = true;
                break;

            case WpfKey.W when ctrl && shift:
                OpenWindowJumpSetup();
                e.Handled = true;
                break;

            case WpfKey.O when ctrl:
                OpenFile();
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// Test hook for the keyboard focus; real runs leave this null and read WPF's actual focus.
    /// </summary>
    public static Func<object?>? FocusOverrideForTests { get; set; }

    /// <summary>
    /// A test override that returns null falls back to the real WPF focus through ??, so a test
    /// cannot simulate "no focus" this way.
    /// </summary>
    private static object? FocusedNow => FocusOverrideForTests?.Invoke() ?? WpfKeyboard.FocusedElement;

    /// <summary>
    /// Wires keyboard navigation: a mouse press ends it, the key cursor is followed and
    /// spoken, and the panes get names so a screen reader can announce them.
    /// </summary>
    private void WireKeyboardNavigation()
    {
        // A mouse press claims focus, so whatever the keys do next is no longer keyboard navigation.
        PreviewMouseDown += (_, _) => _keyboardNavigating = false;
        Editor.KeyCursorChanged += OnKeyCursorChanged;
        Editor.KeyCursorMoved += SpeakKeyCursorSoon;

        // Each region gets a localized name so a screen reader announces the pane on entry.
        AutomationProperties.SetName(Toolbar, L.T("a11y.region.Toolbar"));
        AutomationProperties.SetName(Editor, L.T("a11y.region.Canvas"));
        AutomationProperties.SetName(Properties, L.T("a11y.region.Properties"));
        AutomationProperties.SetName(History, L.T("a11y.region.History"));

        // Unnamed controls would read as noise to a screen reader.
        A11y.NameUnnamedControls(this);
    }

    /// <summary>Where an arrow key belongs, as a pure decision: a popup or a widget that owns
    /// arrows keeps it, the navigated cursor gets it next, the toolbar while keyboard
    /// navigation is in it, a pane's widget while keyboard navigation is there, the selection
    /// above that, and a cursor may start only where it is allowed.</summary>
    public static ArrowAction ArrowActionFor(
        KeyPlace place, bool keyboardNavigating, bool cursorActive, bool cursorAllowed, bool hasSelection,
        bool focusOwnsArrows = false)
    {
        // The order sets precedence: popup or arrow-owning widget, then an active cursor, then
        // toolbar or pane navigation, then the selection, and last a new cursor.
        if (place == KeyPlace.Popup || focusOwnsArrows)
            return ArrowAction.PassToControl;
        if (cursorActive)
            return ArrowAction.MoveCursor;
        if (keyboardNavigating && place == KeyPlace.Toolbar)
            return ArrowAction.MoveInToolbar;
        if (keyboardNavigating && place == KeyPlace.Pane)
            return ArrowAction.PassToControl; // the pane's keys are the widget's, not the cursor's
        if (hasSelection)
            return ArrowAction.Continue;
        return cursorAllowed ? ArrowAction.StartCursor : ArrowAction.Continue;
    }

    /// <summary>
    /// These widgets use arrows for their own values or items, so arrows must not move a cursor or
    /// a selection while one of them is focused.
    /// </summary>
    public bool FocusOwnsArrows(object? focus) =>
        focus is Slider or System.Windows.Controls.ComboBox or ComboBoxItem
              or System.Windows.Controls.ListBox or ListBoxItem or System.Windows.Controls.Primitives.ScrollBar
        || History.IsThumbFocus(focus);

    /// <summary>
    /// The next window region for F6 / Shift+F6: steps through <c>WindowRegion</c> in
    /// order, wraps around, and skips anything not in <paramref name="available"/>.
    /// </summary>
    public static WindowRegion NextRegion(
        WindowRegion current, bool forward, IReadOnlyCollection<WindowRegion> available)
    {
        var regions = Enum.GetValues<WindowRegion>();
        var count = regions.Length;
        var index = (int)current;
        // At step == count the candidate is current itself, so current is returned when it is the
        // only available region.
        for (int step = 1; step <= count; step++)
        {
            // C#'s % keeps the sign of the dividend, so the extra "+ count, % count" wraps
            // negatives back into range. With four regions, index 0 and step back 1: (0 - 1) % 4 =
            // -1, then (-1 + 4) % 4 = 3. This only works if the WindowRegion values run 0..count-1
            // with no gaps.
            var candidate = (WindowRegion)(((index + (forward ? step : -step)) % count + count) % count);
            if (available.Contains(candidate)) return candidate;
        }
        // Reached only when neither current nor any other region is in available, which includes
        // an empty collection.
        return current; // nowhere else to go — stay put
    }

    /// <summary>Where the user is right now, coarsely enough to decide what arrows do.</summary>
    /// <remarks>Focus in another presentation source (a popup or a separate window) counts
    /// as a popup, so that check comes first.</remarks>
    private KeyPlace CurrentKeyPlace()
    {
        // No focus, or focus on the window itself, counts as the canvas.
        if (FocusedNow is not DependencyObject focused || focused == this) return KeyPlace.Canvas;
        if (focused is System.Windows.Media.Visual visual)
        {
            var source = PresentationSource.FromVisual(visual);
            // A focused element shown in another presentation source is a popup or a separate
            // window. That test runs before the ancestor tests, so such an element always counts
            // as Popup.
            if (source is not null && source != PresentationSource.FromVisual(this))
                return KeyPlace.Popup;
        }
        if (focused == Editor) return KeyPlace.Canvas;
        if (Toolbar.IsAncestorOf(focused)) return KeyPlace.Toolbar;
        // Buttons inside the editor are left out, so they fall through to Pane and keep their own
        // arrow keys.
        if (Editor.IsAncestorOf(focused) && focused is not System.Windows.Controls.Primitives.ButtonBase)
            return KeyPlace.Canvas;
        // A button on the canvas, like any other widget, counts as a pane.
        return KeyPlace.Pane;
    }

    /// <summary>Toolbar, properties or the history gallery when focus is inside one of
    /// them; the canvas otherwise.</summary>
    private WindowRegion CurrentRegion()
    {
        if (WpfKeyboard.FocusedElement is DependencyObject focused)
        {
            // The toolbar is tested first, then properties, then history; focus anywhere else
            // counts as the canvas.
            if (Toolbar.IsAncestorOf(focused)) return WindowRegion.Toolbar;
            if (Properties.IsAncestorOf(focused)) return WindowRegion.Properties;
            if (History.IsAncestorOf(focused)) return WindowRegion.History;
        }
        return WindowRegion.Canvas;
    }

    /// <summary>Moves the keyboard focus into <paramref name="region"/> — see
    /// <see cref="FocusPropertiesRegion"/> for the properties panel.</summary>
    private bool FocusRegion(WindowRegion region) => region switch
    {
        WindowRegion.Toolbar => Toolbar.MoveFocus(new System.Windows.Input.TraversalRequest(
            System.Windows.Input.FocusNavigationDirection.First)),
        WindowRegion.Properties => FocusPropertiesRegion(),
        WindowRegion.History => History.FocusForKeyboard(),
        _ => Editor.FocusForKeyboard(),
    };

    /// <summary>
    /// Focuses the properties panel. When it floats in its own window, that window is
    /// activated first; if nothing there takes focus, this window is activated again.
    /// </summary>
    private bool FocusPropertiesRegion()
    {
        var request = new System.Windows.Input.TraversalRequest(System.Windows.Input.FocusNavigationDirection.First);
        var win = _propsFloatWindow;
        if (win is null) return Properties.MoveFocus(request);

        // The floating window is activated before traversal so the focus request lands in the
        // active window.
        win.Activate();
        var moved = Properties.MoveFocus(request);
        if (moved) return true;

        // Nothing in the floating panel took focus. Re-activating this window keeps the user from
        // being left in a window with no focused element.
        Activate();
        return false;
    }

    /// <summary>Moves keyboard navigation to the next (or previous) visible main region;
    /// a hidden region is skipped rather than stepped onto.</summary>
    /// <remarks>Sets <see cref="_keyboardNavigating"/>, since entering a region this way
    /// is keyboard navigation.</remarks>
    private void CycleRegion(bool forward, WindowRegion? from = null)
    {
        // The key cursor is ended before focus moves, so it never lingers in a region that is no
        // longer focused.
        Editor.EndKeyCursor(); // landing in another region ends the key cursor
        _keyboardNavigating = true;

        // The canvas is always a candidate; the other regions are included only while visible.
        var available = new List<WindowRegion> { WindowRegion.Canvas };
        if (Toolbar.IsVisible) available.Add(WindowRegion.Toolbar);
        if (Properties.IsVisible) available.Add(WindowRegion.Properties);
        if (History.IsVisible) available.Add(WindowRegion.History);

        // A caller-supplied region overrides the one derived from focus.
        var current = from ?? CurrentRegion();
        // Each pass removes a region that took no focus, so the loop always ends. If every region,
        // even the canvas, refuses focus, nothing is focused and the method simply returns.
        while (available.Count > 0)
        {
            var region = NextRegion(current, forward, available);
            if (FocusRegion(region))
            {
                (WpfKeyboard.FocusedElement as FrameworkElement)?.BringIntoView();
                return;
            }
            // Current may already have been removed here. NextRegion still steps from it, so the
            // search keeps its direction.
            available.Remove(region); // it had nothing focusable — try the next one over
        }
    }
}
