using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace ScreenshotTool.Services;

/// <summary>
/// Pure helpers for the cross-window picker: which chain entry the pointer is "most in",
/// how to step up/down that chain, and the default entry.
/// </summary>
public static class SuggestionRanking
{
    // A menu / popup / tooltip is at least this big: smaller candidates are droppings
    // (a 4 px border line, a button corner) and nothing a screenshot is usually *of*.
    public const double MinWidthDip = 200;
    public const double MinHeightDip = 120;

    /// <summary>How centred (x,y) is in r: x and y each ramp from 0 at the edge to 1 at the
    /// middle (clamped — a point on the edge is 0) and combine as their geometric mean.
    /// (x, y) must already be inside r — chains only hold rects the point is in; 0 for a degenerate rect.</summary>
    public static double Centeredness(Int32Rect r, int x, int y)
    {
        // A zero or negative size would divide by zero below, so such rects score 0 and never win
        // a default pick.
        if (r.Width <= 0 || r.Height <= 0) return 0;
        // Distance to the nearer edge over the half-size. With X=0, Width=200 and x=50: min(50,
        // 150) / 100 = 0.5. The centre gives 1 and an edge gives 0.
        double fx = System.Math.Clamp(System.Math.Min(x - r.X, r.X + r.Width - x) / (r.Width / 2.0), 0, 1);
        double fy = System.Math.Clamp(System.Math.Min(y - r.Y, r.Y + r.Height - y) / (r.Height / 2.0), 0, 1);
        // The geometric mean lets one axis near an edge pull the score down. With fx=1 and fy=0.25
        // the score is 0.5, where an average would give 0.625.
        return System.Math.Sqrt(fx * fy);
    }

    /// <summary>The entry one step up (larger) / down (smaller) from <paramref name="current"/>.
    /// An entry whose area is within 3% of the current one counts as the same and is skipped.
    /// Among the rest, returns the first closest to `current` (the smallest for "larger", the
    /// largest for "smaller"); -1 when there's none to go to.</summary>
    public static int Step(IReadOnlyList<Int32Rect> chain, Int32Rect current, bool larger)
    {
        // Areas are widened to long so Width*Height cannot overflow int on large rects.
        long cur = (long)current.Width * current.Height;
        const int Tolerance = 3; // percent: "nearly the same" for a rect the caller computes itself
        int bestIdx = -1;
        for (int i = 0; i < chain.Count; i++)
        {
            long area = (long)chain[i].Width * chain[i].Height;
            // Integer percent band around the current area. For cur=10000, "larger" skips areas up
            // to 10300 and "smaller" skips areas from 9700 up.
            if (larger ? area <= cur * (100 + Tolerance) / 100 : area >= cur * (100 - Tolerance) / 100) continue;
            if (bestIdx == -1) { bestIdx = i; continue; }
            long bestArea = (long)chain[bestIdx].Width * chain[bestIdx].Height;
            // The strict comparison keeps the earliest index when two candidates have equal area.
            if (larger ? area < bestArea : area > bestArea) bestIdx = i;
        }
        return bestIdx;
    }

    /// <summary>True when `r` is at least [MinWidthDip]×[MinHeightDip] DIP at this DPI
    /// (`dpiScale` = physical pixels per DIP).</summary>
    public static bool IsBigEnough(Int32Rect r, double dpiScale)
        => r.Width >= MinWidthDip * dpiScale && r.Height >= MinHeightDip * dpiScale;

    /// <summary>Which chain entry the picker should start on: the entry holding the cursor
    /// most centrally (aim). The first entry is the starting pick; a later one takes over only when
    /// it is clearly (by more than 0.12) more centred, and the last entry is never chosen.</summary>
    public static int PickDefault(IReadOnlyList<Int32Rect> chain, int x, int y)
    {
        // Both an empty chain and a single-entry chain return 0.
        if (chain.Count <= 1) return 0;
        int aimed = 0; double aimedScore = Centeredness(chain[0], x, y);
        // The loop stops before Count-1, so the last entry can only be returned as index 0 in a
        // one-entry chain.
        for (int i = 1; i < chain.Count - 1; i++)
        {
            double s = Centeredness(chain[i], x, y);
            // Each takeover must beat the current winner's score by 0.12, not the first entry's,
            // so small gains do not ratchet down the chain.
            if (s > aimedScore + 0.12) { aimed = i; aimedScore = s; }
        }
        return aimed;
    }
}
