using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace ScreenshotTool.Services;

/// <summary>
/// Picks a side to place a window around a target rect.
/// </summary>
public static class RegionPlacement
{
    /// <summary>Where the window sits relative to its target: left of, right, above, or below it.</summary>
    public enum Side { Left, Right, Top, Bottom }

    /// <summary>Largest ink fraction a follow-ink candidate may cover of itself (inclusive: the max, 0.35, counts).</summary>
    public const double FollowInk = 0.35;

    /// <summary>
    /// Chooses the side that yields the least covered-by-obstacle + off-canvas area, tie-broken by order: <paramref name="preferred"/>,
    /// its opposite, then the rest. A candidate with zero width or height is hard-rejected.
    /// </summary>
    public static Side Choose(Func<Side, Rect> candidate, Rect canvas,
        IEnumerable<Rect> obstacles, Side preferred)
    {
        // The preferred side's opposite comes second. Bottom maps to Top through the default arm.
        var order = new List<Side> { preferred,
            preferred switch { Side.Left => Side.Right, Side.Right => Side.Left,
                               Side.Top => Side.Bottom, _ => Side.Top } };
        foreach (var s in new[] { Side.Bottom, Side.Top, Side.Right, Side.Left })
            if (!order.Contains(s)) order.Add(s);
        var blockers = obstacles.ToList();
        // If every candidate is rejected, the preferred side is returned.
        var best = preferred;
        double bestScore = double.MaxValue;
        for (int i = 0; i < order.Count; i++)
        {
            var r = candidate(order[i]);
            if (r.IsEmpty || r.Width <= 0 || r.Height <= 0) continue;
            double area = r.Width * r.Height;
            var inside = Rect.Intersect(r, canvas);
            double onCanvas = inside.IsEmpty ? 0 : inside.Width * inside.Height;
            double covered = 0;
            foreach (var o in blockers)
            {
                var ix = Rect.Intersect(r, o);
                if (!ix.IsEmpty) covered += ix.Width * ix.Height;
            }
            // Off-canvas area costs double. The i * 1% of area term makes earlier sides win
            // near-ties. Example: area 10000 at index 2 adds 200. The strict < keeps the earlier
            // side on an exact tie.
            double score = (area - onCanvas) * 2 + covered + i * area * 0.01;
            if (score < bestScore) { bestScore = score; best = order[i]; }
        }
        return best;
    }

    /// <summary>
    /// Picks a candidate by off-canvas area (doubled) + covered + extra(label) + ink + avoid*50. When <paramref name="follows"/>
    /// is given, the clean candidate with the lowest positive rank wins; otherwise <paramref name="asymmetry"/> breaks near-ties.
    /// A candidate with zero width or height is hard-rejected.
    /// </summary>
    public static T ChooseBest<T>(IReadOnlyList<(T Label, Rect Rect)> candidates,
        Rect canvas, IEnumerable<Rect> obstacles, Func<Rect, double> ink,
        Func<T, double>? extra = null, IEnumerable<Rect>? avoid = null,
        Func<T, double>? asymmetry = null, double tolerance = 0.05,
        Func<T, int>? follows = null, double followInk = FollowInk,
        bool followMayGrow = false)
    {
        var blockers = obstacles.ToList();
        var away = avoid?.ToList() ?? [];
        // Needs at least one candidate. If every candidate is rejected, the first label is
        // returned.
        var best = candidates[0].Label;
        double bestScore = double.MaxValue;
        var score = new double[candidates.Count];
        var covers = new double[candidates.Count];
        double minCovered = 0;
        var follow = new bool[candidates.Count];
        // MaxValue marks a rejected candidate in the later passes.
        Array.Fill(score, double.MaxValue);
        for (int i = 0; i < candidates.Count; i++)
        {
            var (label, r) = candidates[i];
            if (r.IsEmpty || r.Width <= 0 || r.Height <= 0) continue;
            double area = r.Width * r.Height;
            var inside = Rect.Intersect(r, canvas);
            double onCanvas = inside.IsEmpty ? 0 : inside.Width * inside.Height;
            double covered = 0;
            foreach (var o in blockers)
            {
                var ix = Rect.Intersect(r, o);
                if (!ix.IsEmpty) covered += ix.Width * ix.Height;
            }
            double inked = ink != null ? ink(r) : 0;
            // Extra is added before onContent, so it counts as covered content and blocks
            // following.
            covered += extra != null ? extra(label) : 0;
            // What sits on what the window would *cover*, before the avoid penalty.
            double onContent = covered;
            foreach (var a in away)
            {
                var ix = Rect.Intersect(r, a);
                // Avoid areas weigh 50 times a normal obstacle.
                if (!ix.IsEmpty) covered += 50 * ix.Width * ix.Height;
            }
            double s = (area - onCanvas) * 2 + covered + inked + i * area * 0.0005;
            score[i] = s;
            covers[i] = covered;
            // Eligible to follow: fully on canvas unless growth is allowed, covering nothing, and
            // with ink at or under followInk of its own area.
            follow[i] = (followMayGrow || onCanvas >= area - 1e-6) && onContent <= 1e-6 && inked <= followInk * area;
            if (s < bestScore) { minCovered = covered; bestScore = s; best = label; }
        }
        if (follows != null && bestScore != double.MaxValue)
        {
            T pick = best;
            int zone = int.MaxValue;
            double z = double.MaxValue;
            for (int i = 0; i < candidates.Count; i++)
                if (follow[i])
                {
                    int f = follows(candidates[i].Label);
                    // Ranks of zero or below never follow. Among equal ranks, the lower score
                    // wins.
                    if (f > 0 && (f < zone || (f == zone && score[i] < z))) { zone = f; z = score[i]; pick = candidates[i].Label; }
                }
            // With no eligible follower, selection falls through to the asymmetry pass.
            if (zone != int.MaxValue) return pick;
        }
        if (asymmetry == null || bestScore == double.MaxValue) return best;
        // Among candidates covering no more than the pick and scoring within tolerance of it (scaled by the candidate's
        // area), take the least asymmetric one, the lower score on a tie.
        double nearly = double.MaxValue; double minGap = double.MaxValue;
        for (int i = 0; i < candidates.Count; i++)
        {
            var r = candidates[i].Rect;
            // Tolerance scales with the candidate's area. Example: 0.05 on a 100x40 rect allows
            // 200 over the best score.
            if (score[i] == double.MaxValue || covers[i] > minCovered + 1e-6 || score[i] > bestScore + tolerance * r.Width * r.Height) continue;
            double a = asymmetry(candidates[i].Label);
            if (a < nearly - 1e-9 || (Math.Abs(a - nearly) <= 1e-9 && score[i] < minGap)) { nearly = a; minGap = score[i]; best = candidates[i].Label; }
        }
        return best;
    }
}
