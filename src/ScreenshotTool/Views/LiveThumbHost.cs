/*
 * Overlays live DWM thumbnails of other windows onto placeholder elements inside a WPF window,
 * each clipped to the part of its scroll viewport that is on screen. Each tile is registered
 * against the window handle only inside the SourceInitialized handler, so tiles must be added
 * before that handle is created. After that, every layout pass and every scroll of a registered
 * viewport calls Update. Update maps each box to screen space, fits the source into it keeping its
 * aspect ratio, intersects the result with the viewport, and then shows or hides the thumbnail.
 * When the window closes, every thumbnail is unregistered.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using ScreenshotTool.Services;

namespace ScreenshotTool.Views;

/// <summary>태스크바 미리보기 창 안에 보이는 "실시간 DWM 썸네일"들을 관리합니다.</summary>
public sealed class LiveThumbHost
{
    private readonly Window _window;
    private readonly List<LiveTile> _tiles = new();

    public LiveThumbHost(Window window)
    {
        _window = window;
        window.SourceInitialized += (_, _) =>
        {
            var hwnd = new WindowInteropHelper(window).Handle;
            foreach (var t in _tiles)
                t.Thumb = WindowJumpService.LiveThumb.Register(hwnd, t.Source);
            // Tiles whose registration returned a zero handle are dropped, so Update and the
            // Closed handler only ever work with registered thumbnails.
            _tiles.RemoveAll(t => t.Thumb == IntPtr.Zero);
        };
        window.LayoutUpdated += (_, _) => Update();
        window.Closed += (_, _) =>
        {
            foreach (var t in _tiles) WindowJumpService.LiveThumb.Unregister(t.Thumb);
            _tiles.Clear();
        };
    }

    public void Add(IntPtr source, FrameworkElement box, ScrollViewer viewport)
    {
        // Several tiles can share one viewport, so ScrollChanged is hooked only for the first tile
        // that uses it; the check must run before this tile joins the list.
        if (!_tiles.Any(t => ReferenceEquals(t.Viewport, viewport)))
            viewport.ScrollChanged += (_, _) => Update();
        _tiles.Add(new LiveTile { Source = source, Box = box, Viewport = viewport });
    }

    private void Update()
    {
        if (_tiles.Count == 0) return;
        var hwnd = new WindowInteropHelper(_window).Handle;
        // There is no target to draw into until the window has a handle.
        if (hwnd == IntPtr.Zero) return;

        // DWM 은 창 전체를 한 번에 합성하므로, 기준은 창 자체(클라이언트 영역)입니다.
        if (VisualTreeHelper.GetChildrenCount(_window) == 0) return;
        if (VisualTreeHelper.GetChild(_window, 0) is not FrameworkElement root) return;
        var origin = ScreenRectOf(root);
        if (origin.IsEmpty) return;

        // This rounded origin is subtracted from every destination edge, so Show receives
        // whole-pixel coordinates relative to the window rather than to the screen.
        var windowOrigin = new Point(Math.Round(origin.X), Math.Round(origin.Y));

        foreach (var t in _tiles)
        {
            if (PresentationSource.FromVisual(t.Box) is null)   // 언로드된 미리보기
            {
                if (t.LastVisible)
                {
                    WindowJumpService.LiveThumb.Hide(t.Thumb);
                    t.LastVisible = false;
                    t.LastDest = Rect.Empty;
                }
                continue;
            }

            var box = ScreenRectOf(t.Box);          // 소스가 놓인 화면상의 영역
            var clip = ScreenRectOf(t.Viewport);    // 여기에 보이는 영역까지만 그림

            var (sw, sh) = WindowJumpService.LiveThumb.SourceSize(t.Thumb);
            Rect dest = Rect.Empty;
            if (sw > 0 && sh > 0 && !box.IsEmpty && !clip.IsEmpty)
            {
                // 원본은 aspect 를 유지하며 stage 에 들어가므로(레터박스) 실제로 그려진 rect 는
                // `box` 보다 작을 수 있습니다. 그 rect 를 기준으로 잘림을 계산해야 합니다.
                var fit = Math.Min(box.Width / sw, box.Height / sh);
                var drawn = new Rect(
                    box.X + (box.Width - sw * fit) / 2,
                    box.Y + (box.Height - sh * fit) / 2,
                    sw * fit,
                    sh * fit);

                var inter = Rect.Intersect(drawn, clip);
                // An overlap thinner than two units on either axis counts as not visible.
                if (!inter.IsEmpty && inter.Width >= 2 && inter.Height >= 2)
                {
                    // These scales are the inverse of fit; they map screen units back to source
                    // pixels.
                    var scaleX = sw / drawn.Width;
                    var scaleY = sh / drawn.Height;

                    // 원본 이미지 픽셀상의 잘림 영역
                    var srcLeft = (int)Math.Round((inter.X - drawn.X) * scaleX);
                    var srcTop = (int)Math.Round((inter.Y - drawn.Y) * scaleY);
                    // The right and bottom edges are clamped to the source size so that rounding
                    // cannot push the crop past the image.
                    var srcRight = Math.Min(sw, srcLeft + (int)Math.Round(inter.Width * scaleX));
                    var srcBottom = Math.Min(sh, srcTop + (int)Math.Round(inter.Height * scaleY));

                    if (srcRight > srcLeft && srcBottom > srcTop)
                    {
                        dest = inter;

                        // 같은 위치면 다시 그릴 필요가 없습니다(마우스 휠마다 호출되므로).
                        if (t.LastVisible && AreClose(dest, t.LastDest)) continue;

                        // Each destination edge is rounded separately, so the width and height
                        // come from the rounded edges rather than from a rounded size.
                        WindowJumpService.LiveThumb.Show(
                            t.Thumb,
                            (int)(Math.Round(dest.X) - windowOrigin.X),
                            (int)(Math.Round(dest.Y) - windowOrigin.Y),
                            (int)(Math.Round(dest.Right) - windowOrigin.X),
                            (int)(Math.Round(dest.Bottom) - windowOrigin.Y),
                            srcLeft, srcTop, srcRight, srcBottom);
                        t.LastDest = dest;
                        t.LastVisible = true;
                        continue;
                    }
                }
            }

            // This point is reached when the source size is unknown, the box or clip is empty, or
            // the overlap is too small. Resetting LastDest ensures the next visible pass always
            // calls Show.
            if (t.LastVisible)
            {
                WindowJumpService.LiveThumb.Hide(t.Thumb);
                t.LastVisible = false;
                t.LastDest = Rect.Empty;
            }
        }
    }

    /// <summary>요소가 화면에서 차지하는 영역을 구합니다. 구할 수 없으면 Rect.Empty 를 돌려줍니다.</summary>
    private static Rect ScreenRectOf(FrameworkElement e)
    {
        try
        {
            var tl = e.PointToScreen(new Point(0, 0));
            var br = e.PointToScreen(new Point(e.ActualWidth, e.ActualHeight));
            // Taking the min and max of the two corners keeps the rect valid even if the transform
            // mirrors the element.
            return new Rect(new Point(Math.Min(tl.X, br.X), Math.Min(tl.Y, br.Y)),
                            new Point(Math.Max(tl.X, br.X), Math.Max(tl.Y, br.Y)));
        }
        catch { return Rect.Empty; }
    }

    /// <summary>
    /// Edges within half a unit of each other round to the same pixel in most cases, so such rects
    /// count as unchanged.
    /// </summary>
    private static bool AreClose(Rect a, Rect b)
        => Math.Abs(a.X - b.X) < 0.5 && Math.Abs(a.Y - b.Y) < 0.5
        && Math.Abs(a.Width - b.Width) < 0.5 && Math.Abs(a.Height - b.Height) < 0.5;

    private sealed class LiveTile
    {
        /// <summary>
        /// The thumbnail handle stays zero until SourceInitialized registers it.
        /// </summary>
        public IntPtr Thumb;
        public IntPtr Source;
        public required FrameworkElement Box;
        public required ScrollViewer Viewport;
        /// <summary>
        /// LastVisible and LastDest remember the last state sent to DWM, so repeated Show and Hide
        /// calls are skipped.
        /// </summary>
        public bool LastVisible;
        public Rect LastDest = Rect.Empty;
    }
}
