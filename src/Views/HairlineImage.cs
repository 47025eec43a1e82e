using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ScreenshotTool.Views
{
    /// <summary>
    /// An <see cref="Image"/> that draws a 1-DIP translucent black hairline around its own
    /// rendered area, as part of its own rendering.
    /// </summary>
    public class HairlineImage : Image
    {
        // Shared, frozen pen: black at 56/255 opacity, 1 DIP wide.
        private static readonly Pen Hairline = CreatePen();

        private static Pen CreatePen()
        {
            // Frozen so one pen can be shared by every instance and used from any thread.
            var p = new Pen(new SolidColorBrush(Color.FromArgb(56, 0, 0, 0)), 1d);
            p.Freeze();
            return p;
        }

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            // Below 1 DIP the inset rectangle's size would be negative, which Rect rejects; 2 also
            // skips near-invisible elements.
            if (Source == null || RenderSize.Width < 2 || RenderSize.Height < 2)
                return;
            // Inset by half the stroke width so the whole line stays inside the element.
            dc.DrawRectangle(
                null, Hairline, new Rect(0.5, 0.5, RenderSize.Width - 1, RenderSize.Height - 1));
        }
    }
}
