using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ScreenshotTool.Drawing;

/// <summary>
/// An emoji or vector sticker of <see cref="Size"/> × Size centred on <see cref="Center"/>.
/// Vector stickers ("vec:…") are drawn in <see cref="Color"/>; a classic emoji is drawn from its
/// colour bitmap when one ships with the app, else from the Segoe UI Emoji glyph.
/// </summary>
public class StickerAnnotation : Annotation
{
    private readonly Image _image = new() { Stretch = Stretch.Uniform };
    private readonly TextBlock _glyph = new()
    {
        FontFamily = new FontFamily("Segoe UI Emoji"),
        TextAlignment = TextAlignment.Center,
        FlowDirection = FlowDirection.LeftToRight,
    };
    private Point _center;
    private double _size = 48;
    private string _emoji = "🙂";
    private Color _color = Color.FromRgb(37, 99, 235);

    public override string Kind => "Sticker";
    public Point Center { get => _center; set { _center = value; Rebuild(); } }
    public double Size { get => _size; set { _size = Math.Max(8, value); Rebuild(); } }
    public string Emoji { get => _emoji; set { _emoji = value ?? ""; Rebuild(); } }
    /// <summary>Line colour of a vector sticker; classic emoji keep their own colours.</summary>
    public Color Color { get => _color; set { _color = value; Rebuild(); } }
    public bool IsVector => VectorStickers.IsVector(_emoji);

    public StickerAnnotation()
    {
        Children.Add(_image);
        Children.Add(_glyph);
        Rebuild();
    }

    private static readonly Dictionary<string, BitmapSource?> EmojiCache = new();

    /// <summary>
    /// The colour bitmap of a classic emoji from the app's Assets/Emoji folder, named by its code
    /// points in hex ("1f642.png", variation selectors dropped); null when it does not ship.
    /// </summary>
    public static BitmapSource? LoadEmojiBitmap(string emoji)
    {
        if (string.IsNullOrEmpty(emoji)) return null;
        lock (EmojiCache)
            if (EmojiCache.TryGetValue(emoji, out var cached)) return cached;
        BitmapSource? bmp = null;
        var codes = new List<string>();
        for (int i = 0; i < emoji.Length; i += char.IsSurrogatePair(emoji, i) ? 2 : 1)
        {
            int cp = char.ConvertToUtf32(emoji, i);
            if (cp != 0xFE0F) codes.Add(cp.ToString("x"));
        }
        var path = Path.Combine(AppContext.BaseDirectory, "Assets", "Emoji", string.Join("-", codes) + ".png");
        if (File.Exists(path))
        {
            try
            {
                var b = new BitmapImage();
                b.BeginInit();
                b.CacheOption = BitmapCacheOption.OnLoad;
                b.UriSource = new Uri(path);
                b.EndInit();
                b.Freeze();
                bmp = b;
            }
            catch (Exception ex) { Services.ErrorLog.LogException(ex, "StickerAnnotation.LoadEmojiBitmap"); }
        }
        lock (EmojiCache) EmojiCache[emoji] = bmp;
        return bmp;
    }

    private void Rebuild()
    {
        var box = LogicalBounds;
        ImageSource? picture = IsVector ? VectorStickers.Image(_emoji, _color) : LoadEmojiBitmap(_emoji);
        _image.Source = picture;
        _image.Visibility = picture != null ? Visibility.Visible : Visibility.Collapsed;
        _image.Width = box.Width; _image.Height = box.Height;
        Canvas.SetLeft(_image, box.X); Canvas.SetTop(_image, box.Y);

        _glyph.Visibility = picture == null ? Visibility.Visible : Visibility.Collapsed;
        _glyph.Text = picture == null ? _emoji : "";
        _glyph.FontSize = _size * 0.75;
        _glyph.Width = box.Width;
        _glyph.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
        Canvas.SetLeft(_glyph, box.X);
        Canvas.SetTop(_glyph, _center.Y - _glyph.DesiredSize.Height / 2);
    }

    public override Rect LogicalBounds => new(_center.X - _size / 2, _center.Y - _size / 2, _size, _size);

    /// <summary>Corner handles grow the sticker evenly about its centre.</summary>
    public override IReadOnlyList<ResizeHandle> CreateResizeHandles()
    {
        var off = Offset;
        var b = LogicalBounds;
        b.Offset(off);
        Action<Point> apply = p => Size = Math.Max(Math.Abs(p.X - off.X - _center.X), Math.Abs(p.Y - off.Y - _center.Y)) * 2;
        return new[]
        {
            new ResizeHandle { Position = b.TopLeft, Cursor = Cursors.SizeNWSE, Apply = apply },
            new ResizeHandle { Position = b.TopRight, Cursor = Cursors.SizeNESW, Apply = apply },
            new ResizeHandle { Position = b.BottomRight, Cursor = Cursors.SizeNWSE, Apply = apply },
            new ResizeHandle { Position = b.BottomLeft, Cursor = Cursors.SizeNESW, Apply = apply },
        };
    }
}
