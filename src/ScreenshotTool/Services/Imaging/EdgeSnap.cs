using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ScreenshotTool.Services.Imaging;

/// <summary>
/// Pulls an object's traced edge onto a nearby line in the image where
/// one is clearly present; otherwise the traced edge stands.
/// </summary>
public sealed class EdgeSnap
{
/// <summary>
/// This is the minimum sum of the three channel differences that counts as a strong step.
/// </summary>
private const int Diff = 30;
private const double MinRun = 0.5;

private readonly byte[] _px;
private readonly int _w, _h;

public EdgeSnap(BitmapSource src)
{
var bgra = src.Format == PixelFormats.Bgra32
? src
: new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);
_w = src.PixelWidth;
_h = src.PixelHeight;
_px = new byte[_w * _h * 4];
bgra.CopyPixels(_px, _w * 4, 0);
}

public int SnapX(int x, int y1, int y2, int radius) => Snap(
x, radius, 1, _w,
c => Score(c, y1, y2, vertical: true));

public int SnapY(int y, int x1, int x2, int radius) => Snap(
y, radius, 1, _h,
c => Score(c, x1, x2, vertical: false));

private static int Snap(int pos, int radius, int lo, int hi, Func<int, double> score)
{
var best = pos;
// The first candidate scoring at least 0.5 is taken, since bestDist starts at the maximum. If none
// reaches 0.5, pos is returned unchanged.
var bestScore = MinRun;
var bestDist = int.MaxValue;
for (var c = Math.Max(lo, pos - radius); c <= Math.Min(hi - 1, pos + radius); c++)
{
var s = score(c);
var dist = Math.Abs(c - pos);
// The raw edge stands unless a line in range is clearly
// stronger, or about as strong and closer
if (s <= bestScore + 0.1 && !(s >= bestScore - 0.1 && s >= 0.5 && dist < bestDist))
continue;
best = c;
bestScore = Math.Max(s, bestScore);
bestDist = dist;
}

return best;
}

/// <summary>
/// Fraction of strong colour steps between this line and the one
/// before it, sampled every second pixel from a to b.
/// </summary>
private double Score(int c, int a, int b, bool vertical)
{
var max = vertical ? _h : _w;
a = Math.Clamp(a, 0, max - 1);
b = Math.Clamp(b, 0, max - 1);
// Spans shorter than 4 pixels after clamping score 0 and are never snapped to.
if (b - a < 4)
return 0;

int strong = 0, n = 0;
for (var k = a; k <= b; k += 2)
{
var i = vertical ? (k * _w + c) * 4 : (c * _w + k) * 4;
// The previous pixel is the one to the left for a vertical line, or the one above for a horizontal
// line.
var j = vertical ? i - 4 : i - _w * 4;
n++;
if (Math.Abs(_px[i] - _px[j]) + Math.Abs(_px[i + 1] - _px[j + 1]) +
Math.Abs(_px[i + 2] - _px[j + 2]) >= Diff)
strong++;
}

return n == 0 ? 0 : (double)strong / n;
}
}
