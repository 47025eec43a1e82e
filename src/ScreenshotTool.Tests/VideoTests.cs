/*
 * Tests the video helpers: the recording limit and low-disk checks, encoded frame sizes, trim file
 * names, MP4 duration, and the GIF writer. The MP4 test builds its boxes by hand with Box and
 * Mvhd. The GIF test writes two frames to memory, finds the first image by fixed offsets, and
 * decodes its LZW data with a local decoder. It then checks that each pixel maps through the
 * palette back to the source colour.
 */
using System.IO;
using ScreenshotTool.Services.Video;
using GifBuilder = ScreenshotTool.Services.Video.GifWriter.Builder;

namespace ScreenshotTool.Tests;

public class VideoTests
{
    /// <summary>
    /// Gives each test a fresh empty folder under the temp path. A folder left from an earlier run
    /// is deleted first, so checks on existing files start clean.
    /// </summary>
    private static string TempDir(string name)
    {
        string dir = Path.Combine(Path.GetTempPath(), "snaptool-video-" + name);
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        Directory.CreateDirectory(dir);
        return dir;
    }

    [Fact]
    public void The_limit_stops_at_its_length_and_a_zero_limit_never()
    {
        Assert.True(VideoRecorder.LimitReached(TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(5)));
        Assert.False(VideoRecorder.LimitReached(TimeSpan.FromMinutes(4.9), TimeSpan.FromMinutes(5)));
        // A zero limit means no limit, even after three hours.
        Assert.False(VideoRecorder.LimitReached(TimeSpan.FromHours(3), TimeSpan.Zero));
    }

    [Fact]
    public void The_disk_is_low_below_the_threshold_and_unknown_space_never_stops()
    {
        Assert.True(VideoRecorder.IsDiskLow(VideoRecorder.LowDiskBytes - 1));
        // Free space exactly at the threshold is not low, and null (unknown space) never counts as
        // low.
        Assert.False(VideoRecorder.IsDiskLow(VideoRecorder.LowDiskBytes));
        Assert.False(VideoRecorder.IsDiskLow(null));
    }

    [Fact]
    public void Encoded_frames_are_even_capped_by_the_preset_and_by_the_encoder()
    {
        // 2560×1440 capped to 720 lines scales to 1280×720 and keeps the aspect. 801×601 with no
        // cap is cut down to even sides, giving 800×600.
        Assert.Equal((1280, 720), VideoRecorder.EncodedSize(2560, 1440, 720));
        Assert.Equal((800, 600), VideoRecorder.EncodedSize(801, 601, 0));
        // Three monitors side by side: no wider than 4096.
        var (w, h) = VideoRecorder.EncodedSize(5760, 1080, 0);
        Assert.True(w <= 4096 && w % 2 == 0 && h % 2 == 0);
    }

    [Fact]
    public void A_trim_counts_up_and_a_trim_of_a_trim_keeps_the_original_name()
    {
        string dir = TempDir("trim");
        string clip = Path.Combine(dir, "2026-01-02_10-00-00.mp4");
        // The first trim adds "-trim". Once that file exists the next one gets "-trim-2". Trimming
        // a trim strips its suffix, so numbering continues from the same base name.
        Assert.Equal(Path.Combine(dir, "2026-01-02_10-00-00-trim.mp4"), VideoFiles.TrimmedPath(clip));
        File.WriteAllText(Path.Combine(dir, "2026-01-02_10-00-00-trim.mp4"), "");
        Assert.Equal(Path.Combine(dir, "2026-01-02_10-00-00-trim-2.mp4"), VideoFiles.TrimmedPath(clip));
        Assert.Equal(Path.Combine(dir, "2026-01-02_10-00-00-trim-2.mp4"),
            VideoFiles.TrimmedPath(Path.Combine(dir, "2026-01-02_10-00-00-trim.mp4")));
    }

    private static byte[] Box(string type, params byte[][] content)
    {
        // An MP4 box is a 4-byte big-endian size that includes the 8-byte header, then the
        // 4-character type, then the content.
        int size = 8 + content.Sum(c => c.Length);
        var box = new List<byte> { (byte)(size >> 24), (byte)(size >> 16), (byte)(size >> 8), (byte)size };
        box.AddRange(System.Text.Encoding.ASCII.GetBytes(type));
        foreach (var c in content) box.AddRange(c);
        return box.ToArray();
    }

    private static byte[] Mvhd(uint timescale, uint duration)
    {
        var b = new byte[100]; // version 0: flags, two dates, timescale, duration, the rest
        // The timescale is at bytes 12–15 and the duration at 16–19, both big-endian. 2500 units
        // at 1000 per second is 2.5 s.
        b[12] = (byte)(timescale >> 24); b[13] = (byte)(timescale >> 16); b[14] = (byte)(timescale >> 8); b[15] = (byte)timescale;
        b[16] = (byte)(duration >> 24); b[17] = (byte)(duration >> 16); b[18] = (byte)(duration >> 8); b[19] = (byte)duration;
        return Box("mvhd", b);
    }

    [Fact]
    public void Mp4_length_is_read_from_moov_mvhd_and_a_cut_file_is_broken()
    {
        string dir = TempDir("mp4");
        string path = Path.Combine(dir, "clip.mp4");
        // A 1200-byte free box sits before moov, so the reader has to skip boxes by their size to
        // reach it.
        File.WriteAllBytes(path, Box("ftyp", System.Text.Encoding.ASCII.GetBytes("isom")).Concat(Box("free", new byte[1200]))
            .Concat(Box("moov", Mvhd(1000, 2500))).ToArray());
        Assert.Equal(TimeSpan.FromSeconds(2.5), VideoFiles.Mp4Duration(path));
        Assert.False(VideoFiles.LooksBroken(path));

        // Still being written: the moov box says it is longer than what is on disk.
        var cut = File.ReadAllBytes(path);
        // Removing the last 10 bytes leaves moov declaring more bytes than the file holds, so no
        // duration is returned.
        File.WriteAllBytes(path, cut.Take(cut.Length - 10).ToArray());
        Assert.Null(VideoFiles.Mp4Duration(path));
        Assert.True(VideoFiles.LooksBroken(path));
    }

    [Fact]
    public void The_gif_writer_makes_a_looping_gif89a_whose_lzw_decodes_back_to_the_frame()
    {
        const int w = 160, h = 120;
        // A fixed seed makes the frame the same on every run.
        var rnd = new Random(7);
        var bgra = new byte[w * h * 4];
        for (int i = 0; i < w * h; i++)
        {
            int c = rnd.Next(200); // 200 colours exactly representable at 5 bits a channel
            bgra[i * 4] = Expand(c % 32); bgra[i * 4 + 1] = Expand(c / 32 * 4); bgra[i * 4 + 2] = Expand(31 - c % 32); bgra[i * 4 + 3] = 255;
        }
        var ms = new MemoryStream();
        var gif = new GifBuilder(ms, w, h, 100);
        gif.AddBgra(bgra);
        gif.AddBgra(bgra);
        gif.Finish();
        var bytes = ms.ToArray();

        Assert.Equal(2, gif.Frames);
        Assert.Equal("GIF89a", System.Text.Encoding.ASCII.GetString(bytes, 0, 6));
        Assert.Contains("NETSCAPE2.0", System.Text.Encoding.ASCII.GetString(bytes));
        // 0x3B is the GIF trailer byte that ends the stream.
        Assert.Equal(0x3B, bytes[^1]);

        // First frame: GCE (8) + descriptor (10) after header (13) and loop block (19).
        int at = 13 + 19 + 8;
        // 0x2C is the image separator that starts the image descriptor.
        Assert.Equal(0x2C, bytes[at]);
        int palette = at + 10;
        // A 768-byte palette of 256 RGB entries follows the 10-byte descriptor. After it come the
        // LZW minimum code size and the data sub-blocks.
        int pos = palette + 768;
        int minCode = bytes[pos++];
        var data = new List<byte>();
        // Each sub-block is a length byte followed by that many data bytes. A zero length ends the
        // image data.
        for (int n = bytes[pos++]; n > 0; n = bytes[pos++]) { data.AddRange(bytes.Skip(pos).Take(n)); pos += n; }
        var indices = DecodeLzw(data.ToArray(), minCode);
        Assert.Equal(w * h, indices.Count);
        for (int i = 0; i < w * h; i++)
        {
            int p = palette + indices[i] * 3;
            // The palette is stored as RGB while the frame is BGRA, so byte 2 of a pixel pairs
            // with the first palette byte.
            Assert.Equal((bgra[i * 4 + 2], bgra[i * 4 + 1], bgra[i * 4]), (bytes[p], bytes[p + 1], bytes[p + 2]));
        }
    }

    /// <summary>
    /// Widens a 5-bit value to 8 bits by repeating its top bits: 31 → 255, 16 → 128 | 4 = 132.
    /// </summary>
    private static byte Expand(int v5) => (byte)(v5 << 3 | v5 >> 2);

    /// <summary>A plain GIF LZW decoder, written from the format's rules.</summary>
    private static List<int> DecodeLzw(byte[] data, int minCode)
    {
        // The clear and end codes follow the 2^minCode literal codes, and codes start one bit
        // wider than minCode. For example, minCode 8 gives clear 256, end 257 and 9-bit codes.
        int clear = 1 << minCode, end = clear + 1, size = minCode + 1, bitPos = 0;
        var table = new List<List<int>>();
        void Reset() { table.Clear(); for (int i = 0; i < clear + 2; i++) table.Add(new List<int> { i }); size = minCode + 1; }
        Reset();
        var output = new List<int>();
        List<int>? prev = null;
        while (bitPos + size <= data.Length * 8)
        {
            int code = 0;
            for (int b = 0; b < size; b++, bitPos++)
                code |= ((data[bitPos >> 3] >> (bitPos & 7)) & 1) << b;
            if (code == clear) { Reset(); prev = null; continue; }
            if (code == end) break;
            // A code not yet in the table can only be the entry about to be added: the previous
            // string plus its own first value.
            List<int> entry = code < table.Count ? table[code] : prev!.Append(prev![0]).ToList();
            output.AddRange(entry);
            // Adds the previous string plus the first value of the current one, up to 4096
            // entries.
            if (prev != null && table.Count < 4096) table.Add(prev.Append(entry[0]).ToList());
            // The code width grows once the table fills the current code space, up to the 12-bit
            // maximum.
            if (table.Count == 1 << size && size < 12) size++;
            prev = entry;
        }
        return output;
    }
}
