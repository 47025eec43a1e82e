using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using static ScreenshotTool.Services.ScrollingCaptureStitcher;

namespace ScreenshotTool.Services;

/// <summary>
/// Step-by-step version of <see cref="ScrollingCaptureStitcher.Stitch"/>: frames are added as
/// the user scrolls, the fixed header/footer rows are cut out so they don't repeat, and the
/// result is composed once at the end.
/// </summary>
public sealed class ScrollStitchSession
{
    public enum FrameStatus
    {
        Buffered,
        Chained,
        Skipped,
        FullAppended,
    }

    /// <summary>
    /// -1 means bands are not yet detected. HeaderHeight reports it as 0.
    /// </summary>
    private int _headerH = -1; // < 0 until the fixed bands are detected
    private const int BufferBeforeDetect = 4;
    private readonly List<BitmapSource> _buffer = new();

    private BitmapSource? _firstFrame;
    private BitmapSource? _rawFirst;
    private BitmapSource? _firstDisplay;
    private BitmapSource? _lastFrame;
    private BitmapSource? _prevCropped;
    private BitmapSource? _strip;
    private BitmapSource? _full;
    private BitmapSource? _firstRows;
    private int _lastShift;
    private int _footerH;
    private FrameStatus _lastStatus;
    private int _leftW, _rightW;
    private EdgeBar? _thumb;
    private List<EdgeBar>? _prevBars;
    private int _thumbTop, _thumbStep;
    private bool _thumbErasedBuffer;
    // For each row of the full picture, the row of the frame it was taken from.
    private readonly List<int> _viewRow = new();
    private int _firstRedo;
    private int _relaxedJoins;
    // Frames kept for re-detection once the first scroll shows whether the page scrolls in
    // place - far below the start of the scroll both walls and footer still show, so finding
    // them again then tells them apart from the page's own furniture.
    private readonly List<BitmapSource> _all = new();
    private const int KeepForRedetect = 80;
    private int _redetects;
    private bool _redetectOnce;
    public int Redetects => _redetects;

    public int StripHeight => _strip?.PixelHeight ?? 0;

    /// <summary>What is stitched so far - shown while scrolling, so the joins can be spotted.</summary>
    public BitmapSource? PreviewStrip => _strip;
    /// <summary>Height of the part that repeats at the top (0 once it has been cut out).</summary>
    public int HeaderHeight => Math.Max(0, _headerH);
    public int FooterHeight => _footerH;
    public int LeftWidth => _leftW;
    public int RightWidth => _rightW;

    /// <summary>What one appended frame did: how many rows it added, and whether the join was a guess.</summary>
    public readonly record struct StepResult(int Offset, bool Uncertain);

    /// <summary>Taller than this the picture is not grown any further.</summary>
    public const int MaxStripHeight = 60000;
    /// <summary>
    /// Any frame that is not skipped resets the count.
    /// </summary>
    private const int StallAfter = 3;
    private bool _noPlates;
    private int _skippedInRow;

    public int FrameCount { get; private set; }
    public StepResult LastResult { get; private set; }
    /// <summary>The last few frames added nothing: the page has reached its end.</summary>
    public bool Stalled => _skippedInRow >= StallAfter;
    /// <summary>The picture reached its largest height.</summary>
    public bool Full => StripHeight >= MaxStripHeight;

    /// <summary>
    /// Adds the next frame as the capture goes, with the fixed bands looked for unless findPlates
    /// is off, and records what it did for the progress display.
    /// </summary>
    public FrameStatus Append(BitmapSource frame, bool findPlates)
    {
        // findPlates only counts on the first frame. With it off, _headerH starts at 0, so frames
        // are never buffered, and _noPlates keeps TryRedetect from ever running.
        if (!findPlates && FrameCount == 0)
        {
            _noPlates = true;
            _headerH = 0;
        }
        FrameCount++;
        // FrameCount still counts this frame, but _skippedInRow is left alone, so a full picture
        // does not also make Stalled true.
        if (Full)
        {
            LastResult = new StepResult(0, false);
            return FrameStatus.Skipped;
        }
        int before = StripHeight, relaxedBefore = _relaxedJoins;
        var status = Add(frame);
        _skippedInRow = status == FrameStatus.Skipped ? _skippedInRow + 1 : 0;
        // Offset is measured against the strip as it was before this call. If a rebuild happened
        // inside Add, the difference is against the rebuilt strip and can be negative or span more
        // than one frame.
        LastResult = new StepResult(StripHeight - before, _relaxedJoins > relaxedBefore || status == FrameStatus.FullAppended);
        return status;
    }

    public FrameStatus Add(BitmapSource frame)
    {
        // Kept before the thumb is erased, so WithFirstDisplay compares two unedited screens.
        _rawFirst ??= frame;
        // The grey marker jumps along the scrollbar while the wheel goes; left in, the scrolled
        // background leaks in beside it and the page picture breaks into bands as wide as it.
        // Every frame also remembers where it last was, so the right grey is known at once and
        // its old position can be put on the first frame too.
        frame = WithoutScrollThumb(frame);
        _firstFrame ??= frame;
        _lastFrame = frame;
        // Only the first KeepForRedetect frames are kept. TryRedetect refuses to run once the list
        // is full, because replaying it could not reproduce frames past that point.
        if (_all.Count < KeepForRedetect)
            _all.Add(frame);

        if (_headerH < 0)
        {
            // Frames are held back until there are enough of them to find the fixed bands.
            _buffer.Add(frame);
            if (_buffer.Count < BufferBeforeDetect)
                return FrameStatus.Buffered;

            var fullFrame = DetectAndFlush(false);
            _lastStatus = FrameStatus.Chained;
            if (fullFrame && TryRedetect(out var st))
                return _lastStatus = st;
            return fullFrame ? FrameStatus.FullAppended : FrameStatus.Chained;
        }

        var status = ProcessOne(frame);
        _lastStatus = status;
        // Also after what looked like a bare run, once: those cases - nothing found, or a wide
        // scroll driven off another range - happen when the window's own wall was the sticky
        // band, and the wall shows true one scroll later. The verification only retries while
        // still nothing was found, and setting it back is what puts the track strips to test.
        bool allZero = HeaderHeight == 0 && FooterHeight == 0 && LeftWidth == 0 && RightWidth == 0;
        // && binds tighter than ||: a full append always tries a rebuild, while a run with no
        // bands found tries once, and only after at least six frames have been kept.
        if (status == FrameStatus.FullAppended || allZero && !_redetectOnce && _all.Count >= 6)
        {
            if (allZero) _redetectOnce = true;
            if (TryRedetect(out var st))
                return _lastStatus = st;
        }
        return status;
    }

    /// <summary>
    /// Searches the frames kept so far for the fixed bands once more and, when it finds some new
    /// ones, builds everything done so far over from scratch - the frames are still there.
    /// </summary>
    private bool TryRedetect(out FrameStatus status)
    {
        status = _lastStatus;
        if (_noPlates) return false;
        // At most three rebuilds. Once _all has stopped growing at KeepForRedetect, later frames
        // are no longer kept, and a replay of _all would drop them.
        if (_redetects >= 3 || _all.Count < 4 || _all.Count >= KeepForRedetect)
            return false;
        // At most the eight latest frames are used, and never the first.
        var regions = DetectFixedRegions(_all.Skip(1).TakeLast(8).ToList(), false);
        // Bands only ever grow. A rebuild needs at least one side to gain 8 px or more: header 40
        // with 45 found gives 45, under 48, so nothing is redone.
        int header = Math.Max(HeaderHeight, regions.Header);
        int footer = Math.Max(FooterHeight, regions.Footer);
        int left = Math.Max(LeftWidth, regions.Left);
        int right = Math.Max(RightWidth, regions.Right);
        if (header < HeaderHeight + 8 && footer < FooterHeight + 8
            && left < LeftWidth + 8 && right < RightWidth + 8)
            return false;
        _redetects++;
        Trace?.Invoke($"redetect: header {HeaderHeight}->{header} footer {FooterHeight}->{footer} left {LeftWidth}->{left} right {RightWidth}->{right}");
        _headerH = header;
        _footerH = footer;
        _leftW = left;
        _rightW = right;
        // Clearing _strip and _prevCropped makes ProcessOne treat _all[0] as a first frame again.
        // The whole picture, _viewRow and the join counters are then rebuilt from the kept frames
        // with the new bands.
        _strip = null; _prevCropped = null; _full = null; _firstRows = null;
        _viewRow.Clear(); _lastShift = 0; _firstRedo = 0; _relaxedJoins = 0;
        status = FrameStatus.Chained;
        foreach (var f in _all)
        {
            var s = ProcessOne(f);
            // The last status that was not a skip is reported.
            if (s != FrameStatus.Skipped) status = s;
            _lastStatus = s;
        }
        return true;
    }

    /// <summary>
    /// Takes the page's own grey marker off the frame: the ruler-faced strip at the edge the
    /// marker allows, when the found bar sits within its reach, sits where the geometry says the
    /// marker belongs and stops growing there. Rows of the other screens of the buffer follow the
    /// march one by one. Keeping it instead let the scrolled background through around it, and
    /// the page photo broke into blocks as wide as the strip.
    /// </summary>
    private BitmapSource WithoutScrollThumb(BitmapSource frame)
    {
        var found = FindEdgeBars(frame);
        int reach = frame.PixelHeight / 3;
        // Thumb: where the last frame's bar still is (the content moves between two frames,
        // not more).
        if (_thumb is null && _prevBars is not null)
            foreach (var b in found)
            {
                // The thumb is a bar that matches one from the previous frame and has moved down
                // by 2 to reach pixels. Here reach is a third of the height, so 300 for a 900 px
                // frame.
                var p = _prevBars.FirstOrDefault(q => q.Matches(b) && b.Top - q.Top >= 2 && b.Top - q.Top <= reach);
                if (p != default)
                {
                    _thumb = b;
                    _thumbTop = b.Top;
                    _thumbStep = b.Top - p.Top;
                    break;
                }
            }
        Trace?.Invoke("edge bars: " + string.Join(" ", found.Select(b => $"x{b.X0}-{b.X1} y{b.Top}-{b.Bottom}")) + (_thumb is { } tt ? $" thumb=x{tt.X0}-{tt.X1} at {_thumbTop}" : ""));
        EdgeBar? Thumb(List<EdgeBar> found, EdgeBar sig, int from, int to, int expected)
        {
            EdgeBar? best = null;
            // The one closest to where it was expected to be - taking the first would latch
            // onto the track at the bottom of the window instead.
            foreach (var b in found)
                if (sig.Matches(b) && b.Top >= from && b.Top <= to
                    && (best is null || Math.Abs(b.Top - expected) < Math.Abs(best.Value.Top - expected)))
                    best = b;
            return best;
        }
        if (found.Count > 0) _prevBars = found;
        if (_thumb is not { } thumb) return frame;

        // The frames kept for the bar are still available - put its old positions back first,
        // so the page has nothing to repair and nothing shifts.
        if (!_thumbErasedBuffer)
        {
            _thumbErasedBuffer = true;
            int top = _thumbTop;
            // The buffer is walked from newest to oldest. Each older bar is expected about one
            // step higher, within reach above the newer one and at most 2 below it.
            for (int i = _buffer.Count - 1; i >= 0; i--)
            {
                var old = _buffer[i];
                var b = Thumb(FindEdgeBars(old), thumb, top - reach, top + 2, top - _thumbStep);
                if (b is { } bb)
                {
                    _buffer[i] = EraseEdgeBar(old, bb);
                    // _all holds the same frame objects, so the erased copy replaces the old one
                    // there too.
                    int k = _all.FindIndex(q => ReferenceEquals(q, old));
                    if (k >= 0) _all[k] = _buffer[i];
                    if (ReferenceEquals(old, _firstFrame))
                        _firstFrame = _buffer[i];
                    top = bb.Top;
                }
            }
        }
        // The next bar is searched from 2 px above the last position down to reach below it.
        if (Thumb(found, thumb, _thumbTop - 2, _thumbTop + reach,
                  _thumbTop + _thumbStep) is not { } bar) return frame;
        // Only ever onwards: a bar found further ahead than the last step would mean it once
        // sat higher than it should, which nothing produces.
        if (bar.Top > _thumbTop) _thumbStep = bar.Top - _thumbTop;
        _thumbTop = bar.Top;
        return EraseEdgeBar(frame, bar);
    }

    public void SetFirstDisplay(BitmapSource? display) => _firstDisplay = display;

    public BitmapSource Finish(Action<string>? log = null)
    {
        var result = Compose(log);
        return WithFirstDisplay(result, log);
    }

    /// <summary>
    /// What the screen looked like when the stitching started, for putting that part of the
    /// first screen back into the result: what has come up over it by then - the caret of a
    /// box being typed into, a menu sticking for one frame - must not stay in the page.
    /// </summary>
    private BitmapSource WithFirstDisplay(BitmapSource result, Action<string>? log)
    {
        var display = _firstDisplay;
        if (display is null || _rawFirst is null || _firstRows is null)
            return result;
        int dispW = display.PixelWidth;
        var raw = _rawFirst;
        if (display.PixelWidth != raw.PixelWidth || display.PixelHeight != raw.PixelHeight
            || result.PixelWidth != dispW)
            return result;
        // Only the header and the first-screen rows that the first join did not redraw. For
        // example, header 60, first rows 700 and redo 12 give 748 rows, capped by both image
        // heights.
        int rows = Math.Min(result.PixelHeight, Math.Min(raw.PixelHeight,
            HeaderHeight + _firstRows.PixelHeight - _firstRedo));
        if (rows <= 0) return result;
        int stride = dispW * 4;
        var dispPx = new byte[raw.PixelHeight * stride];
        var rawPx = new byte[raw.PixelHeight * stride];
        Bgra(display).CopyPixels(dispPx, stride, 0);
        Bgra(raw).CopyPixels(rawPx, stride, 0);
        // Only where the screen still differs from how it was at the start - a hovered menu
        // that is open now but wasn't then - and only where the joins and the corrections
        // haven't set something else on top of those pixels. The rest is the page.
        var differs = new bool[rows * dispW];
        int n = 0;
        for (int i = 0; i < rows * dispW; i++)
        {
            int o = i * 4;
            // Sum of the blue, green and red differences. Alpha is not compared.
            if (Math.Abs(dispPx[o] - rawPx[o]) + Math.Abs(dispPx[o + 1] - rawPx[o + 1])
                + Math.Abs(dispPx[o + 2] - rawPx[o + 2]) > 6)
            { differs[i] = true; n++; }
        }
        if (n == 0) return result;
        // A menu is a patch - but a different screen is most of the picture, and putting
        // all of it back would wipe the page's own differences from the join.
        if (n * 4 > rows * dispW)
        {
            log?.Invoke($"hover kept: no ({n} px differ - not the same screen)");
            return result;
        }
        int h = result.PixelHeight;
        var px = new byte[h * stride];
        Bgra(result).CopyPixels(px, stride, 0);
        for (int i = 0; i < rows * dispW; i++)
            if (differs[i])
                Array.Copy(dispPx, i * 4, px, i * 4, 4);
        log?.Invoke($"hover kept: {n} px from the screen as it was at the start");
        var r = BitmapSource.Create(dispW, h, 96, 96, PixelFormats.Bgra32, null, px, stride);
        r.Freeze();
        return r;
    }

    private BitmapSource Compose(Action<string>? log)
    {
        // Fewer than BufferBeforeDetect frames arrived, so detection runs on what was buffered,
        // relaxed. With only one frame, no bands are found.
        if (_headerH < 0)
            DetectAndFlush(true);

        if (log is not null)
        {
            log($"bands: header={HeaderHeight}px footer={FooterHeight}px "
                + $"left={LeftWidth}px right={RightWidth}px strip={StripHeight}px"
                + (_relaxedJoins > 0 ? $" relaxed-joins={_relaxedJoins}" : "")
                + (_thumb is { } t ? $" thumb-removed=x{t.X0}-{t.X1}" : ""));
        }

        if (_strip is null || _full is null)
            return _firstFrame ?? throw new InvalidOperationException("No frames added.");

        // The last frame was skipped: it may still hold a few rows at the end of the page
        // that were not stitched yet.
        if (_lastFrame is not null && _prevCropped is not null
            && _lastStatus == FrameStatus.Skipped)
        {
            var lastCr = CropStrip(_lastFrame);
            // At most 64 rows are looked for at the end.
            int t = SmallTailShift(_prevCropped, lastCr, 64);
            if (t > 0)
            {
                Join(lastCr, CropRows(_lastFrame), t);
                log?.Invoke($"tail: +{t}px from the last frame");
            }
        }

        // Nothing fixed was found anywhere: the picture is already the page.
        if (HeaderHeight == 0 && FooterHeight == 0 && LeftWidth == 0 && RightWidth == 0)
            return _strip;

        // When the window side walls were found, the rows that end at each wall are the same
        // screen rectangle throughout the capture - the window repeated at the top and bottom
        // of each scroll screen - and all repeat; keep one copy at the side.
        var picture = LeftWidth > 0 || RightWidth > 0 ? ClearRepeatedSideBands() : _full;
        int contentW = picture.PixelWidth;
        int contentH = picture.PixelHeight;
        int totalH = HeaderHeight + contentH + FooterHeight;
        var visual = new DrawingVisual();
        // Nearest neighbour, so the copied pixels are not smoothed.
        RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.NearestNeighbor);
        using (var dc = visual.RenderOpen())
        {
            dc.DrawImage(picture, new Rect(0, HeaderHeight, contentW, contentH));
            if (HeaderHeight > 0 && _firstFrame is not null)
            {
                // Straight from the first captured frame, not from _strip: the strip gets the
                // join redos drawn over its top rows, and below an early window move those
                // frames no longer show the window's own screen - they show the page's.
                var headerImage = new CroppedBitmap(_firstFrame, new Int32Rect(0, 0, contentW, HeaderHeight));
                dc.DrawImage(headerImage, new Rect(0, 0, contentW, HeaderHeight));
            }
            // Footer taken straight off the final frame: the page's last lines, well clear
            // of the join seams near the middle of the strip.
            if (FooterHeight > 0 && _lastFrame is not null)
            {
                var footerImage = new CroppedBitmap(
                    _lastFrame,
                    new Int32Rect(0, _lastFrame.PixelHeight - FooterHeight, contentW, FooterHeight));
                dc.DrawImage(footerImage, new Rect(0, totalH - FooterHeight, contentW, FooterHeight));
            }
        }

        // The output is Pbgra32. WithFirstDisplay converts it through Bgra before reading it.
        var rtb = new RenderTargetBitmap(contentW, totalH, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(visual);
        rtb.Freeze();
        return rtb;
    }

    /// <summary>
    /// The picture border at the page's side walls repeats at every cut, drawing the page's
    /// edge many times. Every row below the first screen is compared, within each side band,
    /// with the first-screen row it was taken from; where they mostly agree, the matching
    /// pixels and the outer edge columns are painted with the band's usual colour, so the
    /// walls are kept only once.
    /// </summary>
    private BitmapSource ClearRepeatedSideBands()
    {
        var full = _full!;
        int W = full.PixelWidth, H = full.PixelHeight;
        int stride = W * 4;
        var px = new byte[H * stride];
        Bgra(full).CopyPixels(px, stride, 0);
        var first = Bgra(_firstRows!);
        int fh = first.PixelHeight;
        var fpx = new byte[fh * stride];

        void Band(int x0, int width, bool edgeOnRight)
        {
            if (width <= 0) return;
            var fill = BandFill(fpx, fh, stride, x0, width);
            // Rows of the first screen are left as they are. Each later row is compared with the
            // first-screen row it was taken from, and rows mapped outside that screen are skipped.
            for (int r = fh; r < H && r < _viewRow.Count; r++)
            {
                int m = _viewRow[r];
                if (m < 0 || m >= fh) continue;
                int bad = 0, tot = 0;
                // Every second column is sampled. More than one mismatch in ten skips the row: a
                // 40 px band gives 20 samples, so 3 bad samples (30 > 20) are already too many.
                for (int x = x0; x < x0 + width; x += 2)
                {
                    int a = r * stride + x * 4, b = m * stride + x * 4;
                    if (Math.Abs(px[a] - fpx[b]) + Math.Abs(px[a + 1] - fpx[b + 1])
                        + Math.Abs(px[a + 2] - fpx[b + 2]) > 30) bad++;
                    tot++;
                }
                if (bad * 10 > tot) continue;
                for (int x = x0; x < x0 + width; x++)
                {
                    int a = r * stride + x * 4, b = m * stride + x * 4;
                    // The outer 20 columns of the whole picture are painted on every accepted row,
                    // whatever the band width.
                    bool wall = edgeOnRight ? x >= W - 20 : x < 20;
                    if (Math.Abs(px[a] - fpx[b]) + Math.Abs(px[a + 1] - fpx[b + 1])
                        + Math.Abs(px[a + 2] - fpx[b + 2]) <= 30 || wall)
                        Array.Copy(fill, (x - x0) * 4, px, a, 4);
                }
            }
        }

        // fpx is filled only here, after Band is declared but before it is called. Band reads fpx
        // both through BandFill and in its row test, so this copy has to come before the two Band
        // calls.
        first.CopyPixels(fpx, stride, 0);
        Band(0, LeftWidth, false);
        Band(W - RightWidth, RightWidth, true);

        // The newest rows of _full repeat the join's seam margin - where the window edge and
        // the blocks beside it joined, a band drawn once under the frame just added - only
        // shifted. Checked against the same columns a few rows lower in the current frame and
        // taken from there, so a contradicted wall - a band raised later, a scroll that follows
        // the page's own width while the window keeps its own - stays where it is instead of
        // being painted.
        if (_firstRedo > 0 && _lastFrame is not null)
        {
            var last = Bgra(CropRows(_lastFrame));
            // The last frame's rows must match the first screen's size, since both buffers share
            // one stride and row layout.
            if (last.PixelWidth == W && last.PixelHeight == fh)
            {
                var lpx = new byte[fh * stride];
                void Settle(int x0, int width)
                {
                    if (width <= 0) return;
                    var fill = BandFill(fpx, fh, stride, x0, width);
                    // Only the last _firstRedo rows of the first screen, where the first join
                    // redrew the seam. A pixel takes the band colour when it is off by 1 to 60 and
                    // the last frame is within 8 of that colour at the same place.
                    for (int r = Math.Max(0, fh - _firstRedo); r < fh && r < H; r++)
                    {
                        for (int x = x0; x < x0 + width; x++)
                        {
                            int a = r * stride + x * 4, b = (x - x0) * 4;
                            int Off(byte[] buf, int o) =>
                                Math.Abs(buf[o] - fill[b]) + Math.Abs(buf[o + 1] - fill[b + 1])
                                + Math.Abs(buf[o + 2] - fill[b + 2]);
                            int cur = Off(px, a);
                            if (cur > 0 && cur <= 60 && Off(lpx, a) <= 8)
                                Array.Copy(fill, b, px, a, 4);
                        }
                    }
                }
                last.CopyPixels(lpx, stride, 0);
                Settle(0, LeftWidth);
                Settle(W - RightWidth, RightWidth);
            }
        }

        var res = BitmapSource.Create(W, H, 96, 96, PixelFormats.Bgra32, null, px, stride);
        res.Freeze();
        return res;
    }

    /// <summary>
    /// An image that is already Bgra32 is returned as the same instance.
    /// </summary>
    private static BitmapSource Bgra(BitmapSource b) =>
        b.Format == System.Windows.Media.PixelFormats.Bgra32
            ? b
            : new FormatConvertedBitmap(b, System.Windows.Media.PixelFormats.Bgra32, null, 0);

    /// <summary>
    /// The colour most rows of the picture show on every column - used for rows above the wall
    /// tops whose background belongs to the screen behind the sliced image.
    /// </summary>
    private static byte[] BandFill(byte[] px, int h, int stride, int x0, int width)
    {
        byte[] fill = new byte[width * 4];
        var cnt = new Dictionary<int, int>();
        for (int c = 0; c < width; c++)
        {
            cnt.Clear();
            // Every second row is sampled, and on a tie the first colour to reach the count wins.
            // The key is red, green and blue packed into one int, and alpha is always written as
            // 255.
            int best = 0xFFFFFF, bestN = 0;
            for (int r = 0; r < h; r += 2)
            {
                int o = r * stride + (x0 + c) * 4;
                int col = px[o + 2] << 16 | px[o + 1] << 8 | px[o];
                cnt.TryGetValue(col, out int n);
                cnt[col] = ++n;
                if (n > bestN) { bestN = n; best = col; }
            }
            fill[c * 4] = (byte)(best & 255);
            fill[c * 4 + 1] = (byte)(best >> 8 & 255);
            fill[c * 4 + 2] = (byte)(best >> 16);
            fill[c * 4 + 3] = 255;
        }
        return fill;
    }

    private bool DetectAndFlush(bool relaxed = false)
    {
        var fixedRegions = _buffer.Count >= 2
            ? DetectFixedRegions(_buffer, relaxed)
            : FixedRegions.None;
        // The bottom bar of the app windows never scrolls away, so it looks exactly like a
        // page's bottom lines until the page opens above or below it - it scrolls then and its
        // pixels in the capture change. A jump (jump-key or bar-drag) instead gave three
        // identical bare frames, the second chaining onto the first by FLIP's test even though
        // the page moved - and the picture gained a copy of the map's bottom. Where the page is
        // known to scroll between two of the buffered frames, the first resolvable one of them
        // decides whether the bar was the page or not.
        if (fixedRegions.Header < 8)
            for (int i = 0; i + 1 < _buffer.Count; i++)
            {
                var m = FindShift(_buffer[i], _buffer[i + 1]);
                if (m.ScrollPixels <= 0)
                    continue;
                if (m.IsConfident)
                    break;
                int hh = HeaderFromShift(_buffer[i], _buffer[i + 1], m.ScrollPixels);
                if (hh > fixedRegions.Header) { fixedRegions.Header = hh; break; }
            }
        // Clamped to 0, so -1 never comes back and buffering never resumes.
        _headerH = Math.Max(0, fixedRegions.Header);
        _footerH = fixedRegions.Footer;
        _leftW = fixedRegions.Left;
        _rightW = fixedRegions.Right;
        bool full = false;
        // The buffered frames are replayed in order, and the first of them starts the strip.
        foreach (var f in _buffer)
        {
            _lastStatus = ProcessOne(f);
            // Only a full append changes the stitched height; testing against a remembered
            // height compares a bar-cut frame with a full one.
            full |= _lastStatus == FrameStatus.FullAppended;
        }
        _buffer.Clear();
        return full;
    }

    private FrameStatus ProcessOne(BitmapSource frame)
    {
        var cropped = CropStrip(frame);
        var rows = CropRows(frame);

        if (_strip is null || _prevCropped is null)
        {
            _strip = cropped;
            _prevCropped = cropped;
            _full = rows;
            _firstRows = rows;
            _viewRow.Clear();
            for (int i = 0; i < rows.PixelHeight; i++) _viewRow.Add(i);
            return FrameStatus.Chained;
        }

        // The screen has not changed: nothing to add.
        if (CleanRowFraction(_prevCropped, cropped) >= 0.97)
            return FrameStatus.Skipped;

        var match = FindShift(_prevCropped, cropped, _lastShift);
        if (match.IsConfident && match.ScrollPixels > 0)
        {
            Join(cropped, rows, match.ScrollPixels);
            _prevCropped = cropped;
            _lastShift = match.ScrollPixels;
            if (match.Relaxed) _relaxedJoins++;
            return FrameStatus.Chained;
        }

        // A page with a fixed header or footer holds its content at the same height, so a
        // frame that changes a lot is not still noise - but seams need the real shift, and a
        // lost match waits for the window side walls to come clear of the connected windows
        // rather than stacking. Most of the page still overlapping means genuinely gone -
        // skip, as before.
        if (CleanRowFraction(_prevCropped, cropped) >= 0.4)
            return FrameStatus.Skipped;

        int oldH = _strip.PixelHeight;
        var next = ScrollingCaptureStitcher.Append(_strip, cropped);
        // How much was actually added.
        int added = next.PixelHeight - oldH;
        if (added <= 0) return FrameStatus.Skipped;
        // The overlap left part of the frame already stitched, so only the new rows are joined,
        // with the seam redrawn.
        if (added > 0 && added < cropped.PixelHeight)
            Join(cropped, rows, added);
        else
        {
            // A jump to a new screen: nothing previous left to fit the seam against.
            _strip = next;
            // added can exceed the rows' height, and AppendFull caps it there.
            AppendFull(rows, added);
        }
        _prevCropped = cropped;
        return added < cropped.PixelHeight ? FrameStatus.Chained : FrameStatus.FullAppended;
    }

    /// <summary>Adds a frame at a known shift, with the seam rows found for the join redrawn.</summary>
    private void Join(BitmapSource cropped, BitmapSource rows, int shift)
    {
        int redo = EdgeSeamRows(_prevCropped!, cropped, shift);
        // The first join: remember how many rows of the first screen it redraws.
        if (_strip!.PixelHeight == _firstRows?.PixelHeight)
            _firstRedo = redo;
        _strip = AppendKnown(_strip, cropped, shift, redo);
        AppendFull(rows, shift, redo);
    }

    /// <summary>Adds the new rows to the full-width picture and records which frame row each one came from.</summary>
    private void AppendFull(BitmapSource rows, int added, int redo = 0)
    {
        if (added <= 0 || _full is null) return;
        _full = AppendKnown(_full, rows, added, redo, LeftWidth, RightWidth);
        int total = rows.PixelHeight;
        // The new rows are the last ones of the frame. With 800 rows and 120 added, they come from
        // frame rows 680 to 799.
        for (int i = 0; i < Math.Min(added, total); i++)
            _viewRow.Add(total - Math.Min(added, total) + i);
    }

    /// <summary>The window's middle part only - the top header and bottom footer are dropped.</summary>
    private BitmapSource CropRows(BitmapSource frame)
    {
        // Only header and footer rows are removed. The side walls stay, unlike in CropStrip.
        if (HeaderHeight == 0 && FooterHeight == 0)
            return frame;

        int contentH = frame.PixelHeight - HeaderHeight - FooterHeight;
        // If fewer than 8 rows would be left, the frame is returned uncropped.
        if (contentH < 8)
            return frame;

        var cropped = new CroppedBitmap(frame, new Int32Rect(0, HeaderHeight, frame.PixelWidth, contentH));
        cropped.Freeze();
        return cropped;
    }

    private BitmapSource CropStrip(BitmapSource frame)
    {
        if (HeaderHeight == 0 && FooterHeight == 0 && LeftWidth == 0 && RightWidth == 0)
            return frame;

        int y = HeaderHeight;
        int h = frame.PixelHeight - HeaderHeight - FooterHeight;
        int x = LeftWidth;
        int w = frame.PixelWidth - LeftWidth - RightWidth;
        if (h < 8 || w < 8)
            return frame;

        var cropped = new CroppedBitmap(frame, new Int32Rect(x, y, w, h));
        cropped.Freeze();
        return cropped;
    }
}
