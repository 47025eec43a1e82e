using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ScreenshotTool.Drawing;
using ScreenshotTool.Services;
using ScreenshotTool.Services.Imaging;
using static ScreenshotTool.Services.RegionPlacement;
using ScreenshotTool.Tools;

namespace ScreenshotTool.Views
{
    // One-click control tools. Instead of dragging a band around the control, you
    // point at it and the tool finds the control's box and marks it; the arrow and
    // step tools get an arrow whose tip lands on the control.
    public partial class EditorCanvas
    {
        // ---------------- updates the tools call ----------------

        /// Mouse moved while a tool had the drag: let it grow the shape, then
        /// update the hover cursor and preview.
        public void MoveTo(Point pos, MouseEventArgs e)
        {
            (_overrideTool ?? _currentTool).OnMouseMove(pos, e);
            UpdateHoverCursor(pos, e);
            UpdateHoverPreview(pos);
        }

        private void UpdateHoverCursor(Point pos, MouseEventArgs e)
        {
            if (_currentToolType == ToolType.Selection)
            {
                // In selection mode the cursor is only touched when no button is down and no
                // handle is held. A locked annotation never shows the move cursor.
                if (e.LeftButton != MouseButtonState.Pressed && _activeHandle == null)
                    DrawingSurface.Cursor = FindAnnotationAt(pos) is { Locked: false }
                        ? Cursors.SizeAll : Cursors.Arrow;
                return;
            }
            if (_overrideTool != null || _activeHandle != null)
                return;
            if (e.LeftButton == MouseButtonState.Pressed || DrawingSurface.IsMouseCaptured)
                return; // a real drag showed its own already
            if (_currentTool.OwnsCanvasHitTesting)
                return; // the tool resolves its own cursor

            // Holding Ctrl draws over an annotation instead of grabbing it, so the
            // cursor stays the tool's own.
            bool ctrlHeld = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
            // Ctrl lets the tool draw over an annotation, so the move cursor appears only without
            // Ctrl and only over an unlocked one.
            DrawingSurface.Cursor = !ctrlHeld && FindAnnotationForDrawingAt(pos) is { Locked: false }
                ? Cursors.SizeAll
                : _currentTool.IdleCursor;
        }

        private void OnCanvasMouseUp(object sender, MouseButtonEventArgs e)
        {
            SetPopupSuppressed(false);
            var pos = e.GetPosition(DrawingCanvas);
            ReleaseAt(pos, e);
        }

        /// Releases the tool at an explicit place. A real mouse-up lands here too,
        /// with where it actually happened.
        public void ReleaseAt(Point pos, MouseButtonEventArgs e)
        {
            (_overrideTool ?? _currentTool).OnMouseUp(pos, e);
            // The override tool serves one gesture; after its mouse-up, input goes back to the
            // current tool.
            _overrideTool = null;
            SetPopupSuppressed(false);
            // The drawing tool is put away only when the press was not on an object, the tool does
            // not do its own hit-testing, no annotation was added since the press, and the pointer
            // moved less than 5 units. A press at (100,100) released at (103,104) has moved
            // exactly 5, so the tool stays.
            if ((_currentToolType is ToolType.Arrow or ToolType.Rectangle or ToolType.Ellipse
                    or ToolType.Highlighter or ToolType.Blur or ToolType.Pen or ToolType.Spotlight
                    or ToolType.Magnifier or ToolType.CutOut or ToolType.Expand) &&
                !_downOnObject && !_currentTool.OwnsCanvasHitTesting &&
                _annotations.Count == _downAnnotationCount &&
                (pos - _downPos).Length < 5)
                CurrentTool = ToolType.Selection; // clicking at empty canvas stands the drawing tool down
            HoverPreviewOnRelease(pos);
            HideAlignmentGuides();
        }

        // ---------------- the stock arrow ----------------

        /// How much extra each tool wraps around what it found, so the outline it
        /// draws clears the edge of the control instead of sitting on it.
        public static double OneClickMargin(ToolType tool) => tool switch
        {
            ToolType.Rectangle or ToolType.Ellipse => 3,   // a hair past the box so the
                                                           // outline clears its border
            ToolType.Blur => 2,
            ToolType.Spotlight => 4, // pure framing - give the lit area a little air
            ToolType.Highlighter => 1,
            _ => 0,                  // arrow, step, callout, magnifier: the box IS the target
        };

        /// A side is allowed when the aim point sits within an arrow's length of
        /// that edge, or the control is no more than two arrow lengths across.
        public static bool ArrowSideAllowed(Side side, Rect control, Point aim) =>
            (side == Side.Left ? aim.X - control.Left <= 60 || control.Width <= 120 :
             side == Side.Right ? control.Right - aim.X <= 60 || control.Width <= 120 :
             side == Side.Top ? aim.Y - control.Top <= 60 || control.Height <= 120 :
                                control.Bottom - aim.Y <= 60 || control.Height <= 120);

        /// Whether the screenshot itself has room for the arrow on that side,
        /// rather than just the control.
        private bool ArrowSideHasRoom(Side side, Rect control)
        {
            var image = CurrentScreenshot?.Image;
            // Without a picture there is nothing to measure, so every side counts as having room.
            if (image == null) return true;
            // A side needs at least 30 pixels between the control and the picture's edge.
            return side switch
            {
                Side.Left => control.Left >= 30,
                Side.Right => image.PixelWidth - control.Right >= 30,
                Side.Top => control.Top >= 30,
                _ => image.PixelHeight - control.Bottom >= 30,
            };
        }

        // ----- detection, cached against the press it was made for -----
        //
        // Several callers ask about the same press; later calls answer from what
        // the first one found instead of walking the bitmap again.
        private (Rect Item, bool FromSmartRegion)? DetectAt(Point pos)
        {
            var image = CurrentScreenshot?.Image;
            if (image == null) return null;
            // Floor rather than a cast, so -0.5 maps to -1 instead of 0.
            int px = (int)Math.Floor(pos.X), py = (int)Math.Floor(pos.Y);

            // Several callers ask about the same press; only the first one pays for detection.
            if (KnownDetection(image, px, py, out var known))
                return known;

            var found = DetectIn(image, px, py);
            RememberDetection(image, px, py, found);
            return found;
        }

        private static (Rect Item, bool FromSmartRegion)? DetectIn(BitmapSource img, int px, int py)
        {
            var grid = SmartRegionDetector.Detect(img, px, py);
            // A word wins if there is no region, if it is not inside the region, or if the region
            // looks like a single letter around it. Otherwise the region wins and is flagged as
            // coming from the smart-region detector.
            if (WordDetector.Detect(img, px, py) is { } word
                && (grid is not { } g || !Inside(g, word)
                    || WordDetector.LooksLikeLetter(g, word)))
                return (new Rect(word.X, word.Y, word.Width, word.Height), false);
            return grid is { } gr ? (new Rect(gr.X, gr.Y, gr.Width, gr.Height), true) : null;
        }

        // ---------------- disabling ----------------

        /// Needs a Pro build and the one-click switch in Settings.
        public static bool OneClickAvailable =>
            FreeTier.IsPro && SettingsService.Current.SmartClickSelect;

        // ---------------- undoing the first click of a double-click ----------------
        //
        // Double-clicking should turn the tool off. These one-click tools put
        // something down on the press, so the second click undoes that first.
        private Annotation _lastOneClick;
        private History.IUndoableAction _lastOneClickAction;

        private void ForgetOneClick()
        {
            _lastOneClick = null;
            _lastOneClickAction = null;
        }

        /// True when this press is the second click of a double and it was the
        /// one-click tool that moved last - in which case that move is undone,
        /// leaving the selection to answer the second click itself.
        private bool SecondClickOfDouble(Point pos)
        {
            var made = _lastOneClick;
            var action = _lastOneClickAction;
            // Forgotten before any check, so only the very next press can count as the second
            // click.
            ForgetOneClick();
            // Callouts are left alone because they open for editing on placement.
            if (made == null || made is CalloutAnnotation || !_annotations.Contains(made)) return false;
            // Undo only if nothing has been pushed since; otherwise it would undo the wrong
            // action.
            if (UndoStack.LastAction != action) return false; // something else did since
            UndoStack.Undo();
            CurrentTool = ToolType.Selection;
            TrySmartSelectAt(pos, false);
            return true;
        }

        // ---------------- placing ----------------

        public bool OneClickOnControl(ToolType tool, Point pos)
        {
            if (!OneClickAvailable || CurrentScreenshot == null)
                return false;
            // On the second click of a double, only the callout claims the press; the other tools
            // return false and let it through.
            if (_downClickCount >= 2)
                return tool == ToolType.Callout;
            // Clears the previous placement so a later double-click cannot undo an older one.
            ForgetOneClick();
            try
            {
                var plan = PlanShownAtPress(tool, pos) ?? PlanOneClick(tool, pos);
                if (plan == null) return false;

                Annotation made = plan.Arrow is { } arrow
                    ? NewRegionArrow(arrow.Item1, arrow.Item2)
                    : MakeRegionInsert(tool, plan.Target);
                if (made == null) return false;

                // The highlighter gets the underlying-image renderer instead of shadow defaults.
                // The spotlight gets neither.
                if (made is HighlighterAnnotation highlighter)
                    highlighter.UnderlyingRenderer = (h, rect) => RenderUnderlyingForAnnotation(h, rect);
                else if (tool != ToolType.Spotlight)
                    AnnotationHelper.ApplyShadowDefaults(made, Properties);

                // The badge gets a number only when the free-tier allowance permits one more step
                // beside those already on the canvas.
                if (made is CalloutAnnotation numbered && Properties.CalloutNumbered &&
                    FreeTier.AllowedNewSteps(NumberBadge.CountIn(_annotations), 1, FreeTier.IsPro) > 0)
                {
                    numbered.Number = NumberBadge.NextNumber(_annotations);
                    numbered.Numbered = true;
                }

                InsertAnnotation(made);
                var action = new History.Actions.AddAnnotationAction(this, made);
                UndoStack.Push(action);
                SetSelection(made);
                SettingsService.Current.OneClickUsed = true;
                // Remembered so that SecondClickOfDouble can take this placement back.
                _lastOneClick = made;
                _lastOneClickAction = action;

                if (made is CalloutAnnotation callout)
                    callout.BeginEdit(false);
                else
                    MarkSelectionJustPlaced();

                if (made is BlurAnnotation blur)
                    OfferToHideSameElsewhere(blur);
                return true;
            }
            catch (Exception ex)
            {
                // Any failure is logged and reported as nothing placed, leaving the press to other
                // handling.
                ErrorLog.LogException(ex, "OneClickOnControl");
                return false;
            }
        }

        public StepAnnotation StepPointingAt(Point pos, int number)
        {
            if (!OneClickAvailable || CurrentScreenshot == null || !StepPointsAtItems(ToolType.Step))
                return null;
            try
            {
                var plan = PlanShownAtPress(ToolType.Step, pos) ?? PlanOneClick(ToolType.Step, pos);
                // Only plans that carry an arrow give a step; box-only plans return null.
                if (plan?.Arrow is not { } arrow) return null;
                SettingsService.Current.OneClickUsed = true;
                return NewStep(arrow.Item1, number, arrow.Item2);
            }
            catch (Exception ex)
            {
                ErrorLog.LogException(ex, "StepPointingAt");
                return null;
            }
        }

        public StepAnnotation NewStep(Point center, int number, Point? pointerTip = null)
        {
            var props = Properties;
            var step = new StepAnnotation
            {
                Center = center,
                Number = number,
                ShapeStyleValue = props.StepStyle,
                Size = props.StepSize,
                FillColor = props.StepFillColor,
                TextColor = props.StepTextColor,
                BorderColor = props.StepBorderColor,
                BorderThicknessValue = props.StepBorderThickness,
                FontSizeValue = props.StepFontSize,
                Bold = props.StepBold,
                HasPointer = props.StepPointer,
                PointerStyleValue = props.StepPointerStyle,
                PointerHeadValue = props.StepPointerHead,
            };
            if (pointerTip is { } tip)
            {
                step.HasPointer = true;
                step.PointerTip = tip;
            }
            return step;
        }

        private OneClickPlan PlanOneClick(ToolType tool, Point pos)
        {
            var image = CurrentScreenshot?.Image;
            // Presses outside the picture's pixel bounds plan nothing.
            if (image == null || pos.X < 0 || pos.Y < 0 || pos.X >= image.PixelWidth || pos.Y >= image.PixelHeight)
                return null;
            if (DetectAt(pos) is not { } found)
                return null;

            var target = found.Item;
            double margin = OneClickMargin(tool);
            // Inflate first, then clip to the picture. A control at (1,1) sized 50x20, with the
            // rectangle's margin of 3, becomes (-2,-2) 56x26, which is clipped to (0,0) 54x24.
            target.Inflate(margin, margin);
            target.Intersect(new Rect(0, 0, image.PixelWidth, image.PixelHeight));

            (Point, Point)? arrow = null;
            if (tool == ToolType.Arrow)
            {
                var made = MakeRegionArrow(target, pos, null, null);
                arrow = (made.Start, made.End);
            }
            else if (tool == ToolType.Step)
            {
                // The badge sits behind the tail, half its size further back.
                var made = MakeRegionArrow(target, pos, null, null);
                // The badge sits on the line from tip to tail, pushed half the step size past the
                // tail. With StepSize 30, tail (100,100) and tip (140,100), the badge lands at
                // (85,100). If tail and tip coincide, it stays on the tail.
                var back = made.Start - made.End;
                var badge = back.Length > 0
                    ? made.Start + back / back.Length * (Properties.StepSize / 2.0)
                    : made.Start;
                arrow = (badge, made.End);
            }
            return new OneClickPlan(tool, image, pos, target, arrow);
        }

        private double InkAlongLine(Point s, Point e, double pad)
        {
            var ink = CurrentInkMap();
            if (ink == null) return 0;
            // Samples steps+1 squares of side cell (at least 4) along the line and weights each
            // count by 4. A 40-long line with pad 2 takes 11 samples; a zero-length line takes 2,
            // both at s. Without an ink map the result is 0.
            double cell = Math.Max(4, pad);
            int steps = Math.Max(1, (int)((e - s).Length / cell));
            double total = 0;
            for (int i = 0; i <= steps; i++)
            {
                var at = s + (e - s) * i / steps;
                total += ink.Count(new Rect(at.X - cell / 2, at.Y - cell / 2, cell, cell)) * 4.0;
            }
            return total;
        }

        // ---------------- panning ----------------

        public bool IsPanning => _panFrom.HasValue;

        private void InitPan()
        {
            EditorScroll.PreviewMouseDown += (_, e) =>
            {
                // Space with the left button pans, except while a TextBox has focus.
                bool spacePan = e.ChangedButton == MouseButton.Left && Keyboard.IsKeyDown(Key.Space)
                                && Keyboard.FocusedElement is not System.Windows.Controls.TextBox;
                if (e.ChangedButton != MouseButton.Middle && !spacePan)
                    return;
                if (BeginPan(e.GetPosition(EditorScroll)))
                    e.Handled = true;
            };
            EditorScroll.PreviewMouseMove += (_, e) =>
            {
                if (!_panFrom.HasValue) return;
                MovePan(e.GetPosition(EditorScroll));
                e.Handled = true;
            };
            EditorScroll.PreviewMouseUp += (_, e) =>
            {
                if (!_panFrom.HasValue) return;
                EndPan();
                e.Handled = true;
            };
            // Losing capture elsewhere still ends the pan, so the cursor is put back.
            EditorScroll.LostMouseCapture += (_, _) =>
            {
                if (_panFrom.HasValue)
                    EndPan();
            };
        }

        public bool BeginPan(Point at)
        {
            // With nothing to scroll, no pan starts and the press is left unhandled.
            if (EditorScroll.ScrollableWidth <= 0 && EditorScroll.ScrollableHeight <= 0)
                return false;
            _panFrom = at;
            _panStartH = EditorScroll.HorizontalOffset;
            _panStartV = EditorScroll.VerticalOffset;
            _panCursorBefore = EditorScroll.Cursor;
            EditorScroll.Cursor = Cursors.SizeAll;
            EditorScroll.CaptureMouse();
            return true;
        }

        public void MovePan(Point at)
        {
            if (_panFrom is not { } from) return;
            var moved = at - from;
            // Offsets move opposite to the pointer, so the content follows the drag.
            EditorScroll.ScrollToHorizontalOffset(_panStartH - moved.X);
            EditorScroll.ScrollToVerticalOffset(_panStartV - moved.Y);
        }

        public void EndPan()
        {
            _panFrom = null;
            EditorScroll.Cursor = _panCursorBefore;
            if (EditorScroll.IsMouseCaptured)
                EditorScroll.ReleaseMouseCapture();
        }

        /// Shift + wheel scrolls sideways (Ctrl + wheel is left to zoom).
        private bool TryHorizontalWheel(MouseWheelEventArgs e)
        {
            if ((Keyboard.Modifiers & ModifierKeys.Shift) != ModifierKeys.Shift ||
                (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                return false;
            if (EditorScroll.ScrollableWidth <= 0)
                return false;
            // A positive delta, wheel away from the user, scrolls left.
            EditorScroll.ScrollToHorizontalOffset(EditorScroll.HorizontalOffset - e.Delta);
            e.Handled = true;
            return true;
        }

        // ---------------- what the current shot is, and how many steps ----------------

        /// The picture's size in pixels - compared against each restore point's
        /// record of *its* picture, to work out which ones can be put back.
        private static string? SizeOf(BitmapSource? image) =>
            image != null ? $"{image.PixelWidth}x{image.PixelHeight}" : null;

        /// <summary>
        /// Annotations that give no DTO are left out of the snapshot.
        /// </summary>
        private List<AnnotationDto> CaptureCurrentSnapshot() =>
            _annotations
                .Select(a => AnnotationSerializer.ToDto(a))
                .Where(d => d != null)
                .Select(d => d!)
                .ToList();

        private void CaptureHistorySnapshot()
        {
            if (_isLoading) return;

            // The first snapshot is preceded by a baseline: no annotations and the picture as it
            // was at load, so the first change can be undone back to it.
            if (_persistedHistory.Count == 0)
            {
                _persistedHistory.Add(new List<AnnotationDto>());
                _imageHistory.Clear();
                _imageHistory.Add(_imageAtLoad);
                _historySizes.Clear();
                _historySizes.Add(SizeOf(_imageAtLoad));
                _historyBrowserParts.Clear();
                _historyBrowserParts.Add(_browserPartsAtLoad);
            }

            _persistedHistory.Add(CaptureCurrentSnapshot());
            _imageHistory.Add(CurrentScreenshot?.Image);
            _historySizes.Add(SizeOf(CurrentScreenshot?.Image));
            _historyBrowserParts.Add(ToDtos(_browserParts));

            // At most 31 snapshots are kept, the oldest dropped first, which leaves 30 undo steps
            // between them.
            while (_persistedHistory.Count > 31)
                _persistedHistory.RemoveAt(0);

            // Keep the side lists lined up with the snapshots they belong to.
            while (_imageHistory.Count > _persistedHistory.Count)
                _imageHistory.RemoveAt(0);
            // Side lists are trimmed or padded at the front, so index i in each still describes
            // snapshot i. A null entry means nothing is known for that point.
            while (_imageHistory.Count < _persistedHistory.Count)
                _imageHistory.Insert(0, null);
            while (_historySizes.Count > _persistedHistory.Count)
                _historySizes.RemoveAt(0);
            while (_historySizes.Count < _persistedHistory.Count)
                _historySizes.Insert(0, null);
            while (_historyBrowserParts.Count > _persistedHistory.Count)
                _historyBrowserParts.RemoveAt(0);
            while (_historyBrowserParts.Count < _persistedHistory.Count)
                _historyBrowserParts.Insert(0, null);

            if (CurrentScreenshot?.FilePath is { Length: > 0 } fp)
                ShotImageHistory.Set(fp, _imageHistory);
        }

        /// The oldest restore point, counting back from the newest, that can still
        /// be put back: its size is unknown or matches the current picture, or its
        /// own picture was kept. The newest one always stays.
        public static int FirstRestorableStep(IReadOnlyList<string?> sizes, IReadOnlyList<BitmapSource?> images, string? current)
        {
            int first = sizes.Count;
            for (int i = sizes.Count - 1; i >= 0; i--)
            {
                bool restorable = sizes[i] == null || current == null || sizes[i] == current
                                  || (i < images.Count && images[i] != null);
                if (!restorable) break;
                first = i;
            }
            // The newest restore point always stays, even when it fails the test. With sizes
            // ["800x600","1024x768","1024x768"], no kept pictures and the current size "1024x768",
            // the walk stops at index 0 and returns 1. An empty list returns 0.
            return Math.Min(first, Math.Max(0, sizes.Count - 1));
        }

        public void RestoreImageForHistory(BitmapSource image)
        {
            // The same picture instance means no work to do.
            if (image == null || CurrentScreenshot == null || ReferenceEquals(CurrentScreenshot.Image, image)) return;

            UpdateImageOnly(new Models.Screenshot
            {
                FilePath = CurrentScreenshot.FilePath,
                Image = image,
                CapturedAt = CurrentScreenshot.CapturedAt,
            });
        }

        public void ReplaceAnnotationsFromSnapshot(List<AnnotationDto> snapshot)
        {
            // While this flag is set, the rebuild neither records history nor schedules a save.
            // The finally block clears it even if rebuilding throws.
            _isLoading = true;
            try
            {
                ActiveTool.CancelGesture();
                ClearAnnotations();
                // Returning here still runs the finally block but skips the save below.
                if (CurrentScreenshot == null) return;
                InsertAnnotations(snapshot
                    .Select(dto => AnnotationSerializer.Rebuild(dto, CurrentScreenshot.Image))
                    .OfType<Annotation>()
                    .ToList());
                RecomputeCanvasSize();
                RaisePreviewChanged();
            }
            finally
            {
                _isLoading = false;
            }
            ScheduleSidecarSave();
        }

        private void LoadPersistedHistory(List<List<AnnotationDto>> loadedHistory,
                                          List<string>? loadedSizes = null,
                                          List<List<BrowserPartDto>>? loadedBrowser = null)
        {
            _persistedHistory.Clear();
            _imageHistory.Clear();
            _historySizes.Clear();
            _historyBrowserParts.Clear();

            // What the screen actually looks like now, so the state the user lands on is
            // filed as the image they're looking at rather than guessed at by geometry.
            _imageAtLoad = CurrentScreenshot?.Image;

            if (loadedHistory == null || loadedHistory.Count == 0)
                return;

            _persistedHistory.AddRange(loadedHistory);

            // Prefer the images read back from disk (what was actually on screen);
            // otherwise leave every restore point without one.
            var imgs = CurrentScreenshot?.FilePath is { Length: > 0 } fp
                ? ShotImageHistory.Get(fp) : null;
            // Kept pictures are used only when there is exactly one per snapshot; otherwise every
            // point gets null.
            if (imgs != null && imgs.Count == _persistedHistory.Count)
            {
                _imageHistory.AddRange(imgs);
            }
            else
            {
                _imageHistory.AddRange(Enumerable.Repeat<BitmapSource?>(null, _persistedHistory.Count));
            }

            if (loadedSizes != null && loadedSizes.Count == _persistedHistory.Count)
                _historySizes.AddRange(loadedSizes);
            else
                _historySizes.AddRange(Enumerable.Repeat<string?>(null, _persistedHistory.Count));

            if (loadedBrowser != null && loadedBrowser.Count == _persistedHistory.Count)
                _historyBrowserParts.AddRange(loadedBrowser);
            else
                _historyBrowserParts.AddRange(Enumerable.Repeat<List<BrowserPartDto>?>(null, _persistedHistory.Count));

            // Any restore point the screen has outgrown cannot be put back - the
            // geometry is in another coordinate space and the annotations would
            // all be filed against the wrong image. So the undo stops before the
            // newest one it cannot return to, and drops that and all older ones.
            int restorable = FirstRestorableStep(_historySizes, _imageHistory, SizeOf(CurrentScreenshot?.Image));
            if (restorable > 0)
            {
                // Drops everything older than the first restorable point. If that point is index
                // 2, snapshots 0 and 1 and their side entries go together, so all four lists stay
                // the same length.
                _persistedHistory.RemoveRange(0, restorable);
                _imageHistory.RemoveRange(0, restorable);
                _historySizes.RemoveRange(0, restorable);
                _historyBrowserParts.RemoveRange(0, restorable);
            }

            var actions = new List<History.IUndoableAction>();

            // Each action steps between two neighbouring snapshots, so n snapshots give n-1 undo
            // steps. One or zero snapshots give none.
            for (int i = 1; i < _persistedHistory.Count; i++)
            {
                actions.Add(new History.Actions.SnapshotRestoreAction(
                    this,
                    _persistedHistory[i - 1],
                    _persistedHistory[i],
                    _imageHistory[i - 1],
                    _imageHistory[i],
                    _historyBrowserParts[i - 1],
                    _historyBrowserParts[i]));
            }

            UndoStack.LoadHistoryActions(actions);
        }

        private static void BackupCorruptAnnotationFile(string path)
        {
            try
            {
                var backupPath = path + ".corrupt.bak";
                // An existing backup is kept, so the first corrupt copy is never overwritten.
                if (!File.Exists(backupPath))
                    File.Copy(path, backupPath);
                ErrorLog.LogMessage("Corrupt annotations preserved: " + backupPath);
                ToastWindow.ShowToast(L.T("corrupt.AnnotationsBackedUp"));
            }
            catch (Exception ex)
            {
                ErrorLog.LogException(ex, "BackupCorruptAnnotationFile");
            }
        }

        public event Action? ContentChanged;

        private void ScheduleSidecarSave()
        {
            // A locked shot or one being loaded raises no ContentChanged either.
            if (_isLoading || IsShotLocked) return;
            // Listeners hear of the change at once; the save itself waits 500ms.
            ContentChanged?.Invoke();
            // The timer is created once and reused by later calls.
            if (_sidecarSaveTimer == null)
            {
                _sidecarSaveTimer = new System.Windows.Threading.DispatcherTimer(
                    System.Windows.Threading.DispatcherPriority.Background, Dispatcher)
                {
                    Interval = TimeSpan.FromMilliseconds(500)
                };
                _sidecarSaveTimer.Tick += (_, _) =>
                {
                    // Stopped first, so each restart fires exactly one save.
                    _sidecarSaveTimer.Stop();
                    SaveAnnotationsSidecar();
                };
            }

            // Restarting pushes the save back to 500ms after the last change, so a burst of edits
            // saves once.
            _sidecarSaveTimer.Stop();
            _sidecarSaveTimer.Start();
        }
    }
}
