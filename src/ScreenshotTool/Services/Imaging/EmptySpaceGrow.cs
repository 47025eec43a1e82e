using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ScreenshotTool.Services.Imaging;

/// <summary>
/// Pushes an erase rectangle outward across empty background until
/// each side reaches a line, so the erase covers the whole run rather
/// than only what the drag touched.
/// </summary>
public static class EmptySpaceGrow
{
// Luminance tolerance for "background"
private const int BgTolerance = 18;

// Largest share of ink a ring may hold and still count as empty
private const double MaxInk = 0.004;

// The ring a side stops on must be at least this much ink to be a line
private const double HardCover = 0.6;

// Ink share beyond both ends of the stop ring above which the side
// is crowded and does not grow
private const double FlankMax = 0.5;

private const int AntiAlias = 4;

// Below this the growth is noise
private const int MinGrow = 16;

// Distance kept between the grown edge and the line it stops at
private const int Gap = 3;

public static List<Int32Rect> Grow(BitmapSource src, IEnumerable<Int32Rect> rects)
{
var bgra = src.Format == PixelFormats.Bgra32
? src
: new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);
var w = src.PixelWidth;
var h = src.PixelHeight;
var px = new byte[w * h * 4];
bgra.CopyPixels(px, w * 4, 0);

// Only rectangles that grew are returned, so the list can be shorter than the input and indices do
// not line up.
var grown = new List<Int32Rect>();
foreach (var r in rects)
if (Grow(px, w, h, r) is { } g)
grown.Add(g);
return grown;
}

/// <summary>
/// Returns the grown rectangle, null when no side moves. The image
/// is BGRA and is not modified.
/// </summary>
public static Int32Rect? Grow(byte[] px, int w, int h, Int32Rect r)
{
var x1 = r.X;
var y1 = r.Y;
var x2 = r.X + r.Width;
var y2 = r.Y + r.Height;
// Rectangles that reach outside the image or are under 8 pixels on a side are left as they are.
if (x1 < 0 || y1 < 0 || x2 > w || y2 > h || r.Width < 8 || r.Height < 8)
return null;

// Each side is measured against its own background
var bottom = Side(px, w, h, y2, 1, x1, x2, vertical: false, h);
// Each side starts on the first line outside the rectangle: y1 - 1 above, and y2 below because y2
// is exclusive.
var top = Side(px, w, h, y1 - 1, -1, x1, x2, vertical: false, h);
var right = Side(px, w, h, x2, 1, y1, y2, vertical: true, w);
var left = Side(px, w, h, x1 - 1, -1, y1, y2, vertical: true, w);

var grew = false;
if (bottom is { } b && b - y2 >= MinGrow)
{
y2 = b;
grew = true;
}
if (top is { } t && y1 - t >= MinGrow)
{
y1 = t;
grew = true;
}
if (right is { } rt && rt - x2 >= MinGrow)
{
x2 = rt;
grew = true;
}
if (left is { } l && x1 - l >= MinGrow)
{
x1 = l;
grew = true;
}

return grew ? new Int32Rect(x1, y1, x2 - x1, y2 - y1) : null;
}

/// <summary>
/// Walks one side outward over rings that are background and returns
/// a position just short of the line it reaches, or null to stay put.
/// </summary>
static int? Side(byte[] px, int w, int h, int start, int dir,
int a, int b, bool vertical, int limit)
{
if (start < 0 || start >= limit)
return null;
var depth = b - a;

// Background is the dominant level of a ring a few pixels out
var flank = start + dir * 4;
// The flank sits 4 lines out. If it falls outside the image, the side does not grow.
if (flank < 0 || flank >= limit)
return null;
var bg = Mode(px, w, flank, a, b, vertical);
// The rings just inside the rectangle must sit at that same
// level, otherwise the rectangle is not on empty space
var histogram = new int[96];
for (var n = 2; n <= 8; n += 2)
{
var ring = start - dir * (n + 1);
if (ring < 0 || ring >= limit)
continue;
for (var k = a; k < b; k += 2)
histogram[Lum(px, Idx(w, ring, k, vertical)) / 8]++;
}
// Bin centres are bin * 8 + 4. For example, luminance 300 falls in bin 37, whose centre is 300.
if (Math.Abs(Array.IndexOf(histogram, histogram.Max()) * 8 + 4 - bg) > BgTolerance)
return null;

var pos = start;
int gap = 0;
var grew = false;
// Before any clear line, up to four inked lines are stepped over, such as the rectangle's own
// edge. After growth starts, the first inked line stops the walk.
while (pos >= 0 && pos < limit)
{
if (InkFraction(px, w, pos, a, b, vertical, bg) <= MaxInk)
{
grew = true;
pos += dir;
continue;
}

// Up to four inked rings are skipped before the first clear one
if (grew || gap >= 4)
break;
gap++;
pos += dir;
}

// No line before the image edge
if (pos < 0 || pos >= limit)
return null;

if (!grew)
return null;
// The result is measured from pos, the line itself, keeping Gap lines clear. For example, a line
// at 150 going down gives an exclusive bottom of 147, and a line at 50 going up gives a top of 54.
if (InkFraction(px, w, pos, a, b, vertical, bg) < HardCover)
return null;

// A side crowded by ink beyond both ends does not grow
var burrow = Math.Max(1, depth / 10);
// The look beyond each end is a tenth of the side's length, at least 1. For example, a side of 200
// checks 20 pixels.
var before = InkFraction(px, w, pos,
Math.Max(0, a - burrow), a, vertical, bg);
var after = InkFraction(px, w, pos,
b, Math.Min(vertical ? h : w, b + burrow), vertical, bg);
if (a - burrow >= 0 && before > FlankMax &&
b + burrow <= (vertical ? h : w) && after > FlankMax)
return null;

// Stop Gap pixels short of the line
return dir > 0 ? pos - Gap : pos + 1 + Gap;
}

static int Lum(byte[] px, int idx) => px[idx] + px[idx + 1] + px[idx + 2];

static int Idx(int w, int line, int k, bool vertical) =>
vertical ? (k * w + line) * 4 : (line * w + k) * 4;

/// <summary>
/// The ring's dominant luminance level, from a histogram sampled
/// every second pixel.
/// </summary>
static int Mode(byte[] px, int w, int line, int a, int b, bool vertical)
{
var hist = new int[96];
for (var k = a; k < b; k += 2)
hist[Lum(px, Idx(w, line, k, vertical)) / 8]++;
// Luminance is at most 765, so 765 / 8 = 95 fits 96 bins. Ties go to the lowest bin.
return Array.IndexOf(hist, hist.Max()) * 8 + 4;
}

static double InkFraction(byte[] px, int w, int line, int a, int b, bool vertical, int bg)
{
if (b <= a)
return 0;
int ink = 0, n = 0;
for (var k = a; k < b; k++, n++)
if (Math.Abs(Lum(px, Idx(w, line, k, vertical)) - bg) > BgTolerance)
ink++;
return (double)ink / n;
}
}
