using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using ScreenshotTool.Services;
using ScreenshotTool.Services.Imaging;
using WinCanvas = System.Windows.Controls.Canvas;

namespace ScreenshotTool.Views
{
    /// <summary>
    /// Full-virtual-screen picker overlay: while shown, a swatch with the hex value of the pixel
    /// under the cursor follows the mouse, and the next click samples that screen pixel via
    /// <see cref="ScreenPixel.GetColorAt"/>. Escape, or a failed cursor read on click, cancels
    /// with no sample. <see cref="PickedColor"/> is set when <c>DialogResult</c> is true.
    /// </summary>
    public partial class EyedropperOverlay : Window
    {
        // Cursor position in device pixels, read directly for the screen sample.
        [StructLayout(LayoutKind.Sequential)]
        private struct POINT { public int X, Y; }

        /// <summary>
        /// GetCursorPos gives the cursor in screen coordinates, the same space
        /// ScreenPixel.GetColorAt is called with here, rather than the window-relative DIP position
        /// that mouse events report.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(out POINT pt);

        public Color? PickedColor { get; private set; }

        public EyedropperOverlay()
        {
            InitializeComponent();
            Title = L.T("color.PickTitle");
            HintText.Text = L.T("eyedropper.Instruction");
            HintText.FlowDirection = L.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            ScreenPlacement.KeepOn(this, ScreenPlacement.VirtualScreen);
            Loaded += OnLoaded;
            // The badge is centred once laid out; re-centre if the host resizes.
            SizeChanged += (_, _) => PlaceHint();
            MouseMove += OnMouseMove;
            MouseLeftButtonDown += OnMouseDown;
            KeyDown += OnKeyDown;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            PlaceHint();
            // Takes keyboard focus on load so Escape reaches OnKeyDown without a click first, and
            // a click would end the pick.
            Focus();
        }

        /// <summary>
        /// Centres the hint badge horizontally over the work area of the monitor under the cursor,
        /// just below that work area's top edge.
        /// </summary>
        private void PlaceHint()
        {
            if (PresentationSource.FromVisual(this) == null) return;   // not realized yet — retried on Loaded/SizeChanged

            // Forces a layout pass so the badge's ActualWidth is measured; on the first pass it
            // would be 0 and the badge's left edge, not its centre, would sit at the midpoint.
            HintBadge.UpdateLayout();
            const int Gap = 40;           // distance below the work area's top edge

            // Anchor to the cursor's monitor work area, not the union of all monitors.
            var (cx, cy) = ScreenPlacement.Cursor();
            var area = ScreenPlacement.WorkAreaAt(cx, cy);
            // PointFromScreen needs the presentation source checked above; it maps the work area's
            // top-centre into this window's coordinates.
            var top = PointFromScreen(new Point(area.X + area.Width / 2d, area.Y));
            WinCanvas.SetLeft(HintBadge, top.X - HintBadge.ActualWidth / 2d);
            WinCanvas.SetTop(HintBadge, top.Y + Gap);
        }

        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (!GetCursorPos(out var pt)) return;                     // cursor read failed — skip this update
            var picked = ScreenPixel.GetColorAt(pt.X, pt.Y);
            var brush = new SolidColorBrush(picked);
            // A new brush is made on every move; freezing it makes it read-only, so WPF tracks no
            // changes on it.
            brush.Freeze();
            ColorPreview.Background = brush;
            HexLabel.Text = $"#{picked.R:X2}{picked.G:X2}{picked.B:X2}";
            var pos = e.GetPosition(HostCanvas);
            // Offset 18 from the pointer and clamp so a 170 x 56 swatch stays inside the window:
            // at width 1920 and x 1850, left = min(1868, 1750) = 1750.
            WinCanvas.SetLeft(ColorPreview, Math.Min(pos.X + 18, ActualWidth - 170));
            WinCanvas.SetTop(ColorPreview, Math.Min(pos.Y + 18, ActualHeight - 56));
            // Perceived-luminance (Rec. 601) threshold: dark text over a bright swatch, light over dark.
            double luminance = picked.R * 0.299 + picked.G * 0.587 + picked.B * 0.114;
            // Example: yellow (255, 255, 0) gives 225.9 and black text, while blue (0, 0, 255)
            // gives 29.1 and white text.
            HexLabel.Foreground = luminance > 140 ? System.Windows.Media.Brushes.Black : System.Windows.Media.Brushes.White;
        }

        private void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!GetCursorPos(out var pt))
            {
                // Cursor read failed — don't sample an arbitrary pixel; just cancel (the caller keeps the previous color).
                DialogResult = false;
                Close();
                return;
            }
            // Samples again at click time rather than reusing the preview, so a click with no
            // prior move still picks the pixel under the cursor.
            PickedColor = ScreenPixel.GetColorAt(pt.X, pt.Y);
            DialogResult = true;
            Close();
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape) { DialogResult = false; Close(); }
        }
    }
}
