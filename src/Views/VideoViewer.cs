/*
 * Plays one video file in a WPF control. Playback is toggled by a click on the stage, the Space
 * key or a button, and dragging the stage hands the file to another program as a file drop. A
 * canvas under the stage draws a filmstrip with an orange trim range, kept as fractions 0..1 in
 * _trimStart and _trimEnd. LayoutTrim turns those fractions, the clip duration and the player
 * position into pixel positions, and a 100 ms timer calls it again during playback. The same range
 * drives trimming to a replacement or a copy, and GIF export; a size menu makes smaller copies. A
 * shared _busy flag makes a new trim, GIF or shrink request return while one is running, and
 * background results are applied only if the same path is still loaded.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using ScreenshotTool.Services;
using ScreenshotTool.Services.Video;

// Click-to-play video player inside the preview window, with a trim timeline,
// GIF export and smaller copies for sending.
namespace ScreenshotTool.Views;

/// <summary>
/// Builds its whole visual tree in code in the constructor. Load must be called with a path before
/// play, drag, copy, trim or export do anything, because each of those returns early while _path is
/// null.
/// </summary>
public class VideoViewer : UserControl
{
    /// <summary>
    /// With Manual loaded behavior nothing plays until Play is called. ScrubbingEnabled makes the
    /// player render the frame at a new Position while paused, which the handle drag and strip
    /// seeking rely on to show the chosen frame.
    /// </summary>
    private readonly MediaElement _media = new()
    {
        LoadedBehavior = MediaState.Manual,
        UnloadedBehavior = MediaState.Close,
        Stretch = Stretch.Uniform,
        ScrubbingEnabled = true
    };
    /// <summary>
    /// Sits over the media in the same grid cell and hides it until SetPlaying decides that
    /// playback has begun.
    /// </summary>
    private readonly Image _poster = new() { Stretch = Stretch.Uniform };
    private readonly Border _playBadge;
    private readonly Button _playPause;
    private readonly Slider _position;
    private readonly TextBlock _time;
    private readonly TextBlock _title;
    /// <summary>
    /// Runs only while playing, because SetPlaying starts and stops it. Each tick refreshes the
    /// time text, redraws the strip and enforces the end of the trim range.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    /// <summary>
    /// _dragging is true from mouse down to mouse up on the position slider, so the timer does not
    /// overwrite the value the user is dragging.
    /// </summary>
    private bool _playing, _dragging;
    private string? _path;
    /// <summary>
    /// Holds the stage press point until the pointer leaves a 10 px box or the button is released.
    /// _draggedOut then tells the release handler that the press became a file drag and must not
    /// toggle playback.
    /// </summary>
    private Point? _pressAt;
    private bool _draggedOut;
    /// <summary>
    /// True while a trim, GIF or shrink job runs; the entry points of those jobs return at once
    /// while it is set.
    /// </summary>
    private bool _busy;

    public string? CurrentPath => _path;
    /// <summary>
    /// Raised after a trim replaces the clip, with the old path, the new path and the new poster
    /// frame.
    /// </summary>
    public event Action<string, string, BitmapSource> FileReplaced;

    public VideoViewer()
    {
        _position = new Slider { Minimum = 0, Maximum = 1, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 10, 0) };
        _time = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontFamily = new FontFamily("Consolas, Segoe UI"), FlowDirection = FlowDirection.LeftToRight };
        _title = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Opacity = .8, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 260 };

        FlowDirection = L.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        Background = new SolidColorBrush(Color.FromRgb(30, 30, 30));

        var stage = new Grid { Margin = new Thickness(24) };
        stage.Children.Add(_media);
        stage.Children.Add(_poster);
        // The play badge ignores hit testing, so clicks pass through to the stage handler. Its
        // triangle is forced left-to-right so it points the same way in a right-to-left layout.
        _playBadge = new Border
        {
            Width = 84, Height = 84, CornerRadius = new CornerRadius(42),
            Background = new SolidColorBrush(Color.FromArgb(217, 30, 35, 43)),
            BorderBrush = System.Windows.Media.Brushes.White, BorderThickness = new Thickness(2),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Cursor = Cursors.Hand, IsHitTestVisible = false,
            Child = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M0,0 L26,15 L0,30 Z"), Fill = System.Windows.Media.Brushes.White,
                Width = 26, Height = 30, Margin = new Thickness(6, 0, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                Stretch = Stretch.Fill, FlowDirection = FlowDirection.LeftToRight
            }
        };
        stage.Children.Add(_playBadge);

        // A short press plays/pauses in place; dragging the thumbnail out drops the FILE,
        // so it can go into chat or an email like any screenshot.
        stage.Cursor = Cursors.Hand;
        stage.Background = System.Windows.Media.Brushes.Transparent;
        stage.ToolTip = L.T("video.StageHint");
        // The preview event fires before child elements see the press, so the start point is
        // always recorded and any earlier drag state is cleared.
        stage.PreviewMouseLeftButtonDown += (_, e) => { _pressAt = e.GetPosition(stage); _draggedOut = false; };
        stage.PreviewMouseMove += (_, e) =>
        {
            if (_pressAt is { } start && e.LeftButton == MouseButtonState.Pressed && _path != null)
            {
                var now = e.GetPosition(stage);
                // A move under 10 px on both axes stays a click: from (100,100) to (108,95)
                // nothing happens, while a move to (112,100) starts the drag.
                if (Math.Abs(now.X - start.X) < 10 && Math.Abs(now.Y - start.Y) < 10) return;
                // Clearing the start point stops later move events in the same press from starting
                // a second drag.
                _pressAt = null;
                _draggedOut = true;
                try
                {
                    var data = new DataObject(DataFormats.FileDrop, new[] { _path });
                    // DoDragDrop blocks until the drop ends and offers the single file path as a
                    // copy-only file drop.
                    DragDrop.DoDragDrop(stage, data, DragDropEffects.Copy);
                }
                catch (Exception ex) { ErrorLog.LogException(ex, "VideoViewer.Drag"); }
            }
        };
        // After a drag the release only clears the flag. A release with no drag counts as a click
        // and toggles playback.
        stage.MouseLeftButtonUp += (_, _) =>
        {
            _pressAt = null;
            if (_draggedOut) { _draggedOut = false; return; }
            TogglePlay();
        };

        // Both local builders give the same translucent white-on-dark look. ControlButton shows a
        // Segoe MDL2 Assets glyph, and TextButton shows a caption.
        static Button ControlButton(string glyph, string tooltip)
        {
            return new Button
            {
                Width = 36, Height = 32, MinWidth = 0, MinHeight = 0, Padding = new Thickness(0),
                Margin = new Thickness(2, 0, 2, 0),
                Background = new SolidColorBrush(Color.FromArgb(51, 255, 255, 255)),
                BorderBrush = System.Windows.Media.Brushes.Transparent,
                Foreground = System.Windows.Media.Brushes.White,
                ToolTip = tooltip, Cursor = Cursors.Hand,
                Content = new TextBlock { Text = glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 14 }
            };
        }

        static Button TextButton(string text, string tooltip)
        {
            return new Button
            {
                Height = 32, MinWidth = 0, MinHeight = 0,
                Padding = new Thickness(10, 0, 10, 0), Margin = new Thickness(2, 0, 2, 0),
                Background = new SolidColorBrush(Color.FromArgb(51, 255, 255, 255)),
                BorderBrush = System.Windows.Media.Brushes.Transparent,
                Foreground = System.Windows.Media.Brushes.White,
                ToolTip = tooltip, Cursor = Cursors.Hand,
                Content = text, FontWeight = FontWeights.SemiBold
            };
        }

        // SetPlaying later swaps this button's glyph and tooltip by casting its content, so the
        // content must stay a TextBlock.
        _playPause = ControlButton("\uE768", L.T("video.Play"));
        _playPause.Click += (_, _) => TogglePlay();
        var copy = ControlButton("\uE8C8", L.T("video.CopyTip"));
        copy.Click += (_, _) => { if (_path != null) MainWindow.CopyVideoFile(_path); };

        var gif = TextButton("GIF", L.T("video.GifTip"));
        gif.Click += (_, _) => ShowGifMenu(gif);

        // Upload-size targets: the step a web UI forces by hand (trim, re-encode, hope).
        var smaller = TextButton(L.T("video.SmallerButton"), L.T("video.SmallerTip"));
        smaller.Click += (_, _) => ShowSmallerMenu(smaller);

        var openExternal = ControlButton("\uE8A7", L.T("video.OpenExternal"));
        openExternal.Click += (_, _) => { if (_path != null) VideoFiles.OpenInPlayer(_path); };
        var openFolder = ControlButton("\uE838", L.T("history.OpenFolder"));
        // The glyph is replaced by the IconFolder geometry from application resources. An empty
        // geometry is drawn when that resource or the application is absent.
        openFolder.Content = new System.Windows.Shapes.Path
        {
            Data = (Application.Current?.TryFindResource("IconFolder") as Geometry) ?? Geometry.Empty,
            Stroke = System.Windows.Media.Brushes.White, StrokeThickness = 1.6,
            Width = 18, Height = 18, Stretch = Stretch.Uniform,
            StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round
        };
        openFolder.Click += (_, _) =>
        {
            if (_path == null) return;
            // Explorer's "/select," argument opens the containing folder with the file
            // highlighted. The flag and the path are joined into one ArgumentList entry.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = "explorer.exe", UseShellExecute = true, ArgumentList = { "/select," + _path } }); }
            catch (Exception ex) { ErrorLog.LogException(ex, "VideoViewer.OpenFolder"); }
        };

        // Slider seeking; the timer leaves the slider alone while it is being dragged.
        _position.PreviewMouseDown += (_, _) => _dragging = true;
        // On release the slider's 0..1 value is scaled by the duration: 0.25 of a 40 s clip seeks
        // to 10 s.
        _position.PreviewMouseUp += (_, _) =>
        {
            _dragging = false;
            if (_media.NaturalDuration.HasTimeSpan)
                _media.Position = TimeSpan.FromSeconds(_position.Value * _media.NaturalDuration.TimeSpan.TotalSeconds);
        };
        // During a drag every value change also seeks, so scrubbing is live. Changes written by
        // UpdateTime are ignored because _dragging is false then.
        _position.ValueChanged += (_, _) =>
        {
            if (_dragging && _media.NaturalDuration.HasTimeSpan)
                _media.Position = TimeSpan.FromSeconds(_position.Value * _media.NaturalDuration.TimeSpan.TotalSeconds);
        };

        // The play button docks left. The others dock right in the order they are added, so
        // openFolder lands at the far right and _time nearest the middle. The final undocked
        // Border fills the space that is left.
        var transport = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(_playPause, Dock.Left);
        foreach (var el in new UIElement[] { openFolder, openExternal, smaller, gif, copy, _title, _time })
            DockPanel.SetDock(el, Dock.Right);
        transport.Children.Add(_playPause);
        transport.Children.Add(openFolder);
        transport.Children.Add(openExternal);
        transport.Children.Add(smaller);
        transport.Children.Add(gif);
        transport.Children.Add(copy);
        transport.Children.Add(_title);
        transport.Children.Add(_time);
        _position.Visibility = Visibility.Collapsed;
        // Empty middle of the bar = nothing there (the positioning lives on the timeline strip below).
        transport.Children.Add(new Border());

        // Film timeline: the strip doubles as the progress display and the trim
        // control — the orange frame is what will be kept, the dimmed ends will not.
        _trimCanvas.Children.Add(_filmBack);
        // Children are stacked back to front: film background, frames, the dimmed overlays, the
        // orange edges, the playhead, then the handles and the time tags on top.
        _trimCanvas.Children.Add(_film);
        _trimCanvas.Children.Add(_dimLeft);
        _trimCanvas.Children.Add(_dimRight);
        _trimCanvas.Children.Add(_frameTop);
        _trimCanvas.Children.Add(_frameBottom);
        _trimCanvas.Children.Add(_playhead);
        _trimCanvas.Children.Add(_handleStart);
        _trimCanvas.Children.Add(_handleEnd);
        _trimCanvas.Children.Add(_startTag);
        _trimCanvas.Children.Add(_endTag);
        // Every position on the strip is a fraction times the canvas width, so any change in width
        // must redraw it.
        _trimCanvas.SizeChanged += (_, _) => LayoutTrim();
        foreach (var handle in new[] { _handleStart, _handleEnd })
        {
            // Pressing a handle captures the mouse so the drag keeps tracking beyond the 14 px
            // grip. Marking the event handled stops it from bubbling to the canvas handler, which
            // would start seeking.
            handle.MouseLeftButtonDown += (s, e) =>
            {
                _draggingHandle = (Border)s;
                ((Border)s).CaptureMouse();
                e.Handled = true;
            };
            handle.MouseMove += (s, e) =>
            {
                // Only the handle that owns the drag reacts. The x position is measured on the
                // canvas, not on the handle, so it maps straight to a fraction.
                if (_draggingHandle == s) DragHandle(e.GetPosition(_trimCanvas).X);
            };
            handle.MouseLeftButtonUp += (s, _) => { _draggingHandle = null; ((Border)s).ReleaseMouseCapture(); };
        }
        // Clicking or dragging on the strip seeks within the selected range.
        _trimCanvas.MouseLeftButtonDown += (s, e) =>
        {
            // A handle drag in progress takes precedence over seeking.
            if (_draggingHandle != null) return;
            _seeking = true;
            // Capture keeps move events arriving while the pointer drags past the strip's ends.
            // SeekTo clamps those points to the range.
            _trimCanvas.CaptureMouse();
            SeekTo(e.GetPosition(_trimCanvas).X);
        };
        _trimCanvas.MouseMove += (_, e) => { if (_seeking) SeekTo(e.GetPosition(_trimCanvas).X); };
        _trimCanvas.MouseLeftButtonUp += (_, _) => { _seeking = false; _trimCanvas.ReleaseMouseCapture(); };
        _trimCanvas.ToolTip = L.T("video.StripHint");

        // Save acts on the current range and Cancel resets it. The header holding both buttons is
        // shown by LayoutTrim only while IsTrimming is true.
        var trimSave = PanelButton(L.T("video.TrimSave"), true);
        trimSave.Click += async (_, _) => await SaveTrimAsync();
        var trimCancel = PanelButton(L.T("video.TrimCancel"), false);
        trimCancel.Click += (_, _) => ResetTrim();

        _trimHeader = new DockPanel { Visibility = Visibility.Collapsed, LastChildFill = true, Margin = new Thickness(0, 0, 0, 4) };
        _trimHeader.FlowDirection = L.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        var label = new TextBlock { Text = L.T("video.Trim"), FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 0, 12, 0) };
        DockPanel.SetDock(label, Dock.Left);
        DockPanel.SetDock(trimSave, Dock.Right);
        DockPanel.SetDock(trimCancel, Dock.Right);
        _trimHeader.Children.Add(label);
        _trimHeader.Children.Add(trimSave);
        _trimHeader.Children.Add(trimCancel);
        _trimHeader.Children.Add(_trimLabel);

        var timeline = new StackPanel();
        timeline.Children.Add(_trimHeader);
        timeline.Children.Add(_trimCanvas);
        // The panel stays collapsed until the first Load makes it visible.
        _trimPanel = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(204, 30, 35, 43)),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 8, 12, 8),
            Margin = new Thickness(16, 0, 16, 8), Child = timeline, Visibility = Visibility.Collapsed
        };
        // Sets an inherited white foreground so the label and the tag text read on the dark panel.
        System.Windows.Documents.TextElement.SetForeground(_trimPanel, System.Windows.Media.Brushes.White);
        // Timeline first, transport under it. LTR is forced around the pair so the
        // strip reads left to right even in the RTL UI.
        var belowStage = new StackPanel();
        belowStage.FlowDirection = FlowDirection.LeftToRight;
        belowStage.Children.Add(_trimPanel);
        var transportBar = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(204, 30, 35, 43)),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(6, 6, 6, 6),
            Margin = new Thickness(16, 0, 16, 12), Child = transport
        };
        System.Windows.Documents.TextElement.SetForeground(transportBar, System.Windows.Media.Brushes.White);
        belowStage.Children.Add(transportBar);

        // The stage takes all remaining height in row 0; the timeline and the transport bar size
        // to their content in row 1.
        var split = new Grid();
        split.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        split.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(stage, 0);
        Grid.SetRow(belowStage, 1);
        split.Children.Add(stage);
        split.Children.Add(belowStage);
        Content = split;

        // NaturalDuration is only known once the media opens, so the time text and the strip are
        // drawn again here with real values.
        _media.MediaOpened += (_, _) => { UpdateTime(); LayoutTrim(); };
        // At the end the player is stopped, which rewinds it, and the UI goes back to paused at
        // position 0.
        _media.MediaEnded += (_, _) => { _media.Stop(); SetPlaying(false); _position.Value = 0; UpdateTime(); };
        // After a playback failure the file is checked. A broken file gets a toast, and any other
        // file is handed to an external player.
        _media.MediaFailed += (_, e) =>
        {
            ErrorLog.LogException(e.ErrorException, "VideoViewer.MediaFailed");
            if (_path == null) return;
            if (VideoFiles.LooksBroken(_path))
                ToastWindow.ShowToast(L.T("video.Broken"));
            else
                VideoFiles.OpenInPlayer(_path);
        };
        // Runs on the UI thread every 100 ms while playing. The strip is redrawn only while the
        // trim panel is visible.
        _timer.Tick += (_, _) =>
        {
            // The time refresh is skipped while the slider is dragged so the dragged value is not
            // overwritten.
            if (!_dragging) UpdateTime();
            if (_trimPanel.Visibility == Visibility.Visible) LayoutTrim();
            // If playback ran past the selected range (a manual play, a seek through the
            // video) it stops at the end instead of rolling on into the cut portion.
            if (IsTrimming && _playing && _media.NaturalDuration.HasTimeSpan &&
                _media.Position.TotalSeconds >= _trimEnd * _media.NaturalDuration.TimeSpan.TotalSeconds)
            { _media.Pause(); SetPlaying(false); }
        };
        // Focusable lets the Focus call in Load take keyboard focus, so Space reaches this KeyDown
        // handler.
        Focusable = true;
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Space) { TogglePlay(); e.Handled = true; }
        };
    }

    /// <summary>
    /// Accent buttons get the orange fill and semibold text, and the others the translucent fill
    /// used on the transport bar.
    /// </summary>
    private static Button PanelButton(string text, bool accent)
    {
        return new Button
        {
            Height = 30, MinWidth = 0, MinHeight = 0,
            Padding = new Thickness(14, 0, 14, 0), Margin = new Thickness(4, 0, 0, 0),
            Background = accent
                ? new SolidColorBrush(Color.FromRgb(224, 123, 0))
                : new SolidColorBrush(Color.FromArgb(51, 255, 255, 255)),
            BorderBrush = System.Windows.Media.Brushes.Transparent,
            Foreground = System.Windows.Media.Brushes.White,
            Cursor = Cursors.Hand,
            Content = text, FontWeight = accent ? FontWeights.SemiBold : FontWeights.Normal
        };
    }

    /// <summary>
    /// Each grip is GripWidth by TrackHeight, so it covers the film band's full height and is wide
    /// enough to grab.
    /// </summary>
    private static Border TrimHandle(string chevron, string tooltip)
    {
        return new Border
        {
            Width = GripWidth, Height = TrackHeight, CornerRadius = new CornerRadius(3),
            Background = TrimOrange, Cursor = Cursors.SizeWE, ToolTip = tooltip,
            Child = new TextBlock
            {
                Text = chevron, Foreground = System.Windows.Media.Brushes.White,
                FontSize = 18, FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, -3, 0, 0), FlowDirection = FlowDirection.LeftToRight
            }
        };
    }

    /// <summary>
    /// Each call makes a new translucent black overlay with the band's height. It ignores hit
    /// testing so clicks reach the canvas for seeking.
    /// </summary>
    private static System.Windows.Shapes.Rectangle Dim() => new()
    {
        Height = TrackHeight,
        Fill = new SolidColorBrush(Color.FromArgb(180, 0, 0, 0)),
        IsHitTestVisible = false
    };

    // --- Timeline: trim frame over the clip's actual frames ---

    private const double TrackTop = 18;
    /// <summary>
    /// The band starts 18 px down, leaving room for the time tags above it. 18 + 44 = 62 fits the
    /// 64 px canvas, and the 3 px bottom edge drawn at 59 ends at the band's lower edge.
    /// </summary>
    private const double TrackHeight = 44;
    private const double GripWidth = 14;

    private static readonly Brush TrimOrange = new SolidColorBrush(Color.FromRgb(255, 160, 31));

    private readonly Border _trimPanel;
    /// <summary>
    /// ClipToBounds is off so elements may overdraw the edges; the 50 px playhead placed at 15
    /// reaches one pixel past the bottom.
    /// </summary>
    private readonly Canvas _trimCanvas = new() { Height = 64, Background = System.Windows.Media.Brushes.Transparent, ClipToBounds = false };
    /// <summary>
    /// One row of ten equal columns; LoadFilmstripAsync passes this column count so the returned
    /// frames fill the grid.
    /// </summary>
    private readonly System.Windows.Controls.Primitives.UniformGrid _film = new() { Rows = 1, Columns = 10, Height = TrackHeight, ClipToBounds = true };
    private readonly Border _filmBack = new() { Height = TrackHeight, Background = new SolidColorBrush(Color.FromRgb(51, 56, 64)) };
    private readonly System.Windows.Shapes.Rectangle _dimLeft = Dim();
    private readonly System.Windows.Shapes.Rectangle _dimRight = Dim();
    private readonly System.Windows.Shapes.Rectangle _frameTop = new() { Height = 3, Fill = TrimOrange, IsHitTestVisible = false };
    private readonly System.Windows.Shapes.Rectangle _frameBottom = new() { Height = 3, Fill = TrimOrange, IsHitTestVisible = false };
    private readonly System.Windows.Shapes.Rectangle _playhead = new() { Width = 2, Height = 50, Fill = System.Windows.Media.Brushes.White, IsHitTestVisible = false };
    private readonly TextBlock _startTag = new() { FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = System.Windows.Media.Brushes.White, FontFamily = new FontFamily("Consolas, Segoe UI") };
    private readonly TextBlock _endTag = new() { FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = System.Windows.Media.Brushes.White, FontFamily = new FontFamily("Consolas, Segoe UI") };
    private readonly Border _handleStart = TrimHandle("‹", L.T("video.TrimStartTip"));
    private readonly Border _handleEnd = TrimHandle("›", L.T("video.TrimEndTip"));
    private readonly TextBlock _trimLabel = new() { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, FontWeight = FontWeights.SemiBold };

    // Selection in 0..1.
    private double _trimStart, _trimEnd = 1;
    private DockPanel? _trimHeader;
    /// <summary>
    /// True while the canvas holds mouse capture for click-and-drag seeking.
    /// </summary>
    private bool _seeking;
    /// <summary>
    /// Duration read from the file on a worker thread by Load. It is null until that read completes
    /// for the clip still shown.
    /// </summary>
    private TimeSpan? _fileDuration;

    // Falls back to the duration read from the file when the player exposes none.
    private TimeSpan? Duration =>
        _media.NaturalDuration.HasTimeSpan ? _media.NaturalDuration.TimeSpan : _fileDuration;

    /// <summary>
    /// Resets all per-clip state before pointing the player at the new file: trim back to the whole
    /// clip, header hidden, filmstrip cleared and playback paused. LayoutTrim is queued again at
    /// Loaded priority because ActualWidth can still be zero before layout runs, and a direct call
    /// would return early.
    /// </summary>
    public void Load(string path, BitmapSource? poster)
    {
        // Stop first so the timer halts and the previous file is closed before Source changes.
        Stop();
        _path = path;
        _poster.Source = poster;
        _poster.Visibility = poster != null ? Visibility.Visible : Visibility.Collapsed;
        _title.Text = Path.GetFileName(path);
        _media.Source = new Uri(path);
        _position.Value = 0;
        _time.Text = "";
        _trimPanel.Visibility = Visibility.Visible;
        if (_trimHeader != null) _trimHeader.Visibility = Visibility.Collapsed;
        _trimStart = 0;
        _trimEnd = 1;
        _fileDuration = null;
        // Clearing is required because LoadFilmstripAsync skips its work when the strip already
        // has children.
        _film.Children.Clear();
        // A copy of the path is captured so the continuation can tell whether this clip is still
        // the one shown.
        var loading = path;
        // The duration is read off the UI thread and applied only if this clip is still shown.
        Task.Run(() => VideoFiles.GetDuration(loading)).ContinueWith(d =>
        {
            // A result that arrives after another Load or a Hide fails this comparison and is
            // dropped.
            if (_path == loading) { _fileDuration = d.Result; LayoutTrim(); }
        }, TaskScheduler.FromCurrentSynchronizationContext());
        SetPlaying(false);
        Visibility = Visibility.Visible;
        Focus();
        // The trim layout is queued again so it is redrawn once the control has been measured.
        Dispatcher.BeginInvoke(LayoutTrim, DispatcherPriority.Loaded);
        _ = LoadFilmstripAsync(path);
    }

    // Starts playback when the given clip is already loaded but not playing.
    public void PlayIfShowing(string path)
    {
        // The match ignores letter case, so a path that differs only in case still counts as this
        // clip.
        if (_path != null && !_playing && string.Equals(_path, path, StringComparison.OrdinalIgnoreCase))
            TogglePlay();
    }

    public bool IsPlaying => _playing;

    /// <summary>
    /// Clearing _path makes every action handler return early until the next Load.
    /// </summary>
    public void Hide()
    {
        Stop();
        _path = null;
        Visibility = Visibility.Collapsed;
    }

    private void Stop()
    {
        _timer.Stop();
        // Errors from stopping or closing the player are swallowed so the flag and timer are
        // always reset.
        try { _media.Stop(); _media.Close(); } catch { }
        _playing = false;
    }

    /// <summary>
    /// Pauses when playing. Otherwise it starts playback, first moving back into the trim range
    /// when a range is set and the duration is known.
    /// </summary>
    private void TogglePlay()
    {
        if (_path == null) return;
        if (_playing) { _media.Pause(); SetPlaying(false); return; }
        // Playing outside the selected range restarts from the range's start.
        if (IsTrimming && _media.NaturalDuration.HasTimeSpan)
        {
            var total = _media.NaturalDuration.TimeSpan.TotalSeconds;
            var pos = _media.Position.TotalSeconds;
            // Example: a range of 0.2..0.6 on a 50 s clip is 10 s..30 s. A position of 5 s, or of
            // 29.96 s (within 0.05 s of the end), jumps back to 10 s before playing.
            if (pos < _trimStart * total || pos >= _trimEnd * total - 0.05)
                _media.Position = TimeSpan.FromSeconds(_trimStart * total);
        }
        _media.Play();
        SetPlaying(true);
    }

    /// <summary>
    /// Keeps _playing, the poster, the badge, the button glyph and tooltip, and the timer in step.
    /// Every start and stop of playback goes through here.
    /// </summary>
    private void SetPlaying(bool playing)
    {
        _playing = playing;
        // The poster shows only while nothing has been played yet.
        _poster.Visibility = playing || _media.Position > TimeSpan.Zero ? Visibility.Collapsed
            : _poster.Source != null ? Visibility.Visible : Visibility.Collapsed;
        _playBadge.Visibility = playing ? Visibility.Collapsed : Visibility.Visible;
        ((TextBlock)_playPause.Content).Text = playing ? "\uE769" : "\uE768"; // pause : play
        _playPause.ToolTip = L.T(playing ? "video.Pause" : "video.Play");
        // The timer runs only during playback, so a paused clip costs no periodic redraws.
        if (playing) _timer.Start(); else _timer.Stop();
    }

    /// <summary>
    /// Hours appear only from one hour up: 75 s shows as 1:15, and 3725 s as 1:02:05.
    /// </summary>
    private static string FormatTime(TimeSpan t) => t.TotalHours >= 1 ? t.ToString(@"h\:mm\:ss") : t.ToString(@"m\:ss");

    /// <summary>
    /// Does nothing until the player knows the duration. The slider gets the played fraction unless
    /// it is being dragged, while the text always updates, for example 0:12 / 1:05.
    /// </summary>
    private void UpdateTime()
    {
        if (!_media.NaturalDuration.HasTimeSpan) return;
        var total = _media.NaturalDuration.TimeSpan;
        var pos = _media.Position;
        if (!_dragging && total.TotalSeconds > 0)
            _position.Value = Math.Clamp(pos.TotalSeconds / total.TotalSeconds, 0, 1);
        _time.Text = FormatTime(pos) + " / " + FormatTime(total);
    }

    /// <summary>
    /// A tolerance of 0.0005 at each end treats tiny handle offsets as the whole clip, so the
    /// header and range behaviour appear only for a real selection.
    /// </summary>
    public bool IsTrimming => _trimStart > 0.0005 || _trimEnd < 0.9995;

    private void ResetTrim()
    {
        _trimStart = 0; _trimEnd = 1; LayoutTrim();
    }

    // Fills the strip with frames from across the clip.
    private async Task LoadFilmstripAsync(string path)
    {
        // A strip that is already filled is kept; Load clears it for each new clip.
        if (_film.Children.Count > 0) return;
        try
        {
            // A result for a clip that is no longer shown is dropped, and the strip is cleared
            // before frames are added so they are never mixed.
            var strip = await VideoFiles.FilmstripAsync(path, _film.Columns, 88);
            if (_path != path) return;
            _film.Children.Clear();
            foreach (var f in strip)
                _film.Children.Add(new Image { Source = f, Stretch = Stretch.UniformToFill });
        }
        catch (Exception ex) { ErrorLog.LogException(ex, "VideoViewer.Filmstrip"); }
    }

    // Pure: keep [start, end] inside 0..1 at least the minimum seconds long.
    public static (double start, double end) ClampTrim(double start, double end, double totalSeconds, bool movingStart)
    {
        // minFrac is the minimum length as a fraction of the clip, capped at 1. For a zero
        // duration it is 0, so any range passes. For a 2 s minimum on a 20 s clip it is 0.1:
        // moving the start to 0.55 with the end at 0.6 leaves 0.05, so the start is pulled back to
        // 0.5.
        var minFrac = totalSeconds > 0 ? Math.Min(1, VideoFiles.MinTrimLength.TotalSeconds / totalSeconds) : 0;
        start = Math.Clamp(start, 0, 1); end = Math.Clamp(end, 0, 1);
        // Only the dragged end yields: a moving start stops minFrac before the end, and a moving
        // end is pushed minFrac past the start. Both still stay within 0..1, and with minFrac 0
        // this still stops the start from passing the end.
        if (end - start < minFrac)
        {
            if (movingStart) start = Math.Max(0, end - minFrac); else end = Math.Min(1, start + minFrac);
        }
        return (start, end);
    }

    /// <summary>
    /// Turns the pointer x into a fraction of the canvas width (x 150 on a 600 px canvas is 0.25),
    /// replaces only the dragged end, and lets ClampTrim keep the order and the minimum length.
    /// </summary>
    private void DragHandle(double x)
    {
        // The floor of 1 px avoids dividing by zero before the canvas has been laid out.
        var w = Math.Max(1, _trimCanvas.ActualWidth);
        var frac = Math.Clamp(x / w, 0, 1);
        var total = Duration?.TotalSeconds ?? 0;
        var movingStart = _draggingHandle == _handleStart;
        (_trimStart, _trimEnd) = ClampTrim(movingStart ? frac : _trimStart, movingStart ? _trimEnd : frac, total, movingStart);
        // With a known duration the player pauses and seeks to the dragged edge, so the frame on
        // screen is the first or last frame that will be kept.
        if (total > 0)
        {
            // Show the frame the handle now guards, so you see exactly what you keep (a paused
            // frame while dragging).
            if (_playing) { _media.Pause(); SetPlaying(false); }
            _media.Position = TimeSpan.FromSeconds((movingStart ? _trimStart : _trimEnd) * total);
            _poster.Visibility = Visibility.Collapsed;
            UpdateTime();
        }
        LayoutTrim();
    }

    /// <summary>
    /// Maps the fractions to pixels. On a 600 px canvas with a range of 0.25..0.75, x1 is 150 and
    /// x2 is 450: the dims cover 0..150 and 450..600, and the orange edges span 150..450. Before
    /// layout, while the width is zero, only the header visibility is updated.
    /// </summary>
    private void LayoutTrim()
    {
        if (_trimHeader != null) _trimHeader.Visibility = IsTrimming ? Visibility.Visible : Visibility.Collapsed;
        var w = _trimCanvas.ActualWidth;
        if (w <= 0) return;
        var x1 = _trimStart * w;
        var x2 = _trimEnd * w;
        // The frames and their backing span the whole strip.
        foreach (FrameworkElement f in new FrameworkElement[] { _filmBack, _film })
        {
            f.Width = w;
            Canvas.SetLeft(f, 0);
            Canvas.SetTop(f, TrackTop);
        }
        Canvas.SetLeft(_dimLeft, 0); Canvas.SetTop(_dimLeft, TrackTop); _dimLeft.Width = Math.Max(0, x1);
        Canvas.SetLeft(_dimRight, x2); Canvas.SetTop(_dimRight, TrackTop); _dimRight.Width = Math.Max(0, w - x2);
        // The start grip sits at x1 but no further right than two grips short of the end. The end
        // grip sits one grip left of x2 but no further left than one grip. On 600 px that keeps
        // them between 14 and 572 px.
        Canvas.SetLeft(_handleStart, Math.Min(x1, w - 2 * GripWidth)); Canvas.SetTop(_handleStart, TrackTop);
        Canvas.SetLeft(_handleEnd, Math.Max(x2 - GripWidth, GripWidth)); Canvas.SetTop(_handleEnd, TrackTop);
        Canvas.SetLeft(_frameTop, x1); Canvas.SetTop(_frameTop, TrackTop); _frameTop.Width = Math.Max(0, x2 - x1);
        Canvas.SetLeft(_frameBottom, x1); Canvas.SetTop(_frameBottom, 59); _frameBottom.Width = Math.Max(0, x2 - x1);
        if (Duration is { } total && total > TimeSpan.Zero)
        {
            var start = TimeSpan.FromSeconds(_trimStart * total.TotalSeconds);
            var end = TimeSpan.FromSeconds(_trimEnd * total.TotalSeconds);
            _startTag.Text = FormatTime(start);
            _endTag.Text = FormatTime(end);
            _trimLabel.Text = string.Format(L.T("video.TrimKeeps"), FormatTime(end - start));
            // The playhead is held inside the range even when the player is outside it. It is
            // shifted 1 px left so the 2 px line centres on its time.
            var posFrac = Math.Clamp(_media.Position.TotalSeconds / total.TotalSeconds, _trimStart, _trimEnd);
            Canvas.SetLeft(_playhead, Math.Clamp(posFrac * w - 1, x1, Math.Max(x1, x2 - 2)));
            Canvas.SetTop(_playhead, 15);
            _playhead.Visibility = Visibility.Visible;
        }
        else _playhead.Visibility = Visibility.Collapsed;
        // The tags are measured here because their widths are needed now to centre each over its
        // grip, before layout has run.
        _startTag.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        _endTag.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var startW = _startTag.DesiredSize.Width;
        var endW = _endTag.DesiredSize.Width;
        // The start tag centres over the start grip (+7 is half a grip) but leaves room for the
        // end tag on its right. The end tag centres over the end grip (-7) and never begins before
        // the start tag's right edge plus 6 px, so the two never overlap.
        var startX = Math.Clamp(x1 - startW / 2 + 7, 0, Math.Max(0, w - startW - endW - 6));
        var endX = Math.Clamp(x2 - endW / 2 - 7, startX + startW + 6, Math.Max(startX + startW + 6, w - endW));
        Canvas.SetLeft(_startTag, startX); Canvas.SetTop(_startTag, 0);
        Canvas.SetLeft(_endTag, endX); Canvas.SetTop(_endTag, 0);
    }

    // Start/end to cut (zero/zero = whole clip, i.e. nothing is being trimmed).
    private (TimeSpan start, TimeSpan end) SelectedRange()
    {
        // Also returns zero/zero while the duration is unknown, so callers treat that case as the
        // whole clip.
        if (!IsTrimming || Duration is not { } total) return (TimeSpan.Zero, TimeSpan.Zero);
        var seconds = total.TotalSeconds;
        return (TimeSpan.FromSeconds(_trimStart * seconds), TimeSpan.FromSeconds(_trimEnd * seconds));
    }

    // Trim never overwrites without asking: "Yes" replaces the clip, "No" (the default)
    // keeps the original and saves the cut as a copy, "Cancel" does nothing.
    private async Task SaveTrimAsync()
    {
        if (_path == null || _busy) return;
        var (start, end) = SelectedRange();
        var total = Duration ?? TimeSpan.Zero;
        // A range that starts within 0.05 s of zero and ends within 0.05 s of the end, or any
        // range while the duration is unknown, counts as the whole clip. Saving it only resets the
        // handles.
        if (start <= TimeSpan.FromSeconds(0.05) && (total == TimeSpan.Zero || end >= total - TimeSpan.FromSeconds(0.05)))
        {
            ResetTrim();
            return;
        }
        var parent = Window.GetWindow(this);
        // The dialog is owned by this control's window when there is one, and No is its default
        // button.
        var answer = parent != null
            ? Msg.Show(parent, L.T("video.TrimReplaceAsk"), L.T("video.TrimReplaceTitle"), MessageBoxButton.YesNoCancel, MessageBoxImage.Warning, MessageBoxResult.No)
            : Msg.Show(L.T("video.TrimReplaceAsk"), L.T("video.TrimReplaceTitle"), MessageBoxButton.YesNoCancel, MessageBoxImage.Warning, MessageBoxResult.No);
        // None is treated like Cancel, so nothing is written unless Yes or No was chosen.
        if (answer == MessageBoxResult.Cancel || answer == MessageBoxResult.None) return;
        await TrimFileAsync(_path, start, end, keepOriginal: answer == MessageBoxResult.No);
    }

    /// <summary>
    /// Releases the player, runs the cut, then either reports the copy and reloads the original, or
    /// loads the new file and raises FileReplaced. The poster is captured first so a failure or a
    /// copy can reload the original clip with the same image.
    /// </summary>
    private async Task TrimFileAsync(string path, TimeSpan start, TimeSpan end, bool keepOriginal = false)
    {
        _busy = true;
        var close = ToastWindow.ShowBusyToast(L.T("video.Trimming"));
        var poster0 = _poster.Source as BitmapSource;
        try
        {
            Stop();
            _media.Source = null; // the player holds the file open; release it for replace
            var newPath = await VideoFiles.TrimAsync(path, start, end);
            close();

            if (keepOriginal)
            {
                CopyCreated?.Invoke(newPath);
                // A reload is needed because Source was cleared above. The path check skips it if
                // another clip was opened meanwhile.
                if (_path == path) Load(path, poster0); // back to the whole clip
                ToastWindow.ShowToast(string.Format(L.T("video.TrimmedAsCopy"), FormatTime(end - start)));
                return;
            }

            // A poster frame for the cut file is read on a worker thread before the viewer
            // switches to it.
            var newPoster = await Task.Run(() => VideoFiles.GetPosterFrame(newPath, 640u));
            if (_path == path) Load(newPath, newPoster);
            // Raised even if a different clip was loaded while the cut ran.
            FileReplaced?.Invoke(path, newPath, newPoster);
        }
        catch (Exception ex)
        {
            close();
            ErrorLog.LogException(ex, "VideoViewer.Trim");
            ToastWindow.ShowToast(string.Format(L.T("video.TrimFailedWith"), L.FriendlyError(ex)));
            // On failure the original clip is reloaded, since its Source was cleared for the cut,
            // unless another clip is shown by now.
            if (_path == path) Load(path, poster0);
        }
        finally { _busy = false; }
    }

    // Lets go of the file so it can be deleted or moved.
    public void ReleaseFile(string path)
    {
        // Only the clip currently loaded is released; any other path is ignored.
        if (_path == null || !string.Equals(_path, path, StringComparison.OrdinalIgnoreCase)) return;
        Hide();
        // Hide already closes the player; clearing Source as well drops its reference to the file.
        _media.Source = null;
    }

    // --- GIF export ---

    private void ShowGifMenu(Button anchor)
    {
        // The menu wording switches to the range labels when a selection exists, since
        // MakeGifAsync exports only that range.
        if (_path == null) return;
        var menu = new ContextMenu { PlacementTarget = anchor, Placement = System.Windows.Controls.Primitives.PlacementMode.Top };
        var copy = new MenuItem { Header = L.T(IsTrimming ? "video.GifCopyRange" : "video.GifCopy") };
        copy.Click += async (_, _) => await MakeGifAsync(save: false);
        var save = new MenuItem { Header = L.T(IsTrimming ? "video.GifSaveRange" : "video.GifSave") };
        save.Click += async (_, _) => await MakeGifAsync(save: true);
        menu.Items.Add(copy);
        menu.Items.Add(save);
        menu.IsOpen = true;
    }

    // Raised with the path of a new copy made from the clip.
    public event Action<string>? CopyCreated;

    // Size targets: 20 MB for email, 10 MB for chat.
    private void ShowSmallerMenu(Button anchor)
    {
        if (_path == null) return;
        var menu = new ContextMenu { PlacementTarget = anchor, Placement = System.Windows.Controls.Primitives.PlacementMode.Top };
        var email = new MenuItem { Header = L.T("video.SmallerEmail") };
        // 1048576 bytes is one MiB, so the two targets are 20 and 10 MiB (20971520 and 10485760
        // bytes).
        email.Click += async (_, _) => await MakeSmallerAsync(20 * 1048576L);
        var chat = new MenuItem { Header = L.T("video.SmallerChat") };
        chat.Click += async (_, _) => await MakeSmallerAsync(10 * 1048576L);
        menu.Items.Add(email);
        menu.Items.Add(chat);
        menu.IsOpen = true;
    }

    /// <summary>
    /// A file that already fits goes to the clipboard unchanged. Otherwise a smaller copy is
    /// encoded behind a cancellable progress toast, announced through CopyCreated, placed on the
    /// clipboard and reported with its size.
    /// </summary>
    private async Task MakeSmallerAsync(long targetBytes)
    {
        // Formats bytes as MiB with one decimal: 15728640 gives 15.0.
        static string Mb(long bytes) => (bytes / 1048576.0).ToString("0.0");

        if (_path == null || _busy) return;
        var src = _path;
        if (new FileInfo(src).Length <= targetBytes)
        {
            // Already small enough: nothing to shrink, but still make it one paste away.
            MainWindow.CopyVideoFile(src);
            ToastWindow.ShowToast(string.Format(L.T("video.SmallerAlready"),
                (new FileInfo(src).Length / 1048576.0).ToString("0.0")));
            return;
        }
        _busy = true;
        var cancel = new CancellationTokenSource();
        var toast = ToastWindow.ShowProgressToast(L.T("video.SmallerMaking"), L.T("video.GifStop"), () => cancel.Cancel());
        var progress = new Progress<double>(p =>
        {
            // Progress is created on the UI thread, so this callback runs there and may update the
            // toast. p in 0..1 shows as a whole percent (0.437 shows 43), and updates stop once
            // Stop has been pressed.
            if (!cancel.IsCancellationRequested) toast.Update(string.Format(L.T("video.SmallerProgress"), (int)(p * 100)));
        });
        try
        {
            var path = await VideoFiles.MakeSmallerCopyAsync(src, targetBytes, progress, cancel.Token);
            toast.Close();
            CopyCreated?.Invoke(path);
            MainWindow.CopyVideoFile(path);
            var makeSize = new FileInfo(path).Length;
            if (VideoFiles.SmallerMissedTarget(makeSize, targetBytes))
                // Still above the target: say so instead of claiming it fits.
                ToastWindow.ShowToast(string.Format(L.T("video.SmallerOverTarget"),
                    Mb(makeSize), Mb(targetBytes)));
            else
                ToastWindow.ShowToast(string.Format(L.T("video.SmallerDone"),
                    Mb(makeSize)));
        }
        catch (OperationCanceledException) { toast.Close(); }
        catch (Exception ex)
        {
            toast.Close();
            ErrorLog.LogException(ex, "VideoViewer.Smaller");
            ToastWindow.ShowToast(string.Format(L.T("video.SmallerFailedWith"), L.FriendlyError(ex)));
        }
        finally { _busy = false; cancel.Dispose(); }
    }

    /// <summary>
    /// Picks the destination first, either a save dialog or the temp folder for a copy, and does
    /// nothing if the dialog is dismissed. It then converts the selected range, or the whole clip
    /// when the range is zero/zero, behind a progress toast with a Stop button.
    /// </summary>
    private async Task MakeGifAsync(bool save)
    {
        if (_path == null || _busy) return;
        var src = _path;
        var (start, end) = SelectedRange(); // the trim IS the natural way to pick GIF clips

        string outPath;
        if (save)
        {
            var dlg = new SaveFileDialog { FileName = Path.GetFileNameWithoutExtension(src) + ".gif", Filter = "GIF|*.gif", DefaultExt = ".gif" };
            if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;
            outPath = dlg.FileName;
        }
        else
        {
            // Copies go to one fixed folder under the temp path, created when missing. A later
            // copy of a clip with the same name replaces the earlier one through the move below.
            var dir = Path.Combine(Path.GetTempPath(), "Screen Slinger");
            Directory.CreateDirectory(dir);
            // A copy keeps the clip's name and lands in the temp folder.
            outPath = Path.Combine(dir, Path.GetFileNameWithoutExtension(src) + ".gif");
        }

        _busy = true;
        var cancel = new CancellationTokenSource();
        var toast = ToastWindow.ShowProgressToast(L.T("video.GifMaking"), L.T("video.GifStop"), () => cancel.Cancel());
        var progress = new Progress<double>(p =>
        {
            if (!cancel.IsCancellationRequested) toast.Update(string.Format(L.T("video.GifProgress"), (int)(p * 100)));
        });
        // Written beside the target and moved over it only at the end, so a failed
        // conversion never leaves a broken file in its place.
        var partial = Path.Combine(Path.GetDirectoryName(outPath) ?? "", Path.GetFileNameWithoutExtension(outPath) + ".partial.gif");
        try
        {
            await VideoFiles.MakeGifAsync(src, start, end, partial, progress, cancel.Token);
            // overwrite: true replaces an existing GIF of the same name.
            File.Move(partial, outPath, overwrite: true);
            toast.Close();
            var mb = new FileInfo(outPath).Length / 1048576.0;
            if (save)
                ToastWindow.ShowToast(string.Format(L.T("video.GifSaved"), mb.ToString("0.0")));
            else
                DeliverGifCopy(outPath, mb);
        }
        catch (OperationCanceledException)
        {
            toast.Close();
            ErrorLog.LogMessage("[video] GIF stopped by the user");
            // Removing the partial file is best effort, and an error while deleting it is ignored.
            try { if (File.Exists(partial)) File.Delete(partial); } catch { }
        }
        catch (Exception ex)
        {
            toast.Close();
            ErrorLog.LogException(ex, "VideoViewer.Gif");
            try { if (File.Exists(partial)) File.Delete(partial); } catch { }
            ToastWindow.ShowToast(string.Format(L.T("video.GifFailed"), L.FriendlyError(ex)));
        }
        finally { _busy = false; cancel.Dispose(); }
    }

    // Copies the GIF as a file, so it pastes into Explorer or a chat.
    public static void DeliverGifCopy(string outPath, double sizeMb)
    {
        try
        {
            ClipboardRetry.Capture.Cancel();
            AppClipboard.Current.SetFileDropList(new StringCollection { outPath });
            ToastWindow.ShowToast(string.Format(L.T("video.GifCopied"), sizeMb.ToString("0.0")));
        }
        catch (Exception ex)
        {
            ErrorLog.LogException(ex, "VideoViewer.GifCopy");
            // If the clipboard cannot be set, the toast offers to open the GIF's folder so the
            // file can still be reached.
            ToastWindow.ShowToast(L.T("video.GifCopyBusy"), L.T("toast.OpenFolder"),
                () => ExportService.ShowInFolder(outPath));
        }
    }

    // --- Timeline drag/seek helpers ---

    private Border? _draggingHandle;

    // Jumps to the clicked point, kept inside the selected range.
    private void SeekTo(double x)
    {
        // Does nothing while the duration is unknown or before the canvas has a width.
        if (Duration is not { } total || _trimCanvas.ActualWidth <= 0)
        {
            return;
        }

        // Example: on a 600 px strip with a range of 0.25..0.75, a click at x 60 is clamped to
        // 0.25, so a 40 s clip seeks to 10 s.
        var frac = Math.Clamp(x / _trimCanvas.ActualWidth, _trimStart, _trimEnd);
        _media.Position = TimeSpan.FromSeconds(frac * total.TotalSeconds);
        _poster.Visibility = Visibility.Collapsed;
        UpdateTime();
        LayoutTrim();
    }
}
