using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using ScreenshotTool.Services;

namespace ScreenshotTool.Drawing
{
    /// <summary>A thin blinking insertion bar placed at the end of the text inside a TextBlock.
    ///
    /// The bar is a child of the host panel and is positioned with Canvas.Left / Canvas.Top in
    /// host coordinates, following the host's layout passes while it is wanted.</summary>
    public sealed class TypingCaret
    {
        private readonly Panel _host;
        private readonly TextBlock _text;
        private readonly Func<bool> _isEditing;

        private bool _wanted, _suppressed;
        private readonly Rectangle _bar = new() { Width = 1.5, IsHitTestVisible = false };

        /// <summary>Floor for the bar's height so an empty box still shows it.</summary>
        const double MIN_HEIGHT = 8;

        /// <summary>
        /// isEditing is polled on every refresh, and while it returns true the bar stays out of the
        /// host.
        /// </summary>
        public TypingCaret(Panel host, TextBlock text, Func<bool> isEditing)
        {
            _host = host;
            _text = text;
            _isEditing = isEditing;

            // ZIndex 20 draws the bar over host children that have a lower ZIndex.
            Panel.SetZIndex(_bar, 20);

            // Blink: fully visible for 530ms, hidden for 530ms, forever. Discrete key frames so
            // the bar switches instead of fading; BeginAnimation replaces any earlier animation.
            var kf = new DoubleAnimationUsingKeyFrames { RepeatBehavior = RepeatBehavior.Forever,
                Duration = TimeSpan.FromMilliseconds(530 + 530) };
            kf.KeyFrames.Add(new DiscreteDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            kf.KeyFrames.Add(new DiscreteDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(530))));
            _bar.BeginAnimation(UIElement.OpacityProperty, kf);
        }

        public bool Shown => _host.Children.Contains(_bar);

        /// <summary>Where the bar's top-left corner sits, in host coordinates. NaN until the bar
        /// has been placed.</summary>
        public Point Position => new(Canvas.GetLeft(_bar), Canvas.GetTop(_bar));

        public void Set(bool on)
        {
            // This guard keeps OnLayout subscribed at most once; a repeated += would add a second
            // handler.
            if (_wanted == on) return;
            _wanted = on;

            // Follow the host's layout passes while wanted; Place() only writes on a real change.
            if (on) _host.LayoutUpdated += OnLayout;
            else _host.LayoutUpdated -= OnLayout;

            Refresh();
        }

        /// <summary>Hide the bar now. The returned action lifts the suppression and shows it
        /// again. Returns null when the bar isn't shown.</summary>
        public Action Suppress()
        {
            // While suppressed, Shown is false, so a second call returns null. The returned action
            // goes through Refresh, so the bar only returns if it is still wanted and the text is
            // visible.
            if (!Shown) return null;
            _suppressed = true;
            Refresh();
            return () =>
            {
                _suppressed = false;
                Refresh();
            };
        }

        void OnLayout(object sender, EventArgs e) => Refresh();

        void Refresh()
        {
            // Hiding means detaching the bar from the host, so Shown always reflects whether it is
            // on screen.
            if (!_wanted || _suppressed || _isEditing() || !_text.IsVisible) { if (Shown) _host.Children.Remove(_bar); return; }
            // A failed Place, including a caught exception, detaches the bar. The LayoutUpdated
            // subscription retries on later passes while the bar is wanted.
            if (!Place()) { if (Shown) _host.Children.Remove(_bar); return; }   // not connected yet — try again on the next layout pass
            if (!Shown) _host.Children.Add(_bar);
        }

        bool Place()
        {
            try
            {
                // Height: the real character box at the end of the text when there is one.
                double fs = _text.FontSize;
                // This rect is in the TextBlock's own coordinates. The fallback below covers an
                // empty, unbounded or zero-height rect.
                var ce = _text.ContentEnd.GetCharacterRect(LogicalDirection.Backward);
                Point tl; double h;
                if (ce.IsEmpty || double.IsInfinity(ce.Height) || ce.Height <= 0)
                {
                    // No character rect: put the bar at the start edge — the right edge for
                    // right-to-left text — with a height derived from the font size.
                    tl = new Point(_text.FlowDirection == FlowDirection.RightToLeft ? _text.ActualWidth : 0.0, 0.0);
                    // For example, FontSize 20 gives a 24-high bar, before the MIN_HEIGHT floor.
                    h = fs * 1.2;
                }
                else
                {
                    tl = ce.TopLeft;
                    h = ce.Height;
                }

                // TranslatePoint needs the text and host in one visual tree, so it only runs once
                // the text is inside the host.
                if (!_text.IsDescendantOf(_host)) return false;   // not connected to the host yet
                var p = _text.TranslatePoint(tl, _host);

                double barH = Math.Max(MIN_HEIGHT, h);
                // The bar grows with the font: 1.5 up to FontSize 21, and 3 at FontSize 42.
                double barW = Math.Max(1.5, fs / 14);
                double newLeft = p.X;

                // Write only on a meaningful change.
                if (Math.Abs(Canvas.GetLeft(_bar) - newLeft) > 0.1 || double.IsNaN(Canvas.GetLeft(_bar)))
                    Canvas.SetLeft(_bar, newLeft);
                if (Math.Abs(Canvas.GetTop(_bar) - p.Y) > 0.1 || double.IsNaN(Canvas.GetTop(_bar)))
                    Canvas.SetTop(_bar, p.Y);
                // Unset Canvas.Left, Canvas.Top and Height read as NaN, and a NaN difference never
                // exceeds 0.1, hence the explicit NaN tests. Skipping unchanged writes keeps this
                // per-layout-pass handler from invalidating layout again.
                if (Math.Abs(_bar.Height - barH) > 0.1 || double.IsNaN(_bar.Height))
                    _bar.Height = barH;
                // Width starts at 1.5, never NaN, so no NaN test is needed.
                if (Math.Abs(_bar.Width - barW) > 0.1)
                    _bar.Width = barW;
                if (_bar.Fill != _text.Foreground)
                    _bar.Fill = _text.Foreground;   // same brush as the glyphs
                return true;
            }
            catch (Exception ex)
            {
                // The exception is logged and treated as a failed placement, so the bar is removed
                // rather than left at a stale spot.
                ErrorLog.LogException(ex, "TypingCaret.Place");
                return false;
            }
        }

    }
}
