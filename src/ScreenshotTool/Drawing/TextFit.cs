using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace ScreenshotTool.Drawing
{
    /// <summary>
    /// Shared sizing math for text on the canvas.
    ///
    ///   Fit    — the largest size at which the text fits its box. With a height (maxHeight > 0)
    ///            the text wraps at maxWidth and must fit the height; without one it must fit
    ///            the width on a single line.
    ///   ShrinkToWidth — the largest size, up to a ceiling, at which every word fits the wrap
    ///            width on its own.
    ///
    /// Sizes snap DOWN to halves.
    /// </summary>
    internal static class TextFit
    {
        public const double MinSize = 6;
        public const double MaxSize = 400;

        /// <summary>
        /// Returns the largest half-step size in [MinSize, MaxSize] that fits. Empty text keeps the
        /// current FontSize.
        /// </summary>
        public static double Fit(TextBlock tb, double maxWidth, double maxHeight)
        {
            if (string.IsNullOrEmpty(tb.Text)) return tb.FontSize;

            maxWidth = Math.Max(1, maxWidth);
            bool twoD = maxHeight > 0;

            var typeface = new Typeface(tb.FontFamily, tb.FontStyle, tb.FontWeight, tb.FontStretch);
            string txt = tb.Text;
            var culture = CultureInfo.CurrentUICulture;
            var flow = tb.FlowDirection;

            bool Fits(double size)
            {
                var f = new FormattedText(txt, culture, flow, typeface, size, Brushes.Black, 1.0);
                if (twoD)
                {
                    f.MaxTextWidth = maxWidth;
                    f.Trimming = TextTrimming.None;
                    // Half a pixel of slack, so measurement rounding does not reject a size that
                    // visibly fits.
                    return f.Height <= maxHeight + 0.5;
                }
                return f.WidthIncludingTrailingWhitespace <= maxWidth + 0.5;
            }

            // Text that overflows even at MinSize still gets MinSize, so the result never drops
            // below the floor.
            if (!Fits(MinSize)) return MinSize;   // nothing to give back
            if (Fits(MaxSize)) return MaxSize;    // nothing to take away

            double lo = MinSize, hi = MaxSize;
            // Invariant: lo fits and hi does not, so returning lo is always a fitting size. With
            // lo 10 and hi 11 the midpoint is 10.5.
            while (hi - lo > 0.5)
            {
                double m = Math.Floor((lo + hi) / 2 * 2) / 2;   // snap DOWN to halves
                if (m <= lo || m >= hi) break;
                if (Fits(m)) lo = m; else hi = m;
            }
            return lo;
        }

        public static double ShrinkToWidth(TextBlock tb, double maxWidth, double maxSize)
        {
            // Whitespace-only text returns maxSize as given, without the MinSize floor applied
            // below.
            if (string.IsNullOrWhiteSpace(tb.Text)) return maxSize;

            maxWidth = Math.Max(1, maxWidth);
            var typeface = new Typeface(tb.FontFamily, tb.FontStyle, tb.FontWeight, tb.FontStretch);
            var culture = CultureInfo.CurrentUICulture;
            var flow = tb.FlowDirection;

            // Width is the only axis: wrapping never breaks within a word, so each word must fit on its own.
            var words = tb.Text.Split(null as char[], StringSplitOptions.RemoveEmptyEntries);

            bool Fits(double size)
            {
                foreach (var word in words)
                    if (new FormattedText(word, culture, flow, typeface, size, Brushes.Black, 1.0)
                            .WidthIncludingTrailingWhitespace > maxWidth + 0.5)
                        return false;
                return true;
            }

            // A ceiling below MinSize is raised to MinSize. The ceiling need not be a half step:
            // with lo 13 and hi 13.8 the midpoint snaps to 13, and the guard ends the search.
            double hi = Math.Max(MinSize, maxSize);
            if (Fits(hi)) return hi;
            double lo = MinSize;
            if (!Fits(lo)) return lo;   // even the smallest size overflows — nothing more to give

            while (hi - lo > 0.5)
            {
                double m = Math.Floor((lo + hi) / 2 * 2) / 2;   // snap DOWN to halves
                if (m <= lo || m >= hi) break;
                if (Fits(m)) lo = m; else hi = m;
            }
            return lo;
        }
    }
}
