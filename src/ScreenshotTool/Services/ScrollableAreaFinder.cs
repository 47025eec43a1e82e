using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Threading.Tasks;
using Automation = System.Windows.Automation;

namespace ScreenshotTool.Services;

/// <summary>
/// Finds the scrollable areas of the windows on screen. Two sources, both just geometry:
///  1. Win32: windows with WS_VSCROLL/WS_HSCROLL.
///  2. UI Automation: ScrollPattern.VerticallyScrollable/HorizontallyScrollable,
///     which is how web content (Chromium panes) exposes scrollability.
/// </summary>
public sealed class ScrollableAreaFinder
{
    private const int GWL_STYLE = -16, GWL_EXSTYLE = -20;
    private const long WS_VSCROLL = 0x00200000, WS_HSCROLL = 0x00100000, WS_EX_TRANSPARENT = 0x20;
    private const int DWMWA_CLOAKED = 14, DWMWA_EXTENDED_FRAME_BOUNDS = 9;
    private const int MinW = 120, MinH = 80;

    /// <summary>Diagnostic output of the scan.</summary>
    public static Action<string>? Trace;

    public readonly record struct Area(Int32Rect Rect, bool Vertical, bool Horizontal);
    private readonly List<(Int32Rect Window, List<Area> Areas)> _windows = [];
    public int Count => _windows.Sum(w => w.Areas.Count);

    /// <summary>Snaps a selection to one of the scrollable areas found here. Only areas
    /// that are the tightest area at their own centre take part.</summary>
    public Int32Rect? SnapSelection(Int32Rect sel) => SnapSelection(sel,
        _windows.SelectMany(w => w.Areas).Where(a => a.Vertical || a.Horizontal).Select(a => a.Rect)
                .Where(r => At(r.X + r.Width / 2, r.Y + r.Height / 2).FirstOrDefault().Rect.Equals(r)));

    /// <summary>Which of these to take for a selection: the largest area that lies
    /// within it (give or take 8 px), covers at least a fifth of it and leaves at
    /// least 40 px of it uncovered on one axis, clipped to the selection. Null if
    /// none qualifies. Pure.</summary>
    public static Int32Rect? SnapSelection(Int32Rect sel, IEnumerable<Int32Rect> areas)
    {
        // Products are taken in long so large rects cannot overflow. For a 1000x800 selection, an
        // area must cover at least 160000 px². The 40 px rule makes sure snapping actually changes
        // the selection. On equal sizes, the first area seen is kept.
        var all = (long)sel.Width * sel.Height; Int32Rect? best = null;
        foreach (var a in areas)
            if (a.Width >= MinW && a.Height >= MinW && a.X >= sel.X - 8 && a.Y >= sel.Y - 8
                && a.X + a.Width <= sel.X + sel.Width + 8 && a.Y + a.Height <= sel.Y + sel.Height + 8
                && (long)a.Width * a.Height * 5 >= all
                && (Math.Max(0, a.Y - sel.Y) + Math.Max(0, sel.Y + sel.Height - (a.Y + a.Height)) >= 40
                    || Math.Max(0, a.X - sel.X) + Math.Max(0, sel.X + sel.Width - (a.X + a.Width)) >= 40)
                && (best == null || (long)a.Width * a.Height
                                    > (long)best.Value.Width * best.Value.Height))
                best = a;
        if (best is not { } b) return null;
        // The chosen area may overhang the selection by up to 8 px, so it is clipped back to it.
        int x = Math.Max(b.X, sel.X), y = Math.Max(b.Y, sel.Y),
            r = Math.Min(b.X + b.Width, sel.X + sel.Width), bm = Math.Min(b.Y + b.Height, sel.Y + sel.Height);
        return new Int32Rect(x, y, r - x, bm - y);
    }

    /// <summary>One line per window: its frame, then its areas.</summary>
    public override string ToString() => string.Join(Environment.NewLine, _windows.Select(w =>
        $"{w.Window.X},{w.Window.Y} {w.Window.Width}x{w.Window.Height}: " +
        string.Join(" | ", w.Areas.Select(a => $"{a.Rect.X},{a.Rect.Y} {a.Rect.Width}x{a.Rect.Height}"))));

    public List<Area> At(int x, int y)
    {
        // _windows is ordered front to back, so the first window that holds the point is the one
        // on top. Areas of windows behind it are never returned.
        foreach (var (window, areas) in _windows)
            if (Contains(window, x, y))
                return areas.Where(a => Contains(a.Rect, x, y)).OrderBy(a => (long)a.Rect.Width * a.Rect.Height).ToList();
        return [];
    }

    /// <summary>Starts the scan immediately, off the UI thread. <paramref name="budget"/> bounds
    /// the UI Automation pass; whatever it has found when the budget runs out is used.</summary>
    public static Task<ScrollableAreaFinder> StartAsync(IReadOnlyList<(Int32Rect, BitmapSource?)> screens, TimeSpan budget, bool includeOwnProcess = false)
        => Task.Run(() => Build(screens, budget, includeOwnProcess));

    static ScrollableAreaFinder Build(IReadOnlyList<(Int32Rect, BitmapSource?)> screens, TimeSpan budget, bool includeOwnProcess)
    {
        var result = new ScrollableAreaFinder();
        var started = DateTime.UtcNow;
        uint self = (uint)Environment.ProcessId;

        // 1. Where everything is, front to back: frame + handle per visible, uncloaked window.
        var tops = new List<(nint Hwnd, Int32Rect Frame)>();
        // EnumWindows visits top-level windows in z-order, front first. Returning false stops the
        // enumeration once 40 windows are kept.
        EnumWindows((h, _) =>
        {
            if (!IsWindowVisible(h) || IsIconic(h)) return true;
            GetWindowThreadProcessId(h, out var pid);
            if (pid == self && !includeOwnProcess) return true;
            if ((GetWindowLongPtr(h, GWL_EXSTYLE) & WS_EX_TRANSPARENT) != 0) return true;
            // IsWindowVisible is also true for cloaked windows. The cloak value is trusted only
            // when the call returns 0.
            if (DwmGetWindowAttribute(h, DWMWA_CLOAKED, out int cloaked, 4) == 0 && cloaked != 0) return true;
            // The extended frame bounds are preferred. GetWindowRect is the fallback, and the
            // window is skipped only when both calls fail.
            if (DwmGetWindowAttribute(h, DWMWA_EXTENDED_FRAME_BOUNDS, out RECT r, Marshal.SizeOf<RECT>()) != 0
                && !GetWindowRect(h, out r)) return true;
            var frame = ToRect(r);
            // Windows that lie outside every captured screen are dropped.
            if (frame.Width < MinW || frame.Height < MinH || !screens.Any(s => Intersects(s.Item1, frame))) return true;
            tops.Add((h, frame));
            return tops.Count < 40;
        }, 0);

        // 2. Native sweep first: it is near-instant. All native areas of every
        //    window — a window can have native areas AND web ones.
        var areasByWindow = new List<List<Area>>();
        // areasByWindow[i], found[i] and tops[i] always refer to the same window.
        foreach (var (h, frame) in tops) areasByWindow.Add(NativeAreas(h, frame));

        // 3. UIA: the slow one, for the frontmost windows while the budget lasts.
        var found = new List<Area>[tops.Count];
        var uia = Task.Run(() =>
        {
            // The budget is checked only between windows, so one slow window can overrun it. The
            // Wait below is what bounds the caller.
            for (int i = 0; i < Math.Min(6, tops.Count); i++)
            {
                if (DateTime.UtcNow - started > budget) break;
                var t0 = DateTime.UtcNow;
                var a = UiaAreas(tops[i].Hwnd, tops[i].Frame);
                Trace?.Invoke($"uia window {i} {tops[i].Frame}: {a.Count} areas, {(DateTime.UtcNow - t0).TotalMilliseconds:F0} ms");
                // If the wait times out, the task keeps running. Later writes land in found after
                // it has already been read, and they are ignored.
                lock (found) found[i] = a;
            }
        });
        // Wait for the UIA pass at most for what the budget has left; what it
        // hasn't found by then is left out.
        var left = budget - (DateTime.UtcNow - started);
        Trace?.Invoke($"tops={tops.Count}, waiting {left.TotalMilliseconds:F0} ms");
        // When the budget is already spent, there is no wait at all. Windows already finished are
        // still merged.
        if (left > TimeSpan.Zero) uia.Wait(left);
        lock (found)
            for (int i = 0; i < tops.Count; i++)
                if (found[i] != null)
                    foreach (var a in found[i])
                        if (!areasByWindow[i].Any(b => Similar(a.Rect, b.Rect))) areasByWindow[i].Add(a);

        // 4. Trim scrollbars drawn inside the areas off the right and the bottom,
        //    read from the pixels.
        {
            for (int i = 0; i < tops.Count; i++)
            {
                // Trimming can shrink an area below the minimum size, and such areas are dropped.
                // A window with no areas left is still recorded, so At will not fall through to
                // windows behind it.
                var trimmed = areasByWindow[i].Select(a => TrimDrawnScrollbars(a, screens)).Where(a => a.Rect.Width >= MinW && a.Rect.Height >= MinH).ToList();
                result._windows.Add((tops[i].Frame, trimmed));
            }
        }
        return result;
    }

    /// <summary>Classic scrollbar-bearing windows: the window itself and its visible children with WS_VSCROLL/WS_HSCROLL, as client areas clipped to the frame.</summary>
    static List<Area> NativeAreas(nint top, Int32Rect frame)
    {
        var list = new List<Area>();
        void Visit(nint h, bool checkVisible)
        {
            if (checkVisible && !IsWindowVisible(h)) return;
            long s = GetWindowLongPtr(h, GWL_STYLE);
            bool v = (s & WS_VSCROLL) != 0, hz = (s & WS_HSCROLL) != 0;
            if (!v && !hz) return;
            if (!GetClientRect(h, out var c)) return;
            // A zero point converted this way gives the client origin in screen coordinates.
            var p = new POINT(); if (!ClientToScreen(h, ref p)) return;
            var r = Clip(new Int32Rect(p.X, p.Y, c.Right - c.Left, c.Bottom - c.Top), frame);
            if (r.Width >= MinW && r.Height >= MinH && !list.Any(a => Similar(a.Rect, r))) list.Add(new Area(r, v, hz));
        }
        // The top window's visibility was already checked in Build.
        Visit(top, checkVisible: false);
        // Enumeration stops once 40 areas have been collected.
        EnumChildWindows(top, (c, _) => { if (IsWindowVisible(c)) Visit(c, true); return list.Count < 40; }, 0);
        return list;
    }

    /// <summary>
    /// The areas the automation tree of a window says are scrollable: every
    /// on-screen element with a scroll pattern that reports it can scroll.</summary>
    static List<Area> UiaAreas(nint h, Int32Rect frame)
    {
        var list = new List<Area>();
        try
        {
            var root = Automation.AutomationElement.FromHandle(h);
            Trace?.Invoke($" uia {root.Current.ClassName} '{root.Current.Name}'");
            var scrollable = new Automation.AndCondition(
                new Automation.PropertyCondition(Automation.AutomationElement.IsScrollPatternAvailableProperty, true),
                new Automation.PropertyCondition(Automation.AutomationElement.IsOffscreenProperty, false));
            var hits = root.FindAll(Automation.TreeScope.Subtree, scrollable);
            // A Chromium renderer that is asleep has no tree until it is asked
            // for one; give it a moment and ask again.
            if (hits.Count == 0 && IsChromium(root))
            {
                // This sleep runs on the UIA task and uses up the budget.
                Thread.Sleep(350);
                hits = root.FindAll(Automation.TreeScope.Subtree, scrollable);
            }

            Trace?.Invoke($"  scroll-pattern elements: {hits.Count}");
            foreach (Automation.AutomationElement el in hits)
            {
                try
                {
                    bool v = el.GetCurrentPropertyValue(Automation.ScrollPattern.VerticallyScrollableProperty) is true;
                    bool hz = el.GetCurrentPropertyValue(Automation.ScrollPattern.HorizontallyScrollableProperty) is true;
                    var rect = el.Current.BoundingRectangle;
                    Trace?.Invoke($"  {el.Current.ClassName} v={v} h={hz} {rect}");
                    // Elements whose bounds are unknown report empty or infinite rects, and these
                    // are skipped.
                    if ((!v && !hz) || rect.IsEmpty || double.IsInfinity(rect.Width)) continue;
                    var r = Clip(new Int32Rect((int)Math.Round(rect.X), (int)Math.Round(rect.Y),
                                               (int)Math.Round(rect.Width), (int)Math.Round(rect.Height)), frame);
                    if (r.Width < MinW || r.Height < MinH) continue;
                    // Leave out the element's own scrollbars.
                    r = SubtractScrollBarChildren(el, r);
                    if (!list.Any(a => Similar(a.Rect, r))) list.Add(new Area(r, v, hz));
                    if (list.Count >= 40) break;
                }
                catch (Automation.ElementNotAvailableException) { }
            }
        }
        catch (Automation.ElementNotAvailableException) { }
        catch (Exception ex) { ErrorLog.LogException(ex, "ScrollableAreaFinder.UiaWindow"); }
        return list;
    }

    static bool IsChromium(Automation.AutomationElement root)
    {
        try { return root.Current.ClassName.StartsWith("Chrome_WidgetWin", StringComparison.Ordinal); }
        catch { return false; }
    }

    /// <summary>
    /// Subtract ScrollBar child elements from a scroll pattern element's rect, so
    /// that only the content area is left.
    /// </summary>
    static Int32Rect SubtractScrollBarChildren(Automation.AutomationElement el, Int32Rect r)
    {
        var scrollBars = el.FindAll(Automation.TreeScope.Children,
            new Automation.PropertyCondition(Automation.AutomationElement.ControlTypeProperty,
                Automation.ControlType.ScrollBar));
        foreach (System.Windows.Automation.AutomationElement sb in scrollBars)
        {
            var sbRect = sb.Current.BoundingRectangle;
            if (sbRect.IsEmpty || sbRect.Width <= 0 || sbRect.Height <= 0) continue;
            int sbLeft = (int)Math.Round(sbRect.Left), sbTop = (int)Math.Round(sbRect.Top),
                sbRight = (int)Math.Round(sbRect.Right), sbBottom = (int)Math.Round(sbRect.Bottom);
            // A square scrollbar is treated as horizontal.
            if (sbRect.Height > sbRect.Width) // Vertical scrollbar (taller than wide)
            {
                // If sbRect is flush with r's right edge, it's a trailing vertical scrollbar.
                // If sbRect starts at r's left edge, it's a leading vertical scrollbar.
                if (sbRight >= r.X + r.Width - 2 && sbLeft > r.X + r.Width / 2)
                    r.Width = Math.Max(0, sbLeft - r.X); // trim from right edge
                else if (sbLeft <= r.X + 2 && sbRight < r.X + r.Width / 2)
                {
                    // A leading bar starts within 2 px of r's left edge and ends in its left half,
                    // so the content begins where the bar ends.
                    r.Width -= (sbRight - r.X); // trim from left edge
                    r.X = sbRight;
                }
            }
            else // Horizontal scrollbar (wider than tall)
            {
                // If sbRect is flush with r's bottom edge, it's a trailing horizontal scrollbar.
                if (sbBottom >= r.Y + r.Height - 2 && sbTop > r.Y + r.Height / 2)
                    r.Height = Math.Max(0, sbTop - r.Y); // trim from bottom edge
                // else leading horizontal scrollbar at the top — not trimmed.
            }
        }
        return r;
    }

    static Area TrimDrawnScrollbars(Area a, IReadOnlyList<(Int32Rect Bounds, BitmapSource? Snap)> screens)
    {
        foreach (var (bounds, snap) in screens)
        {
            // Only the first screen that wholly contains the area is used. An area that spans
            // screens, or whose screen has no snapshot, is left untrimmed.
            if (snap == null || !ContainsRect(bounds, a.Rect)) continue;
            var px = PixelsOf(snap);
            // Max(1, …) keeps a zero-sized screen rect from dividing by zero.
            double sx = snap.PixelWidth / (double)Math.Max(1, bounds.Width), sy = snap.PixelHeight / (double)Math.Max(1, bounds.Height);
            var r = new Int32Rect((int)Math.Round((a.Rect.X - bounds.X) * sx), (int)Math.Round((a.Rect.Y - bounds.Y) * sy),
                                  (int)Math.Round(a.Rect.Width * sx), (int)Math.Round(a.Rect.Height * sy));
            var rect = a.Rect;
            // The width is found in snapshot pixels and converted back to screen units. For
            // example, a 15 px bar at sx = 1.5 trims 10 units.
            if (a.Vertical) { int w = ScrollbarWidth(px, snap.PixelWidth, r, fromRight: true, vertical: true); if (w > 0) rect.Width -= (int)Math.Round(w / sx); }
            // With vertical: false, the band is measured upward from the bottom edge.
            if (a.Horizontal) { int w = ScrollbarWidth(px, snap.PixelWidth, r, fromRight: true, vertical: false); if (w > 0) rect.Height -= (int)Math.Round(w / sy); }
            return a with { Rect = rect };
        }
        return a;
    }

    /// <summary>
    /// The copies are keyed weakly on the bitmap, so each one lives only as long as its snapshot.
    /// </summary>
    static readonly ConditionalWeakTable<BitmapSource, byte[]> PixelCache = [];
    static byte[] PixelsOf(BitmapSource snap)
    {
        // The lookup and the Add are done as one step so that scans running at the same time never
        // convert one snapshot twice. Add throws if the key is already present.
        lock (PixelCache)
        {
            if (PixelCache.TryGetValue(snap, out var px)) return px;
            var bgra = snap.Format == System.Windows.Media.PixelFormats.Bgra32 ? snap
                : new FormatConvertedBitmap(snap, System.Windows.Media.PixelFormats.Bgra32, null, 0);
            // The buffer is tightly packed at 4 bytes per pixel, which is why callers can pass
            // PixelWidth as the stride.
            var bytes = new byte[bgra.PixelWidth * bgra.PixelHeight * 4];
            bgra.CopyPixels(bytes, bgra.PixelWidth * 4, 0);
            PixelCache.Add(snap, bytes);
            return bytes;
        }
    }

    /// <summary>How wide, in pixels, is a scrollbar drawn against the right (or bottom)
    /// edge of the rect — read from the pixels, not assumed. Zero unless what's
    /// pressed against the edge really is a bar: a flat band of lines in one
    /// colour, 6 to 28 pixels wide, with a thumb showing along its middle.</summary>
    public static int ScrollbarWidth(byte[] px, int stride4, Int32Rect r, bool fromRight, bool vertical)
    {
        // Sum of the absolute differences of the three colour channels, so the result ranges from
        // 0 to 765.
        static int Diff(int a, int m) => Math.Abs((a & 0xFF) - (m & 0xFF)) + Math.Abs((a >> 8 & 0xFF) - (m >> 8 & 0xFF)) + Math.Abs((a >> 16 & 0xFF) - (m >> 16 & 0xFF));
        int len = vertical ? r.Height : r.Width;
        int At(int line, int i)
        {
            int x = vertical ? r.X + r.Width - 1 - line : r.X + i;
            int y = vertical ? r.Y + i : r.Y + r.Height - 1 - line;
            // stride4 is the image width in pixels, not bytes. The offset is computed in long so
            // that large captures do not overflow int.
            var o = ((long)y * stride4 + x) * 4;
            return px[o] | px[o + 1] << 8 | px[o + 2] << 16;
        }
        // Only every second pixel is sampled. The low two bits of each channel are masked so that
        // near-identical shades count as one colour.
        int Mode(int line) { var m = new Dictionary<int, int>(); for (int i = 0; i < len; i += 2) { int c = At(line, i) & 0xFCFCFC; m[c] = m.GetValueOrDefault(c) + 1; } return m.MaxBy(kv => kv.Value).Key; }
        int Transitions(int line) { int t = 0; for (int i = 1; i < len; i++) if (Diff(At(line, i), At(line, i - 1)) > 30) t++; return t; }
        int lines = vertical ? r.Width : r.Height;
        if (len < 60 || lines < 60) return 0;
        // The band: lines from the edge inward that stay flat and keep the
        // colour of the line a few pixels in from the edge.
        const int probe = 4;
        int baseAt = Mode(probe < lines ? probe : lines / 3);
        // Widen the band while each line has at most 8 colour changes along its length and its
        // commonest colour stays within 15 of the track colour. The band never widens past 29
        // lines or a quarter of the lines available.
        int w = 0; while (w < Math.Min(29, lines / 4) && Transitions(w) <= 8 && Diff(Mode(w), baseAt) <= 15) w++;
        if (w < 6 || w > 28) return 0;
        // If line w still matches the track, the loop stopped at its cap rather than at the band's
        // inner edge, so there is no distinct band and no bar.
        if (Diff(Mode(w), baseAt) <= 15 && Transitions(w) <= 8) return 0;
        // …and it is a bar only if a thumb shows: a run along the band's middle
        // line that differs from the track.
        int line = w / 2; int run = 0, longest = 0;
        for (int i = 0; i < len; i++)
            if (Diff(At(line, i), baseAt) > 30) { longest = Math.Max(longest, ++run); }
            else run = 0;
        // The thumb is neither tiny nor the whole length of the bar.
        return longest >= 16 && longest <= len * 95 / 100 ? w : 0;
    }

    static Int32Rect ToRect(RECT r) => new(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top);
    /// <summary>
    /// The right and bottom edges are exclusive.
    /// </summary>
    static bool Contains(Int32Rect r, int x, int y) => x >= r.X && x < r.X + r.Width && y >= r.Y && y < r.Y + r.Height;
    static bool ContainsRect(Int32Rect outer, Int32Rect inner) => inner.X >= outer.X && inner.Y >= outer.Y && inner.X + inner.Width <= outer.X + outer.Width && inner.Y + inner.Height <= outer.Y + outer.Height;
    static bool Intersects(Int32Rect a, Int32Rect b) => a.X < b.X + b.Width && b.X < a.X + a.Width && a.Y < b.Y + b.Height && b.Y < a.Y + a.Height;
    static Int32Rect Clip(Int32Rect r, Int32Rect bounds)
    {
        int x = Math.Max(r.X, bounds.X), y = Math.Max(r.Y, bounds.Y);
        int right = Math.Min(r.X + r.Width, bounds.X + bounds.Width), bottom = Math.Min(r.Y + r.Height, bounds.Y + bounds.Height);
        return new Int32Rect(x, y, Math.Max(0, right - x), Math.Max(0, bottom - y));
    }
    /// <summary>
    /// Two rects are Similar when all four edges are within 4 px of each other.
    /// </summary>
    static bool Similar(Int32Rect a, Int32Rect b) => Math.Abs(a.X - b.X) <= 4 && Math.Abs(a.Y - b.Y) <= 4 && Math.Abs(a.X + a.Width - b.X - b.Width) <= 4 && Math.Abs(a.Y + a.Height - b.Y - b.Height) <= 4;

    [StructLayout(LayoutKind.Sequential)] struct RECT { public int Left, Top, Right, Bottom; }
    [StructLayout(LayoutKind.Sequential)] struct POINT { public int X, Y; }
    delegate bool EnumProc(nint hWnd, nint lParam);
    [DllImport("user32.dll")] static extern bool EnumWindows(EnumProc cb, nint lp);
    [DllImport("user32.dll")] static extern bool EnumChildWindows(nint hWnd, EnumProc cb, nint lp);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(nint hWnd);
    [DllImport("user32.dll")] static extern bool IsIconic(nint hWnd);
    [DllImport("user32.dll")] static extern bool GetWindowRect(nint hWnd, out RECT rect);
    [DllImport("user32.dll")] static extern bool GetClientRect(nint hWnd, out RECT rect);
    [DllImport("user32.dll")] static extern bool ClientToScreen(nint hWnd, ref POINT p);
    [DllImport("user32.dll")] static extern long GetWindowLongPtr(nint hWnd, int index);
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(nint hWnd, out uint pid);
    [DllImport("dwmapi.dll")] static extern int DwmGetWindowAttribute(nint hWnd, int attr, out RECT value, int size);
    [DllImport("dwmapi.dll")] static extern int DwmGetWindowAttribute(nint hWnd, int attr, out int value, int size);
}
