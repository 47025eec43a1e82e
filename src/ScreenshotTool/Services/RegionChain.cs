using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace ScreenshotTool.Services;

/// <summary>
/// A frame-able area with the source that found it.
/// </summary>
public readonly record struct RegionCandidate(Int32Rect Rect, RegionSource Source);

/// <summary>
/// The candidates at one cursor position as a chain, innermost first.
/// </summary>
public static class RegionChain
{
    /// <summary>Slack around the center within which the pointer still counts as fully centered.</summary>
    public const double SlackDip = 24;

    /// <summary>Centered-cursor floor for a bounded area: below it the pointer only clips its corner.</summary>
    public const double EdgedFloor = 0.6;

    /// <summary>Higher floor for the whitespace sources (Panel/Scroll), which have no edge corroboration.</summary>
    public const double WhitespaceFloor = 0.7;

    /// <summary>Score discount for stepping down one link.</summary>
    public const double LinkCost = 0.5;

    /// <summary>Per-source prior on a link's score: durable landmarks above echoes.</summary>
    public static double Weight(RegionSource s) => s switch
    {
        RegionSource.Screen or RegionSource.Window or RegionSource.Panel or RegionSource.Scroll => 1.0,
        RegionSource.Card or RegionSource.Lines => 0.95,
        RegionSource.Stack => 0.9,
        RegionSource.Grown => 0.85,
        RegionSource.Text => 0.75,
        _ => EdgedFloor,
    };

    /// <summary>Bounded sources must contain the pointer with slack; whitespace sources don't need to.</summary>
    public static bool Edged(RegionSource s) =>
        s is not (RegionSource.Panel or RegionSource.Scroll);

    private static bool IsSystem(RegionSource s) =>
        s is RegionSource.Screen or RegionSource.Window or RegionSource.Panel
             or RegionSource.Scroll;

    /// <summary>How central the pointer is inside <paramref name="r"/>, padded by <paramref name="slack"/>.</summary>
    public static double Centered(Int32Rect r, int x, int y, double slack)
    {
        double Axis(double p, double start, double len)
        {
            var half = len / 2;
            // Distance past the slack, as a fraction of the half-length. Example: width 200, slack
            // 24, pointer 50 from center gives 1 - 26/100 = 0.74. Pointer on the edge gives 0.24.
            return Math.Clamp(1 - Math.Max(0, Math.Abs(p - (start + half)) - slack) / half, 0, 1);
        }
        // An empty rect scores 0. This also keeps Axis from dividing by a zero half.
        if (r.Width <= 0 || r.Height <= 0) return 0;
        // The worse axis decides, so being near any one side is enough to lower the score.
        return Math.Min(Axis(x, r.X, r.Width), Axis(y, r.Y, r.Height));
    }

    /// <summary>
    /// Everything useful at a cursor position as a chain, innermost area first. Non-system candidates are clipped to the
    /// clip rect (dropped below 75% kept) and must be centered enough on the pointer; near-duplicates (IoU ≥ 0.8, 0.95
    /// against a system candidate) are dropped; the chain follows the best-scoring nesting down from the outermost candidate.
    /// </summary>
    public static List<RegionCandidate> Build(IEnumerable<RegionCandidate> candidates,
        int x, int y, Int32Rect? clip, double scale)
    {
        // Slack, floors and tolerances are in DIPs and scaled to pixels by the DPI scale.
        var slack = SlackDip * scale;
        var kept = new List<(RegionCandidate C, double Score)>();
        foreach (var c0 in candidates)
        {
            var c = c0;
            // System candidates are never clipped.
            if (!IsSystem(c.Source) && clip is { } k)
            {
                var inter = Intersect(c.Rect, k);
                if (inter is not { } r || Area(r) < 0.75 * Area(c.Rect)) continue;
                c = c with { Rect = r };
            }
            var q = c.Rect;
            // The pointer must be inside the rect. The right and bottom edges are exclusive.
            if (x < q.X || y < q.Y || x >= q.X + q.Width || y >= q.Y + q.Height) continue;
            if (c.Source != RegionSource.Screen && c.Source != RegionSource.Window && !SuggestionRanking.IsBigEnough(q, scale)) continue;
            var centered = Centered(q, x, y, slack);
            if (!IsSystem(c.Source) && centered < (Edged(c.Source) ? EdgedFloor : WhitespaceFloor)) continue;
            // The 0.05 floor keeps system candidates positive even when the pointer is at their
            // very edge.
            kept.Add((c, Math.Max(0.05, centered) * Weight(c.Source)));
        }
        // Highest score first, so dedup keeps the better of two echoes.
        kept.Sort((a, b) => b.Score.CompareTo(a.Score));
        var unique = new List<(RegionCandidate C, double Score)>();
        var tol0 = (int)Math.Round(6 * scale);
        bool NestedEdged(RegionSource source, Int32Rect p, Int32Rect q)
        {
            if (!Edged(source)) return false;
            Int32Rect inner, outer;
            if (Area(p) < Area(q)) { inner = p; outer = q; } else { inner = q; outer = p; }
            if (!Contains(outer, inner, tol0)) return false;
            var slack = 40 * scale;
            // Nested rather than an echo: the inner rect sits at least 40 DIPs in from the outer
            // one on some side.
            return inner.X - outer.X >= slack || inner.Y - outer.Y >= slack
                || (outer.X + outer.Width) - (inner.X + inner.Width) >= slack
                || (outer.Y + outer.Height) - (inner.Y + inner.Height) >= slack;
        }
        // Dedup first so echoes of one area can't chain into a ladder.
        foreach (var it in kept)
            if (!unique.Any(k => IoU(k.C.Rect, it.C.Rect) >= (IsSystem(k.C.Source) ? 0.95 : 0.8)
                && (!Edged(k.C.Source) || IsSystem(k.C.Source) || !NestedEdged(it.C.Source, k.C.Rect, it.C.Rect))
                || (!Edged(it.C.Source) && Edged(k.C.Source) && SharedEdges(k.C.Rect, it.C.Rect,
                    8 * scale) >= 3))
                || IsSystem(it.C.Source))
                unique.Add(it);
        // Ascending area, so any possible parent j sits before i.
        var ordered = unique.OrderBy(k => Area(k.C.Rect)).ToList();
        int n = ordered.Count;
        if (n == 0) return [];
        // Each candidate's best link score, and the next inner one to frame.
        var score = new double[n]; var parent = new int[n];
        int tol = (int)Math.Round(6 * scale);
        for (int i = 0; i < n; i++)
        {
            // System links get a small fixed score. Others pay LinkCost. Example: centered 0.8 on
            // a Card is 0.76 - 0.5 = 0.26. Anything scoring under 0.5 goes negative and is never
            // linked into.
            var own = IsSystem(ordered[i].C.Source) ? 0.1 : ordered[i].Score - LinkCost;
            score[i] = own;
            parent[i] = -1;
            for (int j = 0; j < i; j++)
                if (Contains(ordered[i].C.Rect, ordered[j].C.Rect, tol)
                    && Area(ordered[j].C.Rect) < Area(ordered[i].C.Rect)
                    && score[j] > 0 && own + score[j] > score[i])
                { score[i] = own + score[j]; parent[i] = j; }
        }
        var chain = new List<RegionCandidate>();
        // The walk starts from the largest candidate, which is always included, and follows
        // parents inward. Reversing then puts the innermost first.
        for (int i = n - 1; i >= 0; i = parent[i]) chain.Add(ordered[i].C);
        chain.Reverse();
        return chain;
    }

    /// <summary>Area a candidate frames: width * height.</summary>
    public static long Area(Int32Rect r) => (long)r.Width * r.Height;

    /// <summary>Returns the intersection of <paramref name="a"/> and <paramref name="b"/>, or <c>null</c> if disjoint.</summary>
    public static Int32Rect? Intersect(Int32Rect a, Int32Rect b)
    {
        int l = Math.Max(a.X, b.X), t = Math.Max(a.Y, b.Y);
        int r = Math.Min(a.X + a.Width, b.X + b.Width), bo = Math.Min(a.Y + a.Height, b.Y + b.Height);
        // Rects that only touch count as disjoint.
        return r <= l || bo <= t ? null : new Int32Rect(l, t, r - l, bo - t);
    }

    private static double IoU(Int32Rect a, Int32Rect b)
    {
        if (Intersect(a, b) is not { } i) return 0;
        double inter = Area(i);
        return inter / (Area(a) + Area(b) - inter);
    }

    private static int SharedEdges(Int32Rect a, Int32Rect b, double tol)
    {
        int n = 0;
        if (Math.Abs(a.X - b.X) <= tol) n++;
        if (Math.Abs(a.Y - b.Y) <= tol) n++;
        if (Math.Abs(a.X + a.Width - b.X - b.Width) <= tol) n++;
        if (Math.Abs(a.Y + a.Height - b.Y - b.Height) <= tol) n++;
        return n;
    }

    /// <summary>
    /// The inner rect may overhang each side by up to tol.
    /// </summary>
    private static bool Contains(Int32Rect outer, Int32Rect inner, int tol) =>
        inner.X >= outer.X - tol && inner.Y >= outer.Y - tol &&
        inner.X + inner.Width <= outer.X + outer.Width + tol &&
        inner.Y + inner.Height <= outer.Y + outer.Height + tol;
}
