/*
 * Draws a catapult preview in a fixed transparent overlay centred on the stone. The constructor
 * works out the geometry once from the stone's bounds and the target vector: the unit aim
 * direction, the sideways fork offset and the window's screen origin. Each Update call then lays
 * out the canvas again in window coordinates, where the stone is always at (Radius, Radius). Both
 * bands run from the fork points to the pouch, the pouch image follows the hand, the dashed aim
 * line grows when armed, and the label is kept inside the work area.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using ScreenshotTool.Services;
using Color = System.Windows.Media.Color;
using FlowDirection = System.Windows.FlowDirection;
using Image = System.Windows.Controls.Image;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace ScreenshotTool.Views;

/// <summary>
/// The live catapult: a transparent, click-through window, 2×Radius square around the stone,
/// that draws two rubber bands from the stone to the screenshot pouch, a dashed aiming line
/// and a hint label. The caller feeds it the hand position through <see cref="Update"/>.
/// </summary>
public sealed class SlingPullWindow : Window
{
    private const double Radius = 380;        // the window is 2×Radius square around the stone
    private readonly Point _stoneCenter;      // the stone's centre, relative to its top-left
    /// <summary>
    /// Perpendicular to _toward and half the stone's shorter side long; the two band anchors sit at
    /// the stone centre plus and minus this vector.
    /// </summary>
    private readonly Vector _forkSide;
    private readonly Vector _toward;
    private readonly double _screenLeft, _screenTop;

    private readonly Line _bandA = MakeBand(), _bandB = MakeBand(), _aim = new()
    {
        StrokeThickness = 2, StrokeDashArray = [3, 3], Stroke = new SolidColorBrush(Color.FromRgb(0xFF, 0x8B, 0x1F)),
    };
    private readonly Image _pouch;
    private readonly Border _label;
    private readonly TextBlock _labelText;

    public string LabelText => _labelText.Text;
    public bool Armed { get; private set; }

    private static Line MakeBand() => new() { StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };

    public SlingPullWindow(System.Windows.Media.Imaging.BitmapSource image, double stoneLeft, double stoneTop,
        Size stoneSize, Vector toTarget)
    {
        _stoneCenter = new(stoneSize.Width / 2, stoneSize.Height / 2);
        // Normalised aim direction; a zero-length target vector falls back to (0, -1), straight up
        // in screen coordinates, so the division never divides by zero.
        _toward = toTarget.Length > 0 ? toTarget / toTarget.Length : new Vector(0, -1);
        // Rotating (x, y) to (-y, x) gives the perpendicular: for an upward aim (0, -1) this is
        // (1, 0), so a 40×40 stone forks 20 pixels to each side.
        _forkSide = new Vector(-_toward.Y, _toward.X) * (Math.Min(stoneSize.Width, stoneSize.Height) / 2);
        // Puts the stone centre at the window's middle: a stone at left 100 and 40 wide has centre
        // 120, giving window left 120 - 380 = -260.
        _screenLeft = stoneLeft + _stoneCenter.X - Radius;
        _screenTop = stoneTop + _stoneCenter.Y - Radius;

        // Scales the longer side down to 72 but never up: 1440×900 gives fit 0.05 and a 72×45
        // pouch, and each side is then floored at 16.
        var fit = Math.Min(1, 72.0 / Math.Max(image.PixelWidth, image.PixelHeight));
        _pouch = new Image
        {
            Source = image, Width = Math.Max(16, image.PixelWidth * fit), Height = Math.Max(16, image.PixelHeight * fit),
            Stretch = Stretch.Uniform, Opacity = 0.9
        };
        _labelText = new TextBlock
        {
            Foreground = System.Windows.Media.Brushes.White,
            FontSize = 13, FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap, MaxWidth = 260, TextAlignment = TextAlignment.Center,
        };
        _label = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0xEE, 0x1B, 0x1D, 0x24)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0x8B, 0x1F)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(10, 5, 10, 5),
            Child = _labelText,
            FlowDirection = L.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight
        };

        var canvas = new Canvas { Width = Radius * 2, Height = Radius * 2 };
        canvas.Children.Add(_aim);
        canvas.Children.Add(_pouch);
        canvas.Children.Add(_bandA);
        canvas.Children.Add(_bandB);
        canvas.Children.Add(_label);
        Content = canvas;

        Title = L.T("stone.Tip");
        WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true; Background = System.Windows.Media.Brushes.Transparent;
        ShowInTaskbar = false; ShowActivated = false; Topmost = true; Focusable = false; IsHitTestVisible = false;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = _screenLeft; Top = _screenTop;
        Width = Height = Radius * 2;

        // The extended styles need the window handle, which exists from SourceInitialized on.
        SourceInitialized += (_, _) => FloatingWindowStyle.Apply(this, clickThrough: true);
    }

    /// <summary>One pull-follow tick: where the hand is relative to the stone's top-left,
    /// the armed state, and the label text.</summary>
    public void Update(Point hand, bool armed, string label)
    {
        Armed = armed;

        _labelText.Text = label;

        var stone = new Point(Radius, Radius);               // the stone at the window's centre
        // hand is relative to the stone's top-left, so subtracting the centre gives the pull
        // offset, which is then applied from the window centre.
        var pouch = stone + (hand - _stoneCenter);           // the pouch follows the hand
        var length = (pouch - stone).Length;
        var colour = armed ? new SolidColorBrush(Color.FromRgb(0xFF, 0x8B, 0x1F)) : new SolidColorBrush(Color.FromArgb(192, 176, 176, 176));

        foreach (var (band, side) in new[] { (_bandA, 1), (_bandB, -1) })
        {
            var start = stone + _forkSide * side;
            band.X1 = start.X; band.Y1 = start.Y;
            band.X2 = pouch.X; band.Y2 = pouch.Y;
            band.Stroke = colour;
            // Bands thin as the pull lengthens: 5 at rest, 3 at 140 pixels, and the floor of 2
            // from 210 pixels on.
            band.StrokeThickness = Math.Max(2, 5 - length / 70);
        }
        Canvas.SetLeft(_pouch, pouch.X - _pouch.Width / 2);
        Canvas.SetTop(_pouch, pouch.Y - _pouch.Height / 2);

        var aimEnd = stone + _toward * (armed ? 130 : 90);
        _aim.X1 = stone.X; _aim.Y1 = stone.Y; _aim.X2 = aimEnd.X; _aim.Y2 = aimEnd.Y;
        _aim.Opacity = armed ? 1 : 0.4;

        // The label is measured here because the layout pass has not yet run for the new text, so
        // DesiredSize would be stale.
        _label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var size = _label.DesiredSize;
        var work = SystemParameters.WorkArea;
        // Keeps the label 4 pixels inside the work area, converted to canvas coordinates by
        // subtracting the window origin. The Math.Max keeps the upper bound at or above the lower
        // one, as Math.Clamp requires, so a label wider than the work area is pinned to its left
        // edge.
        var labelLeft = Math.Clamp(aimEnd.X - size.Width / 2, work.Left + 4 - _screenLeft, Math.Max(work.Left + 4 - _screenLeft, work.Right - 4 - size.Width - _screenLeft));
        var labelTop = Math.Clamp(aimEnd.Y - size.Height - 4, work.Top + 4 - _screenTop, Math.Max(work.Top + 4 - _screenTop, work.Bottom - 4 - size.Height - _screenTop));
        Canvas.SetLeft(_label, labelLeft);
        Canvas.SetTop(_label, labelTop);
    }
}
