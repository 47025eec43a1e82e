/*
 * Flood-fills the colour region around a seed pixel and returns a new frozen BGRA bitmap, leaving
 * the source untouched. Fill copies the pixels into a byte array, paints whole horizontal spans
 * that match the seed colour within a per-channel tolerance, and queues one seed per matching run
 * on the rows above and below. A visited array records each painted pixel. When the static
 * GrowEdge flag is set, a second pass recolours near-matching pixels on the rim of the filled
 * area.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Color = System.Windows.Media.Color;

namespace ScreenshotTool.Services.Imaging;

public static class FloodFill
{
// When set, pixels at the rim of the filled area that are close to
// the target colour and step away from their outer neighbour are
// recoloured too.
public static bool GrowEdge = true;

public static BitmapSource Fill(
BitmapSource source,
int startX,
int startY,
Color fillColor,
int tolerance = 10)
{
var bgra = source.Format == PixelFormats.Bgra32
? source
: new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);

int width = bgra.PixelWidth;
int height = bgra.PixelHeight;
int stride = width * 4;
var pixels = new byte[height * stride];
bgra.CopyPixels(pixels, stride, 0);

// An out-of-range seed returns the original source object rather than a copy.
if (startX < 0 || startX >= width || startY < 0 || startY >= height)
return source;

int si = startY * stride + startX * 4;
byte tB = pixels[si], tG = pixels[si + 1], tR = pixels[si + 2], tA = pixels[si + 3];

byte fB = fillColor.B, fG = fillColor.G, fR = fillColor.R, fA = fillColor.A;

if (tB == fB && tG == fG && tR == fR && tA == fA)
return source;

int tol = Math.Max(0, tolerance);
var visited = new bool[width * height];
var stack = new Stack<(int x, int y)>();

bool Matches(int x, int y)
{
// Painted pixels hold the fill colour, which may still lie within tolerance of the target.
// Checking visited keeps them from matching again, so the loop ends.
if (visited[y * width + x]) return false;
var idx = y * stride + x * 4;
return Math.Abs(pixels[idx] - tB) <= tol &&
Math.Abs(pixels[idx + 1] - tG) <= tol &&
Math.Abs(pixels[idx + 2] - tR) <= tol &&
Math.Abs(pixels[idx + 3] - tA) <= tol;
}

stack.Push((startX, startY));

while (stack.Count > 0)
{
var (cx, cy) = stack.Pop();
if (!Matches(cx, cy)) continue;

int left = cx;
while (left > 0 && Matches(left - 1, cy)) left--;

int right = cx;
while (right < width - 1 && Matches(right + 1, cy)) right++;

for (int x = left; x <= right; x++)
{
int idx = cy * stride + x * 4;
pixels[idx] = fB;
pixels[idx + 1] = fG;
pixels[idx + 2] = fR;
pixels[idx + 3] = fA;
visited[cy * width + x] = true;
}

void PushRuns(int ny)
{
if (ny < 0 || ny >= height) return;
// Only the first pixel of each matching run within left..right is pushed. The left/right walk
// after popping widens it to the full span.
bool spanStart = false;
for (int x = left; x <= right; x++)
{
bool m = Matches(x, ny);
if (m && !spanStart)
{
stack.Push((x, ny));
spanStart = true;
}
else if (!m)
{
spanStart = false;
}
}
}
PushRuns(cy - 1);
PushRuns(cy + 1);
}

if (GrowEdge)
{
// Grow edge: an unfilled pixel next to the filled area is
// recoloured when it differs from its neighbour on the far
// side (or sits at the image border) and lies within three
// times the tolerance of the target colour.
var extra = Math.Min(96, tol * 3);
// Pixels are painted only after the scan, so the far-neighbour comparisons read unmodified
// colours. Since visited is not updated, the growth is one pixel deep.
var marked = new List<int>();
for (int y = 0; y < height; y += 1)
for (int x = 0; x < width; x += 1)
{
if (visited[y * width + x]) continue;
var idx = y * stride + x * 4;
// Passes when the pixel at (x-dx, y-dy) was filled and the opposite neighbour lies off the image
// or differs by more than 12, summed over B, G and R.
bool ThinToward(int dx, int dy)
{
var bx = x - dx;
var by = y - dy;
if (bx < 0 || by < 0 || bx >= width || by >= height)
return false;
if (!visited[by * width + bx])
return false;
var ax = x + dx;
var ay = y + dy;
if (ax < 0 || ay < 0 || ax >= width || ay >= height)
return true;
var ao = ay * stride + ax * 4;
return Math.Abs(pixels[ao] - pixels[idx]) +
Math.Abs(pixels[ao + 1] - pixels[idx + 1]) +
Math.Abs(pixels[ao + 2] - pixels[idx + 2]) > 12;
}
if (!(ThinToward(1, 0) || ThinToward(-1, 0) ||
ThinToward(0, 1) || ThinToward(0, -1)))
continue;
if (Math.Abs(pixels[idx] - tB) <= extra &&
Math.Abs(pixels[idx + 1] - tG) <= extra &&
Math.Abs(pixels[idx + 2] - tR) <= extra &&
Math.Abs(pixels[idx + 3] - tA) <= extra)
marked.Add(idx);
}
foreach (var idx in marked)
{
pixels[idx] = fB;
pixels[idx + 1] = fG;
pixels[idx + 2] = fR;
pixels[idx + 3] = fA;
}
}

var result = BitmapSource.Create(
width, height, bgra.DpiX, bgra.DpiY,
PixelFormats.Bgra32, null, pixels, stride);
result.Freeze();
return result;
}
}
