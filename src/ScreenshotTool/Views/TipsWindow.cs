/*
 * Builds a fixed-width, non-resizable dialog that pages through tip cards, each with a title, a
 * body, a labelled "why" paragraph and a drawn picture. The constructor picks the cards with
 * CardsFor, lays out the controls, wires the buttons and arrow keys, and shows the first card
 * through Go. Go is the only place that sets Index and the card-dependent text. Once the window
 * has loaded, FitTextHeight measures every card's text at the real width and sets minimum heights,
 * so the layout stays still while paging. Each picture comes from a Scenes method, called anew
 * every time its card is shown, which draws on a fixed 512 by 170 canvas that a Viewbox scales
 * into the picture frame.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using ScreenshotTool.Services;
using ScreenshotTool.Services.Imaging;
using Controls = System.Windows.Controls;

namespace ScreenshotTool.Views;

/// <summary>
/// First-run tips: short cards explaining the things that trip people up
/// (scroll wheel, Ctrl+C and more). Every card carries a little scene of its
/// own, drawn with arrows, frames and key chips.
/// </summary>
public class TipsWindow : Window
{
    /// <summary>
    /// Holds the current scene. Its Height of 170 equals the scenes' canvas height H, and Go
    /// replaces its child with a new Viewbox on every call.
    /// </summary>
    private readonly Controls.Border _picture;
    /// <summary>
    /// _title, _body, _why and _count change with each card; _whyLabel is set once in the
    /// constructor.
    /// </summary>
    private readonly Controls.TextBlock _title, _body, _whyLabel, _why, _count;
    private readonly Controls.Button _prev, _next;
    /// <summary>
    /// Built once by CardsFor in the constructor and never changed afterwards, so its count (11 to
    /// 13) holds for the window's lifetime and is never zero.
    /// </summary>
    private readonly List<Card> _cards;

    /// <summary>
    /// Zero-based position of the shown card; only Go writes it, after clamping it into 0..Count-1.
    /// </summary>
    public int Index { get; private set; }

    public IReadOnlyList<Card> Cards => _cards;
    /// <summary>What the window is showing, exposed so tests can read it back.</summary>
    public string ShownTitle => _title.Text;
    public string ShownBody => _body.Text;
    public string ShownWhy => _why.Text;
    public Controls.Button PrevButton => _prev;
    public Controls.Button NextButton => _next;

    /// <summary>
    /// The two flags go straight to CardsFor and decide whether the DoubleClickText and OneClick
    /// cards are in the list.
    /// </summary>
    public TipsWindow(bool oneClickAvailable, bool doubleClickTextWorks)
    {
        _picture = new Controls.Border
        {
            CornerRadius = new CornerRadius(8),
            Padding      = new Thickness(0),
            Height       = 170,
            ClipToBounds = true,
        };
        _title = new Controls.TextBlock
        {
            FontSize = 17, FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 16, 0, 6),
        };
        _body = new Controls.TextBlock
        {
            FontSize = 13.5, TextWrapping = TextWrapping.Wrap, LineHeight = 20,
        };
        _whyLabel = new Controls.TextBlock
        {
            FontSize = 12.5, FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 12, 0, 2),
        };
        _why = new Controls.TextBlock
        {
            FontSize = 13, TextWrapping = TextWrapping.Wrap, LineHeight = 19, Opacity = 0.85,
        };
        _count = new Controls.TextBlock
        {
            FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center, Opacity = 0.75,
        };
        _prev = new Controls.Button { MinWidth = 100, Height = 32, Padding = new Thickness(12, 0, 12, 0) };
        // IsDefault makes Enter press this button, so Enter steps forward and closes the window on
        // the last card.
        _next = new Controls.Button
        {
            MinWidth = 100, Height = 32, Padding = new Thickness(12, 0, 12, 0),
            FontWeight = FontWeights.SemiBold, IsDefault = true,
        };

        // The list must exist before Go(0) and the key handler run, because both read _cards.
        _cards = CardsFor(oneClickAvailable, doubleClickTextWorks);

        Title   = L.T("tipsw.Title");
        Width   = 560;
        // The width is fixed and the height follows the stack, which is why FitTextHeight's
        // minimum heights keep the window from resizing between cards.
        SizeToContent      = SizeToContent.Height;
        ResizeMode         = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ShowInTaskbar      = false;
        // Mirrors the whole layout for right-to-left languages; the scene canvases set LeftToRight
        // on themselves so the drawings are not mirrored too.
        FlowDirection      = L.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        // Resource references track changes to these keys at run time instead of reading them
        // once.
        SetResourceReference(BackgroundProperty, "ChromeBackground");
        SetResourceReference(ForegroundProperty, "ChromeForeground");
        _picture.SetResourceReference(Controls.Border.BackgroundProperty, "ChromeHeaderBackground");

        _whyLabel.Text = L.T("tipsw.Why");
        _prev.Content = L.T("tipsw.Prev");
        // "Prev" follows reading direction, not spatial direction: in a
        // right-to-left language the previous tip is on the right.
        _prev.Click += (_, _) => Go(Index - 1);
        // On the last card the button closes the window instead of advancing; Go labels it Done
        // there, so the text matches what the click does.
        _next.Click += (_, _) => { if (Index >= _cards.Count - 1) Close(); else Go(Index + 1); };

        var stack = new Controls.StackPanel
        {
            Margin = new Thickness(24, 20, 24, 20),
        };
        stack.Children.Add(_picture);
        stack.Children.Add(_title);
        stack.Children.Add(_body);
        stack.Children.Add(_whyLabel);
        stack.Children.Add(_why);

        // Three columns: Prev stays in column 0 because a Grid child defaults to column 0, the
        // counter fills the star column and is centred, and Next sits in the right auto column.
        var nav = new Controls.Grid { Margin = new Thickness(0, 20, 0, 0) };
        nav.ColumnDefinitions.Add(new Controls.ColumnDefinition { Width = GridLength.Auto });
        nav.ColumnDefinitions.Add(new Controls.ColumnDefinition());
        nav.ColumnDefinitions.Add(new Controls.ColumnDefinition { Width = GridLength.Auto });
        Controls.Grid.SetColumn(_count, 1);
        Controls.Grid.SetColumn(_next, 2);
        nav.Children.Add(_prev);
        nav.Children.Add(_count);
        nav.Children.Add(_next);
        stack.Children.Add(nav);

        Content = stack;
        // PreviewKeyDown tunnels, so the window sees the arrows before a focused button does.
        // Forward on the last card and back on the first fall through unhandled, so the arrows
        // never close the window; only Escape and the Next/Done button do.
        PreviewKeyDown += (_, e) =>
        {
            // Under a right-to-left language the arrow keys swap meaning, matching the mirrored
            // button order.
            var back = L.IsRtl ? Key.Right : Key.Left;
            var forward = L.IsRtl ? Key.Left : Key.Right;
            if (e.Key == forward && Index < _cards.Count - 1) { Go(Index + 1); e.Handled = true; }
            else if (e.Key == back && Index > 0) { Go(Index - 1); e.Handled = true; }
            else if (e.Key == Key.Escape) { Close(); e.Handled = true; }
        };
        // ActualWidth is still 0 before the first layout pass, so the measuring waits until the
        // window has loaded.
        Loaded += (_, _) => FitTextHeight();

        // Fills in the first card's text and picture before the window is first shown.
        Go(0);
    }

    /// <summary>
    /// The double-click card needs both the user setting and TextRecognition.IsAvailable to be
    /// true; the one-click card depends on EditorCanvas.OneClickAvailable alone.
    /// </summary>
    public static TipsWindow ForThisComputer()
    {
        return new TipsWindow(EditorCanvas.OneClickAvailable,
            SettingsService.Current.CaptureDoubleClickText && TextRecognition.IsAvailable);
    }

    /// <summary>
    /// Size the text so every card is exactly as tall as the tallest one,
    /// measured in the current language. A quiet window: the buttons do not
    /// jump around while paging, and a longer line in one language cannot
    /// push that language's card out of shape.
    /// </summary>
    private void FitTextHeight()
    {
        // _body's width stands in for all three text blocks, which share the stack's single
        // column. The 100 floor keeps the probes from wrapping at a zero width if layout has not
        // yet given one.
        double width = Math.Max(100, _body.ActualWidth);

        // Copies the real block's font settings into a throwaway TextBlock for each card, measures
        // it at the fixed width with unlimited height, and keeps the largest result. For example,
        // heights of 38.2, 40.1 and 39.0 give 40.1, which rounds up to 41.
        double tallest(Controls.TextBlock block, Func<Card, string> text)
        {
            double height = 0;
            foreach (var card in _cards)
            {
                var probe = new Controls.TextBlock
                {
                    Text = text(card), FontSize = block.FontSize,
                    FontWeight = block.FontWeight, LineHeight = block.LineHeight,
                    TextWrapping = TextWrapping.Wrap, FontFamily = block.FontFamily,
                };
                probe.Measure(new Size(width, double.PositiveInfinity));
                height = Math.Max(height, probe.DesiredSize.Height);
            }
            // Rounding up to a whole unit keeps the minimum from ever falling below the measured
            // height.
            return Math.Ceiling(height);
        }

        // The resource keys are built with the same "tips.card.<Id>.<part>" pattern that Go uses.
        _title.MinHeight = tallest(_title, c => L.T("tips.card." + c.Id + ".Title"));
        _body.MinHeight = tallest(_body, c => L.T("tips.card." + c.Id + ".Body"));
        _why.MinHeight = tallest(_why, c => L.T("tips.card." + c.Id + ".Why"));
    }

    public void Go(int index)
    {
        // Out-of-range requests are pulled back rather than rejected. Prev on the first card asks
        // for -1 and gets 0, and anything past the end becomes the last index. Because the list is
        // never empty, Count-1 is at least 0.
        Index = Math.Clamp(index, 0, _cards.Count - 1);
        var card = _cards[Index];

        _title.Text = L.T("tips.card." + card.Id + ".Title");
        var body = L.T("tips.card." + card.Id + ".Body");
        // The card describes the default key; when the user picked another
        // capture hotkey, the text names that one instead.
        var hotkey = (SettingsService.Current.GlobalHotkey ?? "").Trim();
        // An empty value, "None" or "PrintScreen" (in any letter case) leaves the text as written.
        // With "Ctrl+Shift+S", every exact, case-sensitive occurrence of "Print Screen" in the
        // body becomes L.KeyName("Ctrl+Shift+S"). A body without that phrase is unchanged.
        if (hotkey.Length > 0 && !hotkey.Equals("None", StringComparison.OrdinalIgnoreCase)
            && !hotkey.Equals("PrintScreen", StringComparison.OrdinalIgnoreCase))
        {
            body = body.Replace("Print Screen", L.KeyName(hotkey));
        }
        _body.Text = body;
        _why.Text = L.T("tips.card." + card.Id + ".Why");
        // The counter is one-based: the third of 12 cards passes 3 and 12 to the format string.
        _count.Text = string.Format(L.T("tipsw.Count"), Index + 1, _cards.Count);
        // Only Prev is ever disabled; Next stays enabled on the last card because it then acts as
        // Done.
        _prev.IsEnabled = Index > 0;
        _next.Content = L.T(Index >= _cards.Count - 1 ? "tipsw.Done" : "tipsw.Next");

        // All text is set before drawing, so a failing Draw still leaves the current card's words
        // on screen.
        try
        {
            // Draw builds a fresh canvas on every visit. Uniform stretch scales the 512 by 170
            // canvas to fit the frame without distorting it.
            _picture.Child = new Controls.Viewbox
            {
                Stretch = System.Windows.Media.Stretch.Uniform,
                Child = card.Draw(),
            };
        }
        catch (Exception ex)
        {
            // A broken little drawing must not throw the window away.
            ErrorLog.LogException(ex, "Tips.Draw");
            // Clearing the child keeps the previous card's scene from showing under the new card's
            // text.
            _picture.Child = null;
        }
    }

    /// <summary>
    /// The order is fixed, and the optional cards slot in at set positions, so the list always has
    /// 11 cards plus one for each true flag. It is static, so the list can be built without
    /// creating a window.
    /// </summary>
    public static List<Card> CardsFor(bool oneClickAvailable, bool doubleClickTextWorks)
    {
        var cards = new List<Card>
        {
            new("Wheel", Scenes.Wheel),
            new("CtrlCopy", Scenes.CtrlCopy),
            new("SameArea", Scenes.SameArea),
        };
        if (doubleClickTextWorks) cards.Add(new("DoubleClickText", Scenes.DoubleClickText));
        cards.Add(new("SmartArrow", Scenes.SmartArrow));
        if (oneClickAvailable) cards.Add(new("OneClick", Scenes.OneClick));
        cards.Add(new("SmartFrame", Scenes.SmartFrame));
        cards.Add(new("SmartBlur", Scenes.SmartBlur));
        cards.Add(new("Shift", Scenes.Shift));
        cards.Add(new("Steps", Scenes.Steps));
        cards.Add(new("DragOut", Scenes.DragOut));
        cards.Add(new("Pin", Scenes.Pin));
        cards.Add(new("Shortcuts", Scenes.Shortcuts));
        return cards;
    }

    /// <summary>
    /// Id forms the text keys "tips.card.&lt;Id&gt;.Title", ".Body" and ".Why"; Draw returns a new
    /// canvas on each call.
    /// </summary>
    public sealed record Card(string Id, Func<Controls.Canvas> Draw);

    /// <summary>
    /// Small schematic scenes, drawn with simple vector shapes in red and a
    /// blue accent.
    /// </summary>
    public static class Scenes
    {
        /// <summary>
        /// Every scene draws in this 512 by 170 space. SameArea and DoubleClickText also use H
        /// directly as a coordinate or width of 170.
        /// </summary>
        private const double W = 512, H = 170;
        private static readonly System.Windows.Media.Color Red = System.Windows.Media.Color.FromRgb(0xE5, 0x39, 0x35);
        private static readonly System.Windows.Media.Color Paper = System.Windows.Media.Color.FromRgb(0xFA, 0xFA, 0xFA);
        private static readonly System.Windows.Media.Color LineGray = System.Windows.Media.Color.FromRgb(0xC9, 0xCE, 0xD6);
        private static readonly System.Windows.Media.Color BubbleBlue = System.Windows.Media.Color.FromRgb(0xD6, 0xE8, 0xFF);
        private static readonly System.Windows.Media.Color BubbleGray = System.Windows.Media.Color.FromRgb(0xEC, 0xEE, 0xF1);
        private static readonly System.Windows.Media.Color Accent = System.Windows.Media.Color.FromRgb(0x1E, 0x88, 0xE5);

        /// <summary>
        /// Every call makes a new brush and freezes it, so it becomes read-only and cannot be
        /// changed after it is handed to a shape.
        /// </summary>
        private static System.Windows.Media.SolidColorBrush B(System.Windows.Media.Color c)
        {
            var b = new System.Windows.Media.SolidColorBrush(c);
            b.Freeze();
            return b;
        }

        private static Controls.Canvas New()
        {
            // FlowDirection is inherited in WPF, so without this override the scene would mirror
            // inside a right-to-left window and its coordinates would run backwards.
            var canvas = new Controls.Canvas { Width = W, Height = H, FlowDirection = FlowDirection.LeftToRight };
            // The drawing is only a picture, so it takes no mouse input.
            canvas.IsHitTestVisible = false;
            // Nothing the art draws may spill a pixel outside the card.
            canvas.ClipToBounds = true;
            return canvas;
        }

        /// <summary>
        /// Places an element by its top-left corner, adds it to the canvas and returns it, so
        /// callers can still use the element.
        /// </summary>
        private static T At<T>(Controls.Canvas c, T e, double x, double y) where T : UIElement
        {
            Controls.Canvas.SetLeft(e, x);
            Controls.Canvas.SetTop(e, y);
            c.Children.Add(e);
            return e;
        }

        /// <summary>A little desktop window: title bar and, optionally, lines of text.</summary>
        private static void Window(Controls.Canvas c, Rect r, bool lines = true)
        {
            // Draws the window body, then a 16-high title bar with the same corner radius over its
            // top, then three dots 9 units apart starting 8 in from the left.
            At(c, new System.Windows.Shapes.Rectangle
            {
                Width = r.Width, Height = r.Height, RadiusX = 6, RadiusY = 6,
                Fill = B(Paper), Stroke = B(LineGray), StrokeThickness = 1,
            }, r.X, r.Y);
            At(c, new System.Windows.Shapes.Rectangle
            {
                Width = r.Width, Height = 16, RadiusX = 6, RadiusY = 6,
                Fill = B(System.Windows.Media.Color.FromRgb(0xE3, 0xE6, 0xEA)),
            }, r.X, r.Y);
            for (int i = 0; i < 3; i++)
                At(c, new System.Windows.Shapes.Ellipse { Width = 6, Height = 6, Fill = B(LineGray) },
                    r.X + 8 + i * 9, r.Y + 5);
            if (!lines) return;
            // Lines of unequal length are what a window full of text looks like.
            double[] lengths = { 0.70, 0.85, 0.55 };
            // The text lines start 28 below the window top and are 14 apart; their widths are 70,
            // 85 and 55 percent of the window width less 24.
            for (int i = 0; i < 3; i++)
                At(c, new System.Windows.Shapes.Rectangle
                {
                    Width = (r.Width - 24) * lengths[i], Height = 6, RadiusX = 3, RadiusY = 3,
                    Fill = B(LineGray),
                }, r.X + 12, r.Y + 28 + i * 14);
        }

        /// <summary>A chat bubble with two lines of text.</summary>
        private static Rect Bubble(Controls.Canvas c, double x, double y, double w, bool mine, double h = 30)
        {
            // The bubble's two text lines span 70 and 45 percent of its width, 9 and 18 below its
            // top; blue marks the user's own bubble and gray the others.
            At(c, new System.Windows.Shapes.Rectangle
            {
                Width = w, Height = h, RadiusX = 10, RadiusY = 10,
                Fill = B(mine ? BubbleBlue : BubbleGray),
            }, x, y);
            At(c, new System.Windows.Shapes.Rectangle
            {
                Width = w * 0.7, Height = 5, RadiusX = 2.5, RadiusY = 2.5, Fill = B(LineGray),
            }, x + 10, y + 9);
            At(c, new System.Windows.Shapes.Rectangle
            {
                Width = w * 0.45, Height = 5, RadiusX = 2.5, RadiusY = 2.5, Fill = B(LineGray),
            }, x + 10, y + 18);
            // The returned rectangle lets scenes aim arrows, frames and the cursor at the bubble.
            return new Rect(x, y, w, h);
        }

        /// <summary>A chat window: the target bubble with other bubbles above and below it.</summary>
        private static void Chat(Controls.Canvas c, Rect window, out Rect target)
        {
            // Everything is placed relative to the window. The target starts at 38 percent of the
            // width and spans 55 percent, ending 7 percent short of the right edge. For the Wheel
            // window (40,18,300,136), the target is (154,78,165,30). The third bubble appears only
            // when the window is taller than 110.
            Window(c, window, lines: false);
            Bubble(c, window.X + 12, window.Y + 24, window.Width * 0.5, mine: false);
            target = Bubble(c, window.X + window.Width * 0.38, window.Y + 60, window.Width * 0.55, mine: true);
            if (window.Height > 110) Bubble(c, window.X + 12, window.Y + 96, window.Width * 0.42, mine: false);
        }

        /// <summary>A real arrow (line + head) from one point to another.</summary>
        private static void Arrow(Controls.Canvas c, Point from, Point to, double t = 4.0)
        {
            // The arrow shaft runs along the unit vector v, and n is its perpendicular, used to
            // spread the arrowhead.
            var v = to - from;
            var len = v.Length;
            // Below one unit there is no direction to point in, and dividing by a near-zero length
            // is avoided; nothing is drawn.
            if (len < 1) return;
            v /= len;
            var n = new Vector(-v.Y, v.X);
            // The head is 4.5 times the stroke thickness but never more than half the arrow. With
            // t 3 from (346,85) to (398,85), the length is 52, the head is min(26, 13.5) = 13.5,
            // the tip base sits at x 384.5 and the head's half-width is 6.6.
            double head = Math.Min(len * 0.5, t * 4.5);
            var tip = to - v * head;
            // The shaft ends one unit past the head's base so no gap shows between line and head.
            // The Line carries absolute coordinates, so it is added directly instead of through
            // At.
            c.Children.Add(new System.Windows.Shapes.Line
            {
                X1 = from.X, Y1 = from.Y, X2 = tip.X + v.X, Y2 = tip.Y + v.Y,
                Stroke = B(Red), StrokeThickness = t, StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
            });
            // The head is a closed triangle from the point back to both sides of its base; the
            // segments are not stroked, so it is filled only.
            var fig = new System.Windows.Media.PathFigure { StartPoint = to, IsClosed = true, IsFilled = true };
            fig.Segments.Add(new System.Windows.Media.LineSegment(tip + n * (t * 2.2), false));
            fig.Segments.Add(new System.Windows.Media.LineSegment(tip - n * (t * 2.2), false));
            c.Children.Add(new System.Windows.Shapes.Path
            {
                Fill = B(Red), Data = new System.Windows.Media.PathGeometry(new[] { fig }),
            });
        }

        /// <summary>A rounded rectangle outline, red unless another color is given.</summary>
        private static void Frame(Controls.Canvas c, Rect r, double t = 3, bool dashed = false,
            System.Windows.Media.Color? color = null)
        {
            // The frame has no fill, so whatever it surrounds stays visible inside it.
            var rect = new System.Windows.Shapes.Rectangle
            {
                Width = r.Width, Height = r.Height, RadiusX = 4, RadiusY = 4,
                Stroke = B(color ?? Red), StrokeThickness = t,
            };
            // WPF dash lengths are multiples of the stroke thickness, so with t 2.2 this gives
            // 8.8-unit dashes and 6.6-unit gaps.
            if (dashed) rect.StrokeDashArray = new System.Windows.Media.DoubleCollection { 4, 3 };
            At(c, rect, r.X, r.Y);
        }

        /// <summary>A keyboard key with a little depth under it.</summary>
        private static void Key(Controls.Canvas c, string name, double x, double y, double minWidth = 44)
        {
            // The label's text direction is fixed to left-to-right so key names keep their reading
            // order.
            var label = new Controls.TextBlock
            {
                Text = name, FontSize = 13, FontWeight = FontWeights.SemiBold,
                Foreground = B(System.Windows.Media.Color.FromRgb(0x33, 0x37, 0x3D)),
                FlowDirection = FlowDirection.LeftToRight,
            };
            // Measuring with unlimited space gives the label's natural single-line size, which
            // sets the chip width and centres the text.
            label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // The chip is 18 wider than its label but never narrower than minWidth, so short names
            // such as F1 still get a full-size key.
            double w = Math.Max(minWidth, label.DesiredSize.Width + 18);
            // A 32-high, darker-edged rectangle lies 2 lower under the 30-high face, so a 2-unit
            // strip shows below it as the key's depth.
            At(c, new System.Windows.Shapes.Rectangle
            {
                Width = w, Height = 32, RadiusX = 6, RadiusY = 6,
                Fill = System.Windows.Media.Brushes.White,
                Stroke = B(System.Windows.Media.Color.FromRgb(0x9A, 0xA1, 0xAB)), StrokeThickness = 1.2,
            }, x, y + 2);
            At(c, new System.Windows.Shapes.Rectangle
            {
                Width = w, Height = 30, RadiusX = 6, RadiusY = 6,
                Fill = System.Windows.Media.Brushes.White,
                Stroke = B(System.Windows.Media.Color.FromRgb(0xB8, 0xBE, 0xC6)), StrokeThickness = 1,
            }, x, y);
            At(c, label, x + (w - label.DesiredSize.Width) / 2, y + (30 - label.DesiredSize.Height) / 2);
        }

        /// <summary>
        /// Repeats Key's width rule with the default 44 minimum, so a scene can work out a key's
        /// width before placing it.
        /// </summary>
        private static double KeyWidth(string name)
        {
            var label = new Controls.TextBlock { Text = name, FontSize = 13, FontWeight = FontWeights.SemiBold };
            label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            return Math.Max(44, label.DesiredSize.Width + 18);
        }

        private static void Plus(Controls.Canvas c, double x, double y)
        {
            At(c, new Controls.TextBlock
            {
                Text = "+", FontSize = 16, FontWeight = FontWeights.SemiBold,
                Foreground = B(System.Windows.Media.Color.FromRgb(0x77, 0x7D, 0x86)),
            }, x, y);
        }

        /// <summary>
        /// The outline starts at 0,0, which is the cursor's point, so placing the shape at tip puts
        /// the point exactly there.
        /// </summary>
        private static void Cursor(Controls.Canvas c, Point tip)
        {
            var geometry = System.Windows.Media.Geometry.Parse("M0,0 L0,17 L4.5,13 L7.5,20 L10.5,18.8 L7.6,12 L13,12 Z");
            At(c, new System.Windows.Shapes.Path
            {
                Data = geometry, Fill = System.Windows.Media.Brushes.White,
                Stroke = System.Windows.Media.Brushes.Black, StrokeThickness = 1.2,
                StrokeLineJoin = System.Windows.Media.PenLineJoin.Round,
            }, tip.X, tip.Y);
        }

        /// <summary>A mouse: wheel highlighted, and the up/down arrows that say turn it.</summary>
        private static void Mouse(Controls.Canvas c, double x, double y)
        {
            At(c, new System.Windows.Shapes.Rectangle
            {
                Width = 40, Height = 62, RadiusX = 20, RadiusY = 20,
                Fill = System.Windows.Media.Brushes.White,
                Stroke = B(System.Windows.Media.Color.FromRgb(0x77, 0x7D, 0x86)), StrokeThickness = 1.6,
            }, x, y);
            c.Children.Add(new System.Windows.Shapes.Line
            {
                X1 = x + 20, Y1 = y, X2 = x + 20, Y2 = y + 24,
                Stroke = B(System.Windows.Media.Color.FromRgb(0x77, 0x7D, 0x86)), StrokeThickness = 1.2,
            });
            At(c, new System.Windows.Shapes.Rectangle
            {
                Width = 8, Height = 14, RadiusX = 4, RadiusY = 4, Fill = B(Accent),
            }, x + 16, y + 8);
            At(c, new System.Windows.Shapes.Path
            {
                Data = System.Windows.Media.Geometry.Parse("M0,8 L6,0 L12,8 Z"), Fill = B(Accent),
            }, x + 14, y - 14);
            At(c, new System.Windows.Shapes.Path
            {
                Data = System.Windows.Media.Geometry.Parse("M0,0 L6,8 L12,0 Z"), Fill = B(Accent),
            }, x + 14, y + 68);
        }

        private static void Step(Controls.Canvas c, Point center, int n, double size = 26)
        {
            // The disc is centred on center, and the number is measured and centred on the same
            // point at 55 percent of the disc size.
            At(c, new System.Windows.Shapes.Ellipse { Width = size, Height = size, Fill = B(Red) },
                center.X - size / 2, center.Y - size / 2);
            var t = new Controls.TextBlock
            {
                Text = n.ToString(), FontSize = size * 0.55, FontWeight = FontWeights.Bold,
                Foreground = System.Windows.Media.Brushes.White,
            };
            t.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            At(c, t, center.X - t.DesiredSize.Width / 2, center.Y - t.DesiredSize.Height / 2);
        }

        /// <summary>Gray mosaic cells, the way a pixelated area looks.</summary>
        private static void Mosaic(Controls.Canvas c, Rect r)
        {
            int[] shades = { 0xB0, 0xC4, 0x9E, 0xBA, 0xA8, 0xC0 };
            // The cell size is half the height, so the mosaic is always two rows high; the columns
            // repeat until the right edge.
            double cell = r.Height / 2;
            int i = 0;
            // The 0.5 slack stops a sliver-thin extra column or row from rounding error, and the
            // Min calls trim the last cells to the edge. For (96,y+1,110,16), cells are 8 wide,
            // there are 14 columns ending in one 6 wide, and 28 cells in all.
            for (double x = r.X; x < r.Right - 0.5; x += cell)
                for (double y = r.Y; y < r.Bottom - 0.5; y += cell)
                {
                    // The shades repeat in a cycle of six; blue is raised by 10, capped at 255, so
                    // 0xB0 becomes blue 0xBA.
                    byte shade = (byte)shades[i++ % shades.Length];
                    At(c, new System.Windows.Shapes.Rectangle
                    {
                        Width = Math.Min(cell, r.Right - x), Height = Math.Min(cell, r.Bottom - y),
                        Fill = B(System.Windows.Media.Color.FromRgb(shade, shade, (byte)Math.Min(0xFF, shade + 10))),
                    }, x, y);
                }
        }

        /// <summary>A small clipboard card, for the Ctrl+C scene's destination.</summary>
        private static void Clipboard(Controls.Canvas c, double x, double y)
        {
            At(c, new System.Windows.Shapes.Rectangle
            {
                Width = 46, Height = 56, RadiusX = 5, RadiusY = 5,
                Fill = System.Windows.Media.Brushes.White,
                Stroke = B(System.Windows.Media.Color.FromRgb(0x77, 0x7D, 0x86)), StrokeThickness = 1.6,
            }, x, y);
            // The clip at the top of the card.
            At(c, new System.Windows.Shapes.Rectangle
            {
                Width = 22, Height = 9, RadiusX = 3, RadiusY = 3,
                Fill = B(System.Windows.Media.Color.FromRgb(0x77, 0x7D, 0x86)),
            }, x + 12, y - 4);
            // What it holds now: the copied area.
            At(c, new System.Windows.Shapes.Rectangle
            {
                Width = 30, Height = 22,
                Fill = B(BubbleBlue), Stroke = B(Accent), StrokeThickness = 1,
            }, x + 8, y + 16);
            // The check that says it arrived.
            At(c, new System.Windows.Shapes.Path
            {
                Data = System.Windows.Media.Geometry.Parse("M0,6 L5,11 L13,1"),
                Stroke = B(System.Windows.Media.Color.FromRgb(0x2E, 0x9E, 0x4F)), StrokeThickness = 2.2,
                StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
                StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
            }, x + 17, y + 40);
        }

        /// <summary>
        /// Left-to-right text in semi-bold, 12 units and gray unless a size or color is given.
        /// </summary>
        private static void Label(Controls.Canvas c, string text, double x, double y,
            double size = 12, System.Windows.Media.Color? color = null)
        {
            At(c, new Controls.TextBlock
            {
                Text = text, FontSize = size, FontWeight = FontWeights.SemiBold,
                Foreground = B(color ?? System.Windows.Media.Color.FromRgb(0x55, 0x5B, 0x64)),
                FlowDirection = FlowDirection.LeftToRight,
            }, x, y);
        }

        /// <summary>
        /// Draws a chat with a tight dashed frame 4 units outside the target bubble, a larger faint
        /// frame around most of the chat, the cursor inside the bubble and the mouse at the right.
        /// </summary>
        public static Controls.Canvas Wheel()
        {
            var c = New();
            Chat(c, new Rect(40, 18, 300, 136), out var target);
            // The selection around the bubble, and the larger area the wheel grows it to.
            Frame(c, new Rect(target.X - 4, target.Y - 4, target.Width + 8, target.Height + 8),
                2.2, dashed: true, Accent);
            // The outer frame uses the accent color at alpha 0x90, so it reads fainter than the
            // tight selection.
            Frame(c, new Rect(34, 36, 312, 116), 1.6, dashed: true,
                System.Windows.Media.Color.FromArgb(0x90, Accent.R, Accent.G, Accent.B));
            Cursor(c, new Point(target.X + target.Width * 0.6, target.Y + 14));
            Mouse(c, 400, 50);
            return c;
        }

        /// <summary>
        /// The cursor sits at the dashed frame's bottom-right corner: 42+150 = 192 and 46+50 = 96.
        /// </summary>
        public static Controls.Canvas CtrlCopy()
        {
            var c = New();
            Window(c, new Rect(30, 22, 220, 126));
            Frame(c, new Rect(42, 46, 150, 50), 2.2, dashed: true, Accent);
            Cursor(c, new Point(192, 96));
            Key(c, "Ctrl", 276, 70, 56);
            Arrow(c, new Point(346, 85), new Point(398, 85), 3);
            Clipboard(c, 414, 56);
            return c;
        }

        /// <summary>
        /// The second window and frame are the first ones moved 250 right (26 to 276, 38 to 288),
        /// so the area lands at the same spot in both; each window is H, 170, wide.
        /// </summary>
        public static Controls.Canvas SameArea()
        {
            var c = New();
            var area = new Rect(38, 44, 110, 44);
            Window(c, new Rect(26, 22, H, 120));
            Frame(c, area, 2.2, dashed: true, Accent);
            Label(c, "1", 98, 124);
            Arrow(c, new Point(210, 82), new Point(260, 82), 3);
            Window(c, new Rect(276, 22, H, 120));
            Frame(c, new Rect(288, 44, 110, 44), 2.2, dashed: true, Accent);
            Label(c, "2", 348, 124);
            // The key that takes the second shot.
            Key(c, "PrtSc", 452 - KeyWidth("PrtSc") / 2 + 6, 128, 50);
            return c;
        }

        /// <summary>
        /// Draws a selected line of text with the cursor, a "×2" mark and an arrow to a white box
        /// holding the same text.
        /// </summary>
        public static Controls.Canvas DoubleClickText()
        {
            var c = New();
            Window(c, new Rect(30, 20, 250, 130), lines: false);
            // The text the double click selected.
            At(c, new System.Windows.Shapes.Rectangle
            {
                Width = 200, Height = 30, RadiusX = 4, RadiusY = 4,
                Fill = B(System.Windows.Media.Color.FromArgb(0x40, Accent.R, Accent.G, Accent.B)),
                Stroke = B(Accent), StrokeThickness = 1.4,
            }, 46, 56);
            Label(c, "Order 48213-77", 58, 61, 14, System.Windows.Media.Color.FromRgb(0x33, 0x37, 0x3D));
            // The cursor's x is H, 170, which puts it inside the selection, which runs from 46 to
            // 246.
            Cursor(c, new Point(H, 74));
            Label(c, "×2", 186, 92, 14, Accent);
            Arrow(c, new Point(296, 72), new Point(346, 72), 3);
            At(c, new System.Windows.Shapes.Rectangle
            {
                Width = 140, Height = 60, RadiusX = 6, RadiusY = 6,
                Fill = System.Windows.Media.Brushes.White,
                Stroke = B(LineGray), StrokeThickness = 1.2,
            }, 358, 42);
            Label(c, "Order 48213-77", 368, 62, 13, System.Windows.Media.Color.FromRgb(0x33, 0x37, 0x3D));
            return c;
        }

        /// <summary>
        /// The arrow runs from the lower left to 2 units before the target's left edge, 4 below its
        /// middle; the cursor sits inside the bubble.
        /// </summary>
        public static Controls.Canvas SmartArrow()
        {
            var c = New();
            Chat(c, new Rect(150, 14, 300, 142), out var target);
            Arrow(c, new Point(40, 140), new Point(target.X - 2, target.Y + target.Height / 2 + 4), 4);
            Cursor(c, new Point(target.X + 30, target.Y + 12));
            return c;
        }

        public static Controls.Canvas OneClick()
        {
            var c = New();
            Chat(c, new Rect(110, 14, 300, 142), out var target);
            // The arrow starts 70 left of the target and 42 below its bottom, and ends just left
            // of the bubble, 6 below its middle.
            Arrow(c, new Point(target.X - 70, target.Y + target.Height + 42),
                new Point(target.X - 2, target.Y + target.Height / 2 + 6), 4);
            Cursor(c, new Point(target.X + target.Width * 0.5, target.Y + 12));
            Label(c, "1×", target.X + target.Width * 0.5 + 16, target.Y + 26, 13, Accent);
            return c;
        }

        /// <summary>
        /// Draws the target bubble with a solid frame 3 units outside it, a larger dashed frame in
        /// semi-transparent red, and the cursor below and right of the bubble.
        /// </summary>
        public static Controls.Canvas SmartFrame()
        {
            var c = New();
            Chat(c, new Rect(106, 14, 300, 142), out var target);
            // The frame snaps to the bubble's own outline.
            Frame(c, new Rect(target.X - 3, target.Y - 3, target.Width + 6, target.Height + 6), 3);
            // A larger ghost box shows where it came from.
            Frame(c, new Rect(target.X - 26, target.Y - 18, target.Width + 40, target.Height + 34),
                1.4, dashed: true, System.Windows.Media.Color.FromArgb(0xA0, Red.R, Red.G, Red.B));
            // The cursor sits 14 right and 16 below the bubble's corner, outside both frames.
            Cursor(c, new Point(target.Right + 14, target.Bottom + 16));
            return c;
        }

        public static Controls.Canvas SmartBlur()
        {
            var c = New();
            // Each row draws "Tel:", then either mosaic cells or the plain number, then a gray
            // line at x 230.
            void Row(double y, bool blurred)
            {
                Label(c, "Tel:", 60, y, 13, System.Windows.Media.Color.FromRgb(0x55, 0x5B, 0x64));
                if (blurred)
                    // Mosaic cells is what the pixelate effect shows under the band.
                    Mosaic(c, new Rect(96, y + 1, 110, 16));
                else
                    Label(c, "054-1234567", 96, y, 13, System.Windows.Media.Color.FromRgb(0x33, 0x37, 0x3D));
                At(c, new System.Windows.Shapes.Rectangle
                {
                    Width = 150, Height = 6, RadiusX = 3, RadiusY = 3, Fill = B(LineGray),
                }, 230, y + 6);
            }
            Window(c, new Rect(40, 18, 430, 136), lines: false);
            Row(46, blurred: true);
            Row(80, blurred: true);
            Row(114, blurred: false);
            // The matched rows, and a badge with the count.
            Frame(c, new Rect(92, 76, 118, 24), 1.6, dashed: true, Accent);
            Frame(c, new Rect(92, 110, 118, 24), 1.6, dashed: true, Accent);
            // A pill at the lower right, 11-radius on a 22-high shape so its ends are fully round,
            // carries the "+2" label.
            At(c, new System.Windows.Shapes.Rectangle
            {
                Width = 46, Height = 22, RadiusX = 11, RadiusY = 11, Fill = B(Accent),
            }, 396, 108);
            Label(c, "+2", 408, 110, 13, System.Windows.Media.Colors.White);
            return c;
        }

        /// <summary>
        /// Shows the Shift key, a plus sign, a diagonal arrow and a square and a circle of the same
        /// 80-unit size and top edge, all drawn in 4-unit red strokes.
        /// </summary>
        public static Controls.Canvas Shift()
        {
            var c = New();
            Key(c, "Shift", 30, 68, 70);
            Plus(c, 110, 72);
            Arrow(c, new Point(140, 140), new Point(240, 40), 4);
            Frame(c, new Rect(268, 46, 80, 80), 4);
            At(c, new System.Windows.Shapes.Ellipse
            {
                Width = 80, Height = 80, Stroke = B(Red), StrokeThickness = 4,
            }, 386, 46);
            return c;
        }

        /// <summary>
        /// Places three blue boxes along the bottom of a window with numbered discs.
        /// </summary>
        public static Controls.Canvas Steps()
        {
            var c = New();
            Window(c, new Rect(30, 16, 450, 140), lines: true);
            At(c, new System.Windows.Shapes.Rectangle
            {
                Width = 90, Height = 24, RadiusX = 5, RadiusY = 5, Fill = B(BubbleBlue),
            }, 70, 110);
            At(c, new System.Windows.Shapes.Rectangle
            {
                Width = 90, Height = 24, RadiusX = 5, RadiusY = 5, Fill = B(BubbleBlue),
            }, 210, 110);
            At(c, new System.Windows.Shapes.Rectangle
            {
                Width = 90, Height = 24, RadiusX = 5, RadiusY = 5, Fill = B(BubbleBlue),
            }, 350, 110);
            // Discs 1 and 2 are centred on the top-left corners of the first two boxes. Disc 3
            // sits above the third box with an arrow down to it, at x 396, near that box's middle
            // (350 to 440).
            Step(c, new Point(70, 108), 1);
            Step(c, new Point(210, 108), 2);
            Step(c, new Point(396, 64), 3);
            Arrow(c, new Point(396, 78), new Point(396, 106), 3);
            return c;
        }

        /// <summary>
        /// Draws a captured-screen window on the left, with a strip along its bottom holding an
        /// accent chip, then a floating white box with the cursor, and a target window with two
        /// bubbles on the right.
        /// </summary>
        public static Controls.Canvas DragOut()
        {
            var c = New();
            // The captured screen, the area on it, and the window it became.
            Window(c, new Rect(24, 14, 200, 142), lines: false);
            // The picture itself.
            At(c, new System.Windows.Shapes.Rectangle
            {
                Width = 176, Height = 90,
                Fill = B(System.Windows.Media.Color.FromRgb(0xE9, 0xEE, 0xF5)),
            }, 36, 34);
            Arrow(c, new Point(70, 100), new Point(130, 60), 3);
            At(c, new System.Windows.Shapes.Rectangle
            {
                Width = 200, Height = 18, Fill = B(System.Windows.Media.Color.FromRgb(0xE3, 0xE6, 0xEA)),
            }, 24, 136);
            At(c, new System.Windows.Shapes.Rectangle
            {
                Width = 64, Height = 12, RadiusX = 3, RadiusY = 3, Fill = B(Accent),
            }, 32, 139);
            At(c, new System.Windows.Shapes.Rectangle
            {
                Width = 70, Height = 48,
                Fill = System.Windows.Media.Brushes.White,
                Stroke = B(Accent), StrokeThickness = 1.4, Opacity = 0.9,
            }, 250, 70);
            Cursor(c, new Point(300, 108));
            // A thin arrow leads from the bottom strip to the floating box beside the cursor.
            Arrow(c, new Point(76, 146), new Point(240, 104), 2.2);
            Window(c, new Rect(346, 14, 150, 142), lines: false);
            Bubble(c, 356, 38, 90, mine: false, h: 26);
            Bubble(c, 386, 74, 100, mine: true, h: 26);
            return c;
        }

        /// <summary>
        /// Draws two overlapping windows, a shadowed white box above them with an arrow pointing
        /// up-right, and a red pin.
        /// </summary>
        public static Controls.Canvas Pin()
        {
            var c = New();
            Window(c, new Rect(20, 14, 300, 142), lines: true);
            Window(c, new Rect(70, 50, 300, 110), lines: true);
            At(c, new System.Windows.Shapes.Rectangle
            {
                Width = 150, Height = 96, Fill = System.Windows.Media.Brushes.White,
                Stroke = B(Accent), StrokeThickness = 2,
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                    { BlurRadius = 10, ShadowDepth = 3, Opacity = 0.35 },
            }, 300, 30);
            Arrow(c, new Point(320, 104), new Point(380, 60), 3);
            // The red head is centred at x 375 (366 + 9), and the stem below it runs down that
            // same line from 36 to 48.
            At(c, new System.Windows.Shapes.Ellipse { Width = 18, Height = 18, Fill = B(Red) }, 366, 20);
            c.Children.Add(new System.Windows.Shapes.Line
            {
                X1 = 375, Y1 = 36, X2 = 375, Y2 = 48,
                Stroke = B(System.Windows.Media.Color.FromRgb(0x55, 0x5B, 0x64)), StrokeThickness = 2,
            });
            return c;
        }

        /// <summary>
        /// Draws an F1 key with an arrow to a panel that lists four shortcut names.
        /// </summary>
        public static Controls.Canvas Shortcuts()
        {
            var c = New();
            Key(c, "F1", 40, 68, 52);
            Arrow(c, new Point(108, 84), new Point(158, 84), 3);
            At(c, new System.Windows.Shapes.Rectangle
            {
                Width = 300, Height = 132, RadiusX = 6, RadiusY = 6,
                Fill = System.Windows.Media.Brushes.White,
                Stroke = B(LineGray), StrokeThickness = 1.2,
            }, 176, 18);
            var rows = new[] { "Ctrl+C", "Ctrl+Z", "Ctrl+D", "Esc" };
            // The rows are 28 apart; each gray bar is 7 lower than its label, so it sits level
            // with the text.
            for (int i = 0; i < rows.Length; i++)
            {
                Label(c, rows[i], 192, 30 + i * 28, 12, System.Windows.Media.Color.FromRgb(0x33, 0x37, 0x3D));
                At(c, new System.Windows.Shapes.Rectangle
                {
                    Width = 150, Height = 6, RadiusX = 3, RadiusY = 3, Fill = B(LineGray),
                }, 300, 37 + i * 28);
            }
            return c;
        }
    }
}
