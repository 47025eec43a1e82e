using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Color = System.Windows.Media.Color;

namespace ScreenshotTool.Services.Imaging;

/// <summary>
/// Finds the ink inside a marked frame and returns rectangles covering
/// it, each paired with the colour of the background around it, so the
/// content can be painted over.
/// </summary>
public static class ContentEraser
{
/// <summary>
/// Coordinates are pixel indices with x2 and y2 exclusive. The bitmap must hold 4 bytes per pixel
/// in blue, green, red, alpha order, because the stride and every offset below assume it. An empty
/// list comes back when the frame has no width or height.
/// </summary>
public static List<(Rect Rect, Color Fill)> FindEraseRects(BitmapSource converted,
int x1, int y1, int x2, int y2, bool shrinkToInterior)
{
var w = converted.PixelWidth;
var h = converted.PixelHeight;
var stride = w * 4;
var pixels = new byte[h * stride];
converted.CopyPixels(pixels, stride, 0);

var rw = x2 - x1;
var rh = y2 - y1;
var result = new List<(Rect, Color)>();

// Traced frames report the painted rectangle including its border.
// Take the dominant colour of the central area and walk each edge
// inward until most of a row or column has that colour, so the
// interior can be judged without the border.
bool shrank = false;
// The size floor keeps the central half of the frame, a quarter in from each side, non-empty and
// large enough to vote on. For example, at 13 pixels the sampled span is 7 pixels wide.
if (shrinkToInterior && rw > 12 && rh > 12)
{
var centreCounts = new Dictionary<int, int>();
for (int yy = y1 + rh / 4; yy < y2 - rh / 4; yy += 2)
for (int xx = x1 + rw / 4; xx < x2 - rw / 4; xx += 2)
{
var key = QKey(pixels, yy * stride + xx * 4);
centreCounts[key] = centreCounts.GetValueOrDefault(key) + 1;
}
if (centreCounts.Count > 0)
{
// Ties between equally common keys fall to dictionary enumeration order.
var mode = centreCounts.OrderByDescending(kv => kv.Value).First().Key;
long fb = 0, fg = 0, fr = 0, fn = 0;
for (int yy = y1 + rh / 4; yy < y2 - rh / 4; yy += 2)
for (int xx = x1 + rw / 4; xx < x2 - rw / 4; xx += 2)
{
var o = yy * stride + xx * 4;
if (QKey(pixels, o) != mode)
continue;
fb += pixels[o]; fg += pixels[o + 1]; fr += pixels[o + 2]; fn++;
}

if (fn > 0)
{
var frB = (int)(fb / fn);
var frG = (int)(fg / fn);
var frR = (int)(fr / fn);

bool Near(int x, int y)
{
var o = y * stride + x * 4;
return System.Math.Abs(pixels[o] - frB) <= 40 &&
System.Math.Abs(pixels[o + 1] - frG) <= 40 &&
System.Math.Abs(pixels[o + 2] - frR) <= 40;
}

// Walk inward from the traced edge until most of a row
// or column matches the interior colour
double RowFrac(int y, int xa, int xb)
{
int hit = 0;
for (int xx = xa; xx < xb; xx++)
if (Near(xx, y))
hit++;
return (double)hit / System.Math.Max(1, xb - xa);
}
double ColFrac(int x, int ya, int yb)
{
int hit = 0;
for (int yy = ya; yy < yb; yy++)
if (Near(x, yy))
hit++;
return (double)hit / System.Math.Max(1, yb - ya);
}
// Each side may move in by at most a third of the shorter side, and never less than 2. For
// example, a 60×30 frame allows 10 pixels.
var maxInset = System.Math.Max(2, System.Math.Min(rw, rh) / 3);
// The walk starts one pixel inside, so the outermost row and column are never tested and always
// drop out.
var (nx1, ny1, nx2, ny2) = (x1 + 1, y1 + 1, x2 - 1, y2 - 1);
while (ny1 < y1 + maxInset && RowFrac(ny1, nx1, nx2) < 0.6) ny1++;
while (ny2 > y2 - maxInset && RowFrac(ny2 - 1, nx1, nx2) < 0.6) ny2--;
while (nx1 < x1 + maxInset && ColFrac(nx1, ny1, ny2) < 0.6) nx1++;
while (nx2 > x2 - maxInset && ColFrac(nx2 - 1, ny1, ny2) < 0.6) nx2--;
// The shrink is kept only if more than 4 pixels remain each way; otherwise the traced frame
// stands.
if (nx2 - nx1 > 4 && ny2 - ny1 > 4)
{
x1 = nx1; y1 = ny1; x2 = nx2; y2 = ny2;
rw = x2 - x1; rh = y2 - y1;
shrank = true;
}
}
}
}

// Backdrop = mean of the edge pixels whose quantised colour is the
// most common one along the frame's edge
var counts = new Dictionary<int, int>();
void Tally(int x, int y)
{
var o = y * stride + x * 4;
var key = QKey(pixels, o);
counts[key] = counts.GetValueOrDefault(key) + 1;
}
// Bounds are exclusive, so the last row and column are y2 - 1 and x2 - 1. Corner pixels are
// tallied twice.
for (int x = x1; x < x2; x += 2) { Tally(x, y1); Tally(x, y2 - 1); }
for (int y = y1; y < y2; y += 2) { Tally(x1, y); Tally(x2 - 1, y); }
if (counts.Count == 0)
return result;

// Exact() samples the same pixels Tally() counted, so at least one pixel matches bestKey whenever
// this point is reached.
var bestKey = counts.OrderByDescending(kv => kv.Value).First().Key;
long sR = 0, sG = 0, sB = 0, sN = 0;
void Exact(int x, int y)
{
var o = y * stride + x * 4;
if (QKey(pixels, o) != bestKey)
return;
sB += pixels[o]; sG += pixels[o + 1]; sR += pixels[o + 2]; sN++;
}
for (int x = x1; x < x2; x += 2)
{ Exact(x, y1); Exact(x, y2 - 1); }
for (int y = y1; y < y2; y += 2)
{ Exact(x1, y); Exact(x2 - 1, y); }

byte bgR = 255, bgG = 255, bgB = 255;
if (sN > 0)
{ bgR = (byte)(sR / sN); bgG = (byte)(sG / sN); bgB = (byte)(sB / sN); }
var inkThreshold = 40;
bool[]? frame = null;

bool RawInk(int x, int y, int threshold)
{
var o = y * stride + x * 4;
return System.Math.Max(System.Math.Abs(pixels[o] - bgB),
System.Math.Max(System.Math.Abs(pixels[o + 1] - bgG), System.Math.Abs(pixels[o + 2] - bgR)))
> threshold;
}
// The mask covers the frame only. IsInk() ignores it outside the frame, which the ring sampling
// can reach.
if (shrank && rw > 8 && rh > 8)
{
// Ink connected to a corner of a shrunk frame is left-over
// border: flood it from each corner within a small square
// and keep it out of the ink test.
frame = new bool[rw * rh];
// The corner square is a third of the shorter side, clamped to 3..12. For example, 30×20 gives 6.
var k = System.Math.Max(3, System.Math.Min(12,
System.Math.Min(rw, rh) / 3));
var probes = new[]
{
(cx: x1, cy: y1, sx: 1, sy: 1),
(cx: x2 - 1, cy: y1, sx: -1, sy: 1),
(cx: x1, cy: y2 - 1, sx: 1, sy: -1),
(cx: x2 - 1, cy: y2 - 1, sx: -1, sy: -1),
};
foreach (var (cx, cy, sx, sy) in probes)
{
bool InSquare(int px, int py) =>
(px - cx) * sx >= 0 && (px - cx) * sx < k &&
(py - cy) * sy >= 0 && (py - cy) * sy < k;
var queue = new Queue<(int x, int y)>();
void Seed(int px, int py)
{
var fi = (py - y1) * rw + (px - x1);
// Flooding uses the fainter threshold 18, so weak border remnants are caught even when ink is
// later judged at 40.
if (frame[fi] || !RawInk(px, py, 18))
return;
frame[fi] = true;
queue.Enqueue((px, py));
}
// Seeds lie only on the two frame edges meeting at this corner. The flood then spreads inside the
// square.
for (int d = 0; d < k; d++)
{
Seed(cx + d * sx, cy);
Seed(cx, cy + d * sy);
}
while (queue.Count > 0)
{
var (px, py) = queue.Dequeue();
foreach (var (nx, ny) in new[]
{(px + 1, py), (px - 1, py), (px, py + 1), (px, py - 1)})
{
if (InSquare(nx, ny))
Seed(nx, ny);
}
}
}
}
bool IsInk(int x, int y)
{
// Border pixels flooded from the corners never count as ink
if (frame != null && x >= x1 && x < x2 && y >= y1 && y < y2 &&
frame[(y - y1) * rw + (x - x1)])
return false;
var o = y * stride + x * 4;
var dc = System.Math.Max(System.Math.Abs(pixels[o] - bgB),
System.Math.Max(System.Math.Abs(pixels[o + 1] - bgG), System.Math.Abs(pixels[o + 2] - bgR)));
return dc > inkThreshold;
}

// Try thresholds from strong to faint and keep the first one at
// which some row holds ink
var rowHasInk = new bool[rh];
// inkThreshold keeps the chosen value, so every later IsInk() call, including the ring sampling,
// uses it. If no threshold finds ink, it stays at 8.
foreach (var candidate in new[] { 40, 18, 8 })
{
inkThreshold = candidate;
bool any = false;
for (int y = y1; y < y2; y++)
{
// Two pixels, not one, make a row count as ink
int fill = 0;
for (int x = x1; x < x2; x++)
if (IsInk(x, y))
fill++;
rowHasInk[y - y1] = fill >= 2;
if (rowHasInk[y - y1])
any = true;
}
if (any)
break;
}
var runs = new List<(int start, int end)>();
int runStart = -1, streak = 0;
// Running one step past the last row flushes a run still open at the bottom.
for (int i = 0; i <= rh; i++)
{
bool ink = i < rh && rowHasInk[i];
if (ink)
{
if (runStart < 0) runStart = i;
streak = 0;
continue;
}
if (runStart < 0)
continue;
// Up to two blank rows do not end a run; three or more do
streak++;
if (streak > 2 || i == rh)
{
// end is exclusive. For example, ink rows 3–5 followed by blanks 6–8 close at i = 8 with streak 3,
// giving (3, 6).
runs.Add((runStart, i - streak + 1));
runStart = -1;
streak = 0;
}
}

foreach (var (start, end) in runs)
{
// Column extent is read over the run's rows plus two on each side
var rowFrom = System.Math.Max(y1, y1 + start - 2);
var rowTo = System.Math.Min(y2, y1 + end + 2);
int colStart = -1, colStreak = 0;
// Running to x2 inclusive flushes a column run still open at the right edge.
for (int x = x1; x <= x2; x++)
{
bool ink = false;
if (x < x2)
for (int y = rowFrom; y < rowTo && !ink; y++)
ink = IsInk(x, y);
if (ink)
{
if (colStart < 0) colStart = x;
colStreak = 0;
continue;
}
if (colStart < 0)
continue;
// Up to twelve blank columns do not end a run
colStreak++;
if (colStreak > 12 || x == x2)
{
// Gaps of up to 12 columns, such as spaces between words, stay inside one rectangle. colEnd is
// exclusive.
var colEnd = x - colStreak + 1;
// The rectangle is padded by 2 pixels each side and clipped to the frame.
var rectX1 = System.Math.Max(x1, colStart - 2);
var rectX2 = System.Math.Min(x2, colEnd + 2);

bool RowHasInk(int cy)
{
for (int x = rectX1; x < rectX2; x++)
if (IsInk(x, cy))
return true;
return false;
}

// The fill is the mean of the non-ink pixels on a ring
// two pixels outside the rectangle
void Ring(int rx, int ry)
{
if (rx < 0 || ry < 0 || rx >= w || ry >= h || IsInk(rx, ry))
return;
var o = ry * stride + rx * 4;
sB += pixels[o]; sG += pixels[o + 1]; sR += pixels[o + 2]; sN++;
}
// Grow over rows that still hold ink, then pad by one pixel
var (cy1, cy2) = (rowFrom, rowTo);
while (cy1 > y1 && RowHasInk(cy1 - 1)) cy1--;
while (cy2 < y2 && RowHasInk(cy2)) cy2++;
var raw = new Rect(rectX1,
System.Math.Max(y1, cy1 - 1),
rectX2 - rectX1,
System.Math.Min(y2, cy2 + 1) - System.Math.Max(y1, cy1 - 1));
// These sums are shared with the backdrop pass and must be reset for each rectangle.
sR = sG = sB = sN = 0;
// The ring is clipped to the image, not the frame, and ink pixels on it are skipped. With no
// usable pixels, the fill falls back to the backdrop.
for (int ix = (int)raw.X - 2; ix <= (int)raw.Right + 2; ix++)
{
Ring(ix, (int)raw.Y - 2);
Ring(ix, (int)raw.Bottom + 2);
}
for (int iy = (int)raw.Y - 2; iy <= (int)raw.Bottom + 2; iy++)
{
Ring(((int)raw.X - 2), iy);
Ring(((int)raw.Right + 2), iy);
}
var fill = sN > 0
? Color.FromRgb((byte)(sR / sN), (byte)(sG / sN), (byte)(sB / sN))
: Color.FromRgb(bgR, bgG, bgB);
result.Add((raw, fill));
colStart = -1;
colStreak = 0;
}
}
}

return result;
}

/// <summary>
/// This keeps the top 4 bits of red, green and blue as a 12-bit key. For example, R 0xF3, G 0x20, B
/// 0x7A gives 0xF27. Colours on either side of a 16-step boundary get different keys.
/// </summary>
internal static int QKey(byte[] pixels, int o) =>
((pixels[o + 2] >> 4) << 8) | ((pixels[o + 1] >> 4) << 4) | (pixels[o] >> 4);
}
