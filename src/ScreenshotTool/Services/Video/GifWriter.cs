using System;
using System.Collections.Generic;
using System.IO;

namespace ScreenshotTool.Services.Video;

/// <summary>Animated GIF (GIF89a, LZW) from a run of frames of one size, looping forever.</summary>
public static class GifWriter
{
    public sealed class Builder
    {
        private readonly Stream _out;
        private readonly int _width, _height;
        private readonly int _delayCs;

        public int Frames { get; private set; }

        public Builder(Stream output, int width, int height, int delayMs)
        {
            _out = output;
            _width = width;
            _height = height;
            _delayCs = Math.Max(2, (int)Math.Round(delayMs / 10.0));
            Write("GIF89a"u8);
            WriteShort(width);
            WriteShort(height);
            _out.WriteByte(0); // no global colour table: every frame carries its own
            _out.WriteByte(0);
            _out.WriteByte(0);
            // NETSCAPE2.0: loop forever.
            Write([0x21, 0xFF, 0x0B]);
            Write("NETSCAPE2.0"u8);
            Write([0x03, 0x01, 0x00, 0x00, 0x00]);
        }

        /// <summary>Adds a WPF frame, scaled to the GIF's size when it differs.</summary>
        public void Add(System.Windows.Media.Imaging.BitmapSource frame)
        {
            System.Windows.Media.Imaging.BitmapSource src = frame;
            if (src.PixelWidth != _width || src.PixelHeight != _height)
                src = new System.Windows.Media.Imaging.TransformedBitmap(src,
                    new System.Windows.Media.ScaleTransform(_width / (double)src.PixelWidth, _height / (double)src.PixelHeight));
            if (src.Format != System.Windows.Media.PixelFormats.Bgra32)
                src = new System.Windows.Media.Imaging.FormatConvertedBitmap(src, System.Windows.Media.PixelFormats.Bgra32, null, 0);
            var pixels = new byte[_width * _height * 4];
            src.CopyPixels(pixels, _width * 4, 0);
            AddBgra(pixels);
        }

        /// <summary>Adds a frame of top-down BGRA pixels, <c>width * 4</c> bytes a row.</summary>
        public void AddBgra(byte[] bgra)
        {
            if (bgra.Length < _width * _height * 4) throw new ArgumentException("The frame is smaller than the GIF.", nameof(bgra));
            var (palette, indices) = Quantize(bgra, _width * _height);

            // Graphic control: keep the frame in place, show it for the delay.
            Write([0x21, 0xF9, 0x04, 0x04]);
            WriteShort(_delayCs);
            Write([0x00, 0x00]);
            // Image descriptor with a 256-entry local colour table.
            _out.WriteByte(0x2C);
            WriteShort(0); WriteShort(0);
            WriteShort(_width); WriteShort(_height);
            _out.WriteByte(0x80 | 7);
            _out.Write(palette, 0, palette.Length);
            _out.WriteByte(8);
            WriteSubBlocks(Lzw(indices, 8));
            Frames++;
        }

        public void Finish()
        {
            _out.WriteByte(0x3B);
            _out.Flush();
        }

        private void Write(ReadOnlySpan<byte> bytes) => _out.Write(bytes);
        private void WriteShort(int v) { _out.WriteByte((byte)v); _out.WriteByte((byte)(v >> 8)); }

        private void WriteSubBlocks(List<byte> data)
        {
            for (int i = 0; i < data.Count; i += 255)
            {
                int n = Math.Min(255, data.Count - i);
                _out.WriteByte((byte)n);
                for (int k = 0; k < n; k++) _out.WriteByte(data[i + k]);
            }
            _out.WriteByte(0);
        }
    }

    /// <summary>
    /// Popularity palette: the 256 most used colours at 5 bits a channel (screen content is
    /// mostly flat colours), every pixel mapped to its nearest entry. Returns the 768-byte
    /// RGB table and one index a pixel.
    /// </summary>
    internal static (byte[] palette, byte[] indices) Quantize(byte[] bgra, int count)
    {
        var histogram = new int[32768];
        for (int i = 0; i < count; i++)
            histogram[Key(bgra, i * 4)]++;
        var used = new List<int>();
        for (int k = 0; k < histogram.Length; k++)
            if (histogram[k] > 0) used.Add(k);
        used.Sort((a, b) => histogram[b].CompareTo(histogram[a]));
        int colours = Math.Min(256, used.Count);

        var palette = new byte[768];
        for (int p = 0; p < colours; p++)
        {
            int k = used[p];
            palette[p * 3] = Expand(k >> 10);
            palette[p * 3 + 1] = Expand((k >> 5) & 31);
            palette[p * 3 + 2] = Expand(k & 31);
        }

        var map = new short[32768];
        for (int u = 0; u < used.Count; u++)
        {
            int k = used[u];
            if (u < colours) { map[k] = (short)u; continue; }
            int r = k >> 10, g = (k >> 5) & 31, b = k & 31, best = 0, bestD = int.MaxValue;
            for (int p = 0; p < colours; p++)
            {
                int q = used[p];
                int dr = r - (q >> 10), dg = g - ((q >> 5) & 31), db = b - (q & 31);
                int d = 3 * dr * dr + 4 * dg * dg + 2 * db * db;
                if (d < bestD) { bestD = d; best = p; }
            }
            map[k] = (short)best;
        }

        var indices = new byte[count];
        for (int i = 0; i < count; i++)
            indices[i] = (byte)map[Key(bgra, i * 4)];
        return (palette, indices);
    }

    private static int Key(byte[] bgra, int o) => (bgra[o + 2] >> 3) << 10 | (bgra[o + 1] >> 3) << 5 | bgra[o] >> 3;
    private static byte Expand(int v5) => (byte)(v5 << 3 | v5 >> 2);

    /// <summary>GIF's variable-width LZW: codes grow from minCodeSize+1 bits up to 12, then a clear code restarts the table.</summary>
    internal static List<byte> Lzw(byte[] indices, int minCodeSize)
    {
        int clear = 1 << minCodeSize, end = clear + 1;
        var output = new List<byte>(indices.Length / 2 + 16);
        int bitBuffer = 0, bitCount = 0;
        int codeSize = minCodeSize + 1, next = end + 1;
        var table = new Dictionary<int, int>(4096);

        void Emit(int code)
        {
            bitBuffer |= code << bitCount;
            bitCount += codeSize;
            while (bitCount >= 8) { output.Add((byte)bitBuffer); bitBuffer >>= 8; bitCount -= 8; }
        }

        Emit(clear);
        if (indices.Length == 0) { Emit(end); if (bitCount > 0) output.Add((byte)bitBuffer); return output; }
        int prefix = indices[0];
        for (int i = 1; i < indices.Length; i++)
        {
            int c = indices[i];
            int key = prefix << 8 | c;
            if (table.TryGetValue(key, out int code)) { prefix = code; continue; }
            Emit(prefix);
            if (next < 4096)
            {
                table[key] = next++;
                // The decoder widens one code later than the encoder adds the entry.
                if (next > (1 << codeSize) && codeSize < 12) codeSize++;
            }
            else
            {
                Emit(clear);
                table.Clear();
                codeSize = minCodeSize + 1;
                next = end + 1;
            }
            prefix = c;
        }
        Emit(prefix);
        Emit(end);
        if (bitCount > 0) output.Add((byte)bitBuffer);
        return output;
    }
}
