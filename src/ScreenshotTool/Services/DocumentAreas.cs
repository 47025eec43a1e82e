using System.Windows;
using System.Windows.Automation;

namespace ScreenshotTool.Services;

/// <summary>
/// Document surfaces the capture must not split. The accessibility tree knows the surface: the
/// first element of Document control type inside a window spans the whole page. Only the document
/// is reported; toolbars and tabs in that window are left out.
/// </summary>
public static class DocumentAreas
{
    /// <summary>Document bounds for the given screen-rect windows (virtual-screen pixels), clipped to
    /// their rect. Browser trees answer in milliseconds; the budget is a backstop, not an expectation.</summary>
    public static List<Int32Rect> Find(IReadOnlyList<(nint hwnd, Int32Rect rect)> windows, TimeSpan budget)
    {
        var found = new List<Int32Rect>();
        var started = DateTime.UtcNow;
        var condition = new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Document);
        foreach (var (hwnd, rect) in windows)
        {
            // The budget is checked only between windows, so one slow window can still run past
            // it.
            if (DateTime.UtcNow - started > budget) break;
            try
            {
                var element = AutomationElement.FromHandle(hwnd)
                    .FindFirst(TreeScope.Descendants, condition);
                if (element == null) continue;
                var r = element.Current.BoundingRectangle;
                // Bounds under 100×80 are skipped along with empty ones, so small embedded
                // documents don't claim an area.
                if (r.IsEmpty || r.Width < 100 || r.Height < 80) continue;
                var raw = new Int32Rect(
                    (int)Math.Round(r.X), (int)Math.Round(r.Y), (int)Math.Round(r.Width), (int)Math.Round(r.Height));
                var clipped = RegionChain.Intersect(raw, rect);

                // A document mostly hidden off-window must not claim the area it shares with what IS
                // on screen. Keep a document only when the visible part is at least 90% of its full
                // extent.
                if (clipped is Int32Rect c && (long)c.Width * c.Height >= 0.9 * ((long)raw.Width * raw.Height))
                    found.Add(c);
            }
            catch { }                 // windows that answer no automation are skipped - detection is best-effort
        }
        return found;
    }
}
