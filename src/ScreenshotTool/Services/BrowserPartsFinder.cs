using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;

namespace ScreenshotTool.Services;

/// <summary>
/// Finds the browser's own pieces (tabs, bookmarks, address bar, extensions, account button)
/// inside a captured area, in image pixels.
/// </summary>
public static class BrowserPartsFinder
{
    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumProc cb, nint lp);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint h);
    [DllImport("user32.dll")] private static extern bool IsIconic(nint h);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(nint h, out RECT r);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint h, out uint pid);
    [DllImport("user32.dll")] private static extern nint WindowFromPoint(POINT p);
    [DllImport("user32.dll")] private static extern nint GetAncestor(nint h, uint flags);
    [DllImport("dwmapi.dll", EntryPoint = "DwmGetWindowAttribute")]
    private static extern int DwmGetWindowAttribute(nint h, int attr, out int value, int size);

    private const int DWMWA_CLOAKED = 14;
    private const uint GA_ROOT = 2;
    private static readonly HashSet<string> Browsers = new(StringComparer.OrdinalIgnoreCase)
    {
        "chrome", "msedge", "firefox", "brave", "opera", "vivaldi", "chromium", "arc",
    };
    private delegate bool EnumProc(nint h, nint lp);

    /// <summary>
    /// Keyed by the exact list instance, so only that object finds its entry, and a copy of it does
    /// not. The entry goes away with the list.
    /// </summary>
    private static readonly ConditionalWeakTable<object, List<Rect>> Pending = new();

    /// <summary>Replaces the on-screen search started by StartEarly.</summary>
    public static Func<Int32Rect, BrowserParts, (List<(BrowserParts Part, Rect Rect)> Parts, bool Complete)>? FindOnScreenOverrideForTests { get; set; }

    /// <summary>Replaces the whole search done by FindChecked.</summary>
    public static Func<Int32Rect, BrowserParts, (List<(BrowserParts Part, Rect Rect)> Parts, bool Complete)>? FindOverrideForTests { get; set; }

    /// <summary>
    /// Moves each part into image pixels and drops parts that fall outside the capture or fail the
    /// size rule in ToImage. Complete is passed on unchanged.
    /// </summary>
    public static (List<(BrowserParts Part, Rect Rect)> Parts, bool Complete)
        ForCapture(
            (List<(BrowserParts Part, Rect Rect)> Parts, bool Complete) onScreen,
            Int32Rect capture)
    {
        var shifted = new List<(BrowserParts, Rect)>();
        foreach (var (part, rect) in onScreen.Parts)
        {
            var image = ToImage(rect, capture);
            if (image is { } r) shifted.Add((part, r));
        }
        return (shifted, onScreen.Complete);
    }

    /// <summary>
    /// A finished search is always complete. Otherwise the result is complete only when no window
    /// that failed to answer overlaps this capture. A list with no recorded windows counts as
    /// incomplete.
    /// </summary>
    public static bool CompleteFor(List<(BrowserParts, Rect)> parts, bool complete, Int32Rect capture)
    {
        if (complete) return true;
        if (!Pending.TryGetValue(parts, out var windows)) return false;
        var cap = new Rect(capture.X, capture.Y, capture.Width, capture.Height);
        return !windows.Any(w => w.IntersectsWith(cap));
    }

    public static void MarkPendingForTests(object parts, List<Rect> windows) =>
        Pending.AddOrUpdate(parts, windows);

    /// <summary>Which browser part this class name or automation id belongs to.</summary>
    public static BrowserParts PartOf(string className, string automationId) => (className, automationId) switch
    {
        ("LocationBarView", _) or (_, "urlbar") => BrowserParts.Address,
        ("TabContainerImpl", _) or (_, "tabbrowser-tabs") => BrowserParts.Tabs,
        ("BookmarkBarView", _) or (_, "PersonalToolbar") => BrowserParts.Bookmarks,
        ("AvatarToolbarButton", _) or (_, "fxa-toolbar-menu-button") => BrowserParts.Profile,
        ("ExtensionsToolbarDesktop", _) or (_, "unified-extensions-button") => BrowserParts.Extensions,
        _ => BrowserParts.None,
    };

    /// <summary>
    /// Converts a screen rect into image pixels, keeping only the part that is actually in the
    /// picture.
    /// </summary>
    public static Rect? ToImage(Rect onScreen, Int32Rect capture)
    {
        // Only bar-shaped rectangles count: at least 16 wide and between 8 and 80 tall.
        if (onScreen.IsEmpty || onScreen.Width < 16 || onScreen.Height < 8 || onScreen.Height > 80) return null;
        // Example: a capture at (100,50) sized 800x600 and a bar at (80,60,300,30) meet in
        // (100,60,280,30). After the offset below this becomes (0,10,280,30).
        var cap = new Rect(capture.X, capture.Y, capture.Width, capture.Height);
        var r = Rect.Intersect(onScreen, cap);
        // A clipped piece smaller than 8 in either direction is too small to use.
        if (r.IsEmpty || r.Width < 8 || r.Height < 8) return null;
        r.Offset(-capture.X, -capture.Y);
        return r;
    }
    public static List<(BrowserParts Part, Rect Rect)> Find(Int32Rect capture, BrowserParts wanted, int timeoutMs = 2500) =>
        FindChecked(capture, wanted, timeoutMs).Parts;

    public static (List<(BrowserParts Part, Rect Rect)> Parts, bool Complete)
        FindChecked(Int32Rect capture, BrowserParts wanted, int timeoutMs = 2500)
    {
        if (FindOverrideForTests is { } f) return f(capture, wanted);
        // Nothing to look for counts as a complete answer.
        if (wanted == BrowserParts.None) return ([], true);
        return ForCapture(FindOnScreen(capture, wanted, timeoutMs), capture);
    }

    /// <summary>
    /// Starts looking at the browsers on the whole virtual screen right away, so the answer can
    /// be ready before it is needed. Null when there is nothing to look at.
    /// </summary>
    public static Task<(List<(BrowserParts Part, Rect Rect)> Parts, bool Complete)>? StartEarly(BrowserParts wanted)
    {
        if (wanted == BrowserParts.None) return null;
        var all = ScreenPlacement.VirtualScreen();
        // With only FindOverrideForTests set, this returns null, so the caller goes through
        // FindChecked and that override.
        if (FindOnScreenOverrideForTests is { } fake) return Task.Run(() => fake(all, wanted));
        if (FindOverrideForTests != null) return null;
        return Task.Run(() => FindOnScreen(all, wanted, 2500));
    }

    /// <summary>
    /// Asks every browser window in the area at once. The rectangles of windows that did not
    /// answer in time are remembered against the answer, so CompleteFor can tell whether a
    /// capture touches any of them.
    /// </summary>
    private static (List<(BrowserParts Part, Rect Rect)> Parts, bool Complete) FindOnScreen(
        Int32Rect area, BrowserParts wanted, int timeoutMs)
    {
        var result = new List<(BrowserParts, Rect)>();
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Materialised so the index of each window matches its task when the unanswered windows
        // are picked out below.
        var windows = BrowserWindowsIn(area).ToList();
        // Each window gets its own task, so one slow browser does not hold back the others.
        var tasks = windows.Select(w => Task.Run(() =>
        {
            try
            {
                foreach (var p in PartsOf(w.hwnd, wanted))
                {
                    // Drops a part when another window covers the middle of it.
                    if (!TopWindowAt(p.Rect, w.hwnd)) continue;
                    lock (result) result.Add(p);
                }
            }
            catch (Exception ex) { ErrorLog.LogException(ex, "BrowserParts.Find"); }
        })).ToArray();
        // The wait deducts the time already spent listing windows. For example, a 2500 ms budget
        // with 300 ms spent waits at most 2200 ms. Once the budget is used up, the wait is 0, and
        // WaitAll only checks whether the tasks are done.
        var complete = Task.WaitAll(tasks, Math.Max(0, timeoutMs - (int)sw.ElapsedMilliseconds));
        List<(BrowserParts, Rect)> kept;
        // Tasks that are still running may keep adding to result, so a snapshot is taken under the
        // lock. The returned list never changes after this.
        lock (result) kept = result.ToList();
        if (!complete)
        {
            var notAnswered = windows.Where((_, i) => !tasks[i].IsCompleted).Select(w => w.rect).ToList();
            // Keyed by the returned list, so CompleteFor can look it up with that same object.
            Pending.AddOrUpdate(kept, notAnswered);
            ErrorLog.LogMessage($"[browser] the browser did not answer in time ({notAnswered.Count} of {windows.Count} windows, {sw.ElapsedMilliseconds} ms)");
        }
        return (kept, complete);
    }
    /// <summary>
    /// The browser pieces inside one browser window, found by walking its automation tree.
    /// </summary>
    private static IEnumerable<(BrowserParts Part, Rect Rect)> PartsOf(nint hwnd, BrowserParts wanted)
    {
        // Each request caches only the control-view element and its direct children, with these
        // five properties, so each level costs one round trip.
        var request = new CacheRequest { TreeFilter = Automation.ControlViewCondition, TreeScope = TreeScope.Element | TreeScope.Children };
        request.Add(AutomationElement.ControlTypeProperty);
        request.Add(AutomationElement.ClassNameProperty);
        request.Add(AutomationElement.AutomationIdProperty);
        request.Add(AutomationElement.BoundingRectangleProperty);
        request.Add(AutomationElement.IsOffscreenProperty);
        List<(BrowserParts part, Rect rect)> found = [];
        void Walk(AutomationElement e, int depth)
        {
            // Stops at 12 levels so a deep page tree cannot eat the whole time budget.
            if (depth > 12) return;
            AutomationElementCollection kids;
            // Children can vanish while the tree is walked; that branch is then skipped.
            try { kids = e.CachedChildren; }
            catch (InvalidOperationException) { return; }
            foreach (AutomationElement c in kids)
            {
                if ((ControlType)c.GetCachedPropertyValue(AutomationElement.ControlTypeProperty) == ControlType.Document)
                    continue; // the whole page is never a toolbar
                var part = PartOf(c.GetCachedPropertyValue(AutomationElement.ClassNameProperty) as string ?? "",
                                  c.GetCachedPropertyValue(AutomationElement.AutomationIdProperty) as string ?? "");
                if (part != BrowserParts.None)
                {
                    var r = (Rect)c.GetCachedPropertyValue(AutomationElement.BoundingRectangleProperty);
                    // Only wanted, on-screen parts with finite, non-empty bounds are kept. A match
                    // that is not wanted still stops the descent below it.
                    if ((wanted & part) != 0 && !(bool)c.GetCachedPropertyValue(AutomationElement.IsOffscreenProperty)
                        && !r.IsEmpty && !double.IsInfinity(r.Width))
                        found.Add((part, r));
                    continue; // a found part is not searched further
                }
                AutomationElement cached;
                // Fetches this child again with its children cached for the next level. If the
                // element is gone, it is skipped.
                try { cached = c.GetUpdatedCache(request); }
                catch (ElementNotAvailableException) { continue; }
                Walk(cached, depth + 1);
            }
        }
        AutomationElement root;
        // The cache request is active only while the root is fetched. Deeper levels pass the
        // request explicitly.
        using (request.Activate()) root = AutomationElement.FromHandle(hwnd);
        Walk(root, 0);
        return found;
    }

    /// <summary>Every browser window whose rectangle meets the captured screen.</summary>
    private static IEnumerable<(nint hwnd, Rect rect)> BrowserWindowsIn(Int32Rect capture)
    {
        List<(nint, Rect)> found = [];
        var cap = new Rect(capture.X, capture.Y, capture.Width, capture.Height);
        EnumWindows((h, _) =>
        {
            // Returning true lets EnumWindows continue to the next window.
            if (!IsWindowVisible(h) || IsIconic(h)) return true;
            if (!GetWindowRect(h, out var ra)) return true;
            // Clamped at zero because a WPF Rect throws on a negative width or height.
            var r = new Rect(ra.Left, ra.Top, Math.Max(0, ra.Right - ra.Left), Math.Max(0, ra.Bottom - ra.Top));
            if (!r.IntersectsWith(cap)) return true;
            GetWindowThreadProcessId(h, out var pid);
            try
            {
                // ProcessName has no ".exe", which matches the Browsers set. A process that has
                // already exited throws, and that window is skipped.
                using var p = System.Diagnostics.Process.GetProcessById((int)pid);
                if (Browsers.Contains(p.ProcessName)) found.Add((h, r));
            }
            catch { }
            return true;
        }, nint.Zero);
        return found;
    }

    [StructLayout(LayoutKind.Sequential)] private struct RECT { public int Left, Top, Right, Bottom; }
    [StructLayout(LayoutKind.Sequential)] private struct POINT { public int X, Y; }

    /// <summary>
    /// Is the browser the window at the middle of this bar. When one of our own windows is on
    /// top there, the window below it is asked instead.
    /// </summary>
    private static bool TopWindowAt(Rect bar, nint browser)
    {
        // The centre of the bar, cut down to whole pixels.
        var p = new POINT { X = (int)(bar.X + bar.Width / 2), Y = (int)(bar.Y + bar.Height / 2) };
        var top = GetAncestor(WindowFromPoint(p), GA_ROOT);
        if (top == browser) return true;
        GetWindowThreadProcessId(top, out var pid);
        // A window from another program is on top, so the part is covered.
        if (pid != (uint)Environment.ProcessId) return false;
        // The top one is us: what the user saw was whatever one window down from it.
        return GetAncestor(WindowFromPointBelowOwn(p), GA_ROOT) == browser;
    }

    /// <summary>
    /// EnumWindows goes from top to bottom, so the first visible, uncloaked window of another
    /// process that contains the point is the one just below our own windows. Returns zero when
    /// there is none.
    /// </summary>
    private static nint WindowFromPointBelowOwn(POINT pt)
    {
        nint found = nint.Zero;
        var own = (uint)Environment.ProcessId;
        EnumWindows((h, _) =>
        {
            if (!IsWindowVisible(h) || IsIconic(h)) return true;
            GetWindowThreadProcessId(h, out var pid);
            if (pid == own) return true;
            if (!GetWindowRect(h, out var r)) return true;
            // Right and bottom edges are exclusive.
            if (pt.X < r.Left || pt.X >= r.Right || pt.Y < r.Top || pt.Y >= r.Bottom) return true;
            // A cloaked window is not on screen.
            if (DwmGetWindowAttribute(h, DWMWA_CLOAKED, out var cloaked, sizeof(int)) == 0 && cloaked != 0) return true;
            found = h;
            // Stops the enumeration at the first match.
            return false;
        }, nint.Zero);
        return found;
    }
}
