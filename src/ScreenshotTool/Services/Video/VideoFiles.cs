/*
 * Works with the recorder's MP4 files on Windows. It reads a clip's length either from Windows
 * media properties or by walking the MP4 box tree, decides whether a file is usable, and draws
 * stills and filmstrips from a MediaComposition. Trimming and the smaller copy both render into a
 * .partial file beside the source, check it, move it to a free name, and delete any leftover
 * partial in a finally block. The smaller copy takes its size and bitrates from SmallerPlan. The
 * GIF export takes its frame rate and width from GifPlan, then samples frames one by one into a
 * GifWriter.Builder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using Windows.Media.Editing;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Streams;
using System.Windows.Media.Imaging;

namespace ScreenshotTool.Services.Video;

/// <summary>
/// Helpers for the recorder's MP4 files: reading a length, checking for broken files,
/// thumbnails, a small copy (<see cref="MakeSmallerCopyAsync"/>) and GIF export.
/// </summary>
public static class VideoFiles
{
    /// <summary>
    /// IsVideo compares this case-insensitively, and every output name built here ends with it.
    /// </summary>
    public const string Extension = ".mp4";
    /// <summary>
    /// Video bitrate floor in bits per second, used by SmallerPlan when the budget leaves under
    /// 120000 bps for video.
    /// </summary>
    public const uint SmallerVideoFloor = 60000u;
    /// <summary>
    /// Sound bitrate for that tight case; at or below it MakeSmallerCopyAsync asks for a mono
    /// track.
    /// </summary>
    public const uint SmallerMonoAudio = 32000u;
    /// <summary>
    /// Byte caps of 20 MiB and 10 MiB, in the same units SmallerPlan and MakeSmallerCopyAsync take
    /// as targetBytes.
    /// </summary>
    public const long EmailTargetBytes = 20971520L;
    public const long ChatTargetBytes = 10485760L;

    /// <summary>
    /// TrimAsync throws when the span left after clamping is shorter than this.
    /// </summary>
    public static readonly TimeSpan MinTrimLength = TimeSpan.FromSeconds(0.5);

    /// <summary>Longest clip the GIF export accepts.</summary>
    public static readonly TimeSpan MaxGifLength = TimeSpan.FromSeconds(90);

    /// <summary>
    /// Judged only by the name: null or empty paths are false, and the file is never opened.
    /// </summary>
    public static bool IsVideo(string path) =>
        !string.IsNullOrEmpty(path)
        && Path.GetExtension(path).Equals(Extension, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A still of the video, taken 0.6 seconds in (or at the start for very short clips).
    /// </summary>
    public static BitmapSource? GetPosterFrame(string path, uint maxWidth = 640)
    {
        try
        {
            // Blocks the calling thread on each Windows async call; any failure, including a
            // missing file, is logged and yields null.
            StorageFile file = StorageFile.GetFileFromPathAsync(path).AsTask().GetAwaiter().GetResult();
            VideoProperties props = file.Properties.GetVideoPropertiesAsync().AsTask().GetAwaiter().GetResult();

            if (props.Width > 0 && props.Height > 0)
            {
                MediaClip clip = MediaClip.CreateFromFileAsync(file).AsTask().GetAwaiter().GetResult();
                var composition = new MediaComposition();
                composition.Clips.Add(clip);
                // A 5 s clip is sampled at 0.6 s, while a 1.0 s clip is sampled at zero.
                TimeSpan at = props.Duration > TimeSpan.FromSeconds(1.2) ? TimeSpan.FromSeconds(0.6) : TimeSpan.Zero;
                // Only shrinks: a 1920x1080 video with maxWidth 640 gives scale 1/3 and a 640x360
                // still, while a 320-wide video keeps scale 1.
                double scale = Math.Min(1.0, maxWidth / (double)props.Width);
                using ImageStream stream = composition.GetThumbnailAsync(
                        at, (int)(props.Width * scale), (int)(props.Height * scale),
                        VideoFramePrecision.NearestFrame).AsTask().GetAwaiter().GetResult();
                // The image bytes are copied into memory so the bitmap does not depend on the
                // Windows stream, which is disposed at the end of the block.
                using var mem = new MemoryStream();
                using (Stream src = stream.AsStreamForRead())
                    src.CopyTo(mem);
                mem.Position = 0;
                var image = new System.Windows.Media.Imaging.BitmapImage();
                image.BeginInit();
                // OnLoad decodes everything during EndInit, so disposing mem afterwards is
                // harmless; Freeze lets other threads use the bitmap.
                image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                image.StreamSource = mem;
                image.EndInit();
                image.Freeze();
                return image;
            }

            // Without a known frame size, fall back to the file's shell thumbnail.
            using var thumb = file.GetThumbnailAsync(ThumbnailMode.VideosView, maxWidth,
                ThumbnailOptions.UseCurrentScale).AsTask().GetAwaiter().GetResult();
            // A missing or empty shell thumbnail means there is no poster.
            if (thumb == null || thumb.Size == 0) return null;
            using var mem2 = new MemoryStream();
            using (Stream src = thumb.AsStreamForRead())
                src.CopyTo(mem2);
            mem2.Position = 0;
            var image2 = new System.Windows.Media.Imaging.BitmapImage();
            image2.BeginInit();
            image2.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            image2.StreamSource = mem2;
            image2.EndInit();
            image2.Freeze();
            return image2;
        }
        catch (Exception ex)
        {
            ErrorLog.LogException(ex, "VideoFiles.Poster");
            return null;
        }
    }

    /// <summary>
    /// Whether a video file is unusable: missing, smaller than a kilobyte, or without
    /// a positive duration in its MP4 header.
    /// </summary>
    public static bool LooksBroken(string path)
    {
        try
        {
            var info = new FileInfo(path);
            // Files under 1024 bytes count as broken without being parsed.
            if (!info.Exists || info.Length < 1024) return true;
            TimeSpan? duration = Mp4Duration(path);
            // A null duration (unreadable header) and a zero or negative one both count as broken.
            return duration is not { } d || d <= TimeSpan.Zero;
        }
        catch { return true; }
    }

    /// <summary>
    /// Reads the duration of an MP4 directly from its boxes (moov/mvhd). Returns null
    /// when the file cannot be read or a box runs past its parent.
    /// </summary>
    public static System.TimeSpan? Mp4Duration(string path)
    {
        try
        {
            // The sharing flags let the file be read while another handle has it open for writing
            // or deleting.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            using var r = new BinaryReader(fs);
            return FindMvhd(r, 0, fs.Length);
        }
        catch { return null; }
    }

    /// <summary>
    /// Walks the sibling boxes in [start, end). It descends into moov and reads mvhd when it meets
    /// them, and skips every other box by its size. Returns null on a malformed size or when no
    /// mvhd turns up.
    /// </summary>
    private static TimeSpan? FindMvhd(BinaryReader r, long start, long end)
    {
        long pos = start;
        while (pos + 8 <= end)
        {
            r.BaseStream.Position = pos;
            // Each box header is a 32-bit big-endian size followed by a four-character type.
            long size = ReadBE32(r);
            string type = System.Text.Encoding.ASCII.GetString(r.ReadBytes(4));
            long headerLen = 8;
            // Size 1 means a 64-bit size follows, making the header 16 bytes; size 0 means the box
            // runs to the end of the range.
            if (size == 1) { size = unchecked((long)ReadBE64(r)); headerLen = 16; }
            else if (size == 0) size = end - pos;
            // Rejecting sizes smaller than the header also guarantees that pos moves forward on
            // every pass, so the loop ends.
            if (size < headerLen || pos + size > end) return null;
            // Only the first moov is searched, and its result is returned even when it is null.
            if (type == "moov") return FindMvhd(r, pos + headerLen, pos + size);
            if (type == "mvhd")
            {
                byte ver = r.ReadByte();
                r.ReadBytes(3); // flags
                uint timescale; ulong dur;
                // Version 1 carries 64-bit creation and modification times (16 bytes) and a 64-bit
                // duration; version 0 uses 32-bit fields. Example: timescale 1000 and duration
                // 12500 give 12.5 seconds.
                if (ver == 1) { r.ReadBytes(16); timescale = ReadBE32(r); dur = ReadBE64(r); }
                else { r.ReadBytes(8); timescale = ReadBE32(r); dur = ReadBE32(r); }
                // A zero timescale would divide by zero, so it yields null instead.
                return timescale == 0 ? null : TimeSpan.FromSeconds((double)dur / timescale);
            }
            pos += size;
        }
        return null;
    }

    private static uint ReadBE32(BinaryReader r)
    {
        byte[] b = r.ReadBytes(4);
        // A short read returns 0 rather than throwing, so a truncated mvhd timescale turns into
        // null above.
        return b.Length < 4 ? 0u : (uint)(b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]);
    }

    /// <summary>
    /// C# evaluates operands left to right, so the first four bytes become the high half.
    /// </summary>
    private static ulong ReadBE64(BinaryReader r) => (ulong)ReadBE32(r) << 32 | ReadBE32(r);

    /// <summary>
    /// Unlike Mp4Duration, this asks Windows media properties, and any failure gives null.
    /// </summary>
    public static TimeSpan? GetDuration(string path)
    {
        try
        {
            StorageFile file = StorageFile.GetFileFromPathAsync(path).AsTask().GetAwaiter().GetResult();
            VideoProperties props = file.Properties.GetVideoPropertiesAsync().AsTask().GetAwaiter().GetResult();
            return props.Duration;
        }
        catch { return null; }
    }

    public static bool FailSmartTranscodeForTests { get; set; }

    /// <summary>
    /// Stands in for an encode that the hardware encoder refuses at the start.
    /// </summary>
    private static async System.Threading.Tasks.Task FailForTestsAsync()
    {
        // The delay makes the failure arrive asynchronously, after the caller is already awaiting.
        await Task.Delay(100);
        throw new System.Runtime.InteropServices.COMException(
            "test: the hardware encoder failed at the start", unchecked((int)0xC00D36B4));
    }

    /// <summary>The same name with -trim added, counting up from the second file onwards.</summary>
    public static string TrimmedPath(string path)
    {
        string directory = Path.GetDirectoryName(path)!;
        string baseName = Path.GetFileNameWithoutExtension(path);
        // A trim of a trim keeps the original base name instead of adding another -trim.
        var again = System.Text.RegularExpressions.Regex.Match(baseName, @"^(.*)-trim(-\d+)?$");
        // Example: "clip-trim-3" and "clip-trim" both reduce to "clip", so trimming a trim gives
        // clip-trim.mp4 or the next free clip-trim-N.mp4.
        if (again.Success) baseName = again.Groups[1].Value;

        string candidate = Path.Combine(directory, baseName + "-trim" + Extension);
        // Numbering starts at 2, so the candidates run clip-trim.mp4, clip-trim-2.mp4,
        // clip-trim-3.mp4, and so on.
        for (int i = 2; File.Exists(candidate); i++)
            candidate = Path.Combine(directory, $"{baseName}-trim-{i}{VideoFiles.Extension}");
        return candidate;
    }

    /// <summary>
    /// Cuts the part between <paramref name="start"/> and <paramref name="end"/> into a new file
    /// beside the clip (<see cref="TrimmedPath"/>) and returns its path; the clip itself stays.
    /// </summary>
    public static async Task<string> TrimAsync(string path, TimeSpan start, TimeSpan end)
    {
        StorageFile source = await StorageFile.GetFileFromPathAsync(path);
        MediaClip clip = await MediaClip.CreateFromFileAsync(source);
        TimeSpan length = clip.OriginalDuration;
        // An empty, reversed or overlong range falls back to the clip's full end.
        if (end <= start || end > length) end = length;
        // Example: start 10 s and end 10.3 s leave only 0.3 s, so the call throws.
        if (end - start < MinTrimLength) throw new VideoRecorderException("video.TrimFailed", null);
        clip.TrimTimeFromStart = start;
        // MediaClip trims are measured from each end, so the end point becomes the time cut off
        // the tail: a 60 s clip ending at 45 s trims 15 s.
        clip.TrimTimeFromEnd = length - end;
        var composition = new MediaComposition();
        composition.Clips.Add(clip);

        string targetPath = TrimmedPath(path);
        string directory = Path.GetDirectoryName(targetPath)!;
        // Rendering goes into a .partial file, so the final name appears only after the output has
        // been checked.
        string partialName = Path.GetFileName(targetPath) + ".partial";
        string partialPath = Path.Combine(directory, partialName);
        try
        {
            var folder = await StorageFolder.GetFolderFromPathAsync(directory);
            StorageFile partial = await folder.CreateFileAsync(partialName, CreationCollisionOption.ReplaceExisting);
            var result = await composition.RenderToFileAsync(partial, MediaTrimmingPreference.Precise);
            // A reported success is still checked with LooksBroken, which needs at least a
            // kilobyte and a positive mvhd duration.
            if (result != Windows.Media.Transcoding.TranscodeFailureReason.None || LooksBroken(partialPath))
            {
                ErrorLog.LogMessage("[video] trim: " + result);
                throw new VideoRecorderException("video.TrimFailed", null);
            }
            // If the move throws, the finally block still removes the partial file.
            File.Move(partialPath, targetPath);
            return targetPath;
        }
        finally
        {
            // Also runs on success, when the file has already moved and nothing is left; cleanup
            // errors are swallowed so they never replace the real outcome.
            try { if (File.Exists(partialPath)) File.Delete(partialPath); } catch { }
        }
    }

    /// <summary>
    /// Length of a clip that has already been written to disk, read back from it.
    /// </summary>
    public static async System.Threading.Tasks.Task<TimeSpan> ClipDurationAsync(string path)
    {
        StorageFile file = await StorageFile.GetFileFromPathAsync(path);
        MediaClip clipFile = await MediaClip.CreateFromFileAsync(file);
        // OriginalDuration is the file's full length and ignores any trim settings.
        return clipFile.OriginalDuration;
    }

    /// <summary>
    /// Thumbnail strip: <paramref name="count"/> frames spaced evenly over the whole clip,
    /// each <paramref name="height"/> pixels high.
    /// </summary>
    public static async System.Threading.Tasks.Task<List<System.Windows.Media.Imaging.BitmapSource>> FilmstripAsync(string path, int count, int height)
    {
        StorageFile file = await StorageFile.GetFileFromPathAsync(path);
        VideoProperties props = await file.Properties.GetVideoPropertiesAsync();
        MediaClip clip = await MediaClip.CreateFromFileAsync(file);
        var composition = new MediaComposition();
        composition.Clips.Add(clip);

        // Width follows the video's aspect ratio at the requested height, never below 2; with no
        // known height a 16:9 width is assumed. Example: 1920x1080 at height 90 gives 160.
        int frameWidth = props.Height > 0 ? Math.Max(2, (int)(props.Width * ((double)height / props.Height))) : height * 16 / 9;
        var frames = new List<System.Windows.Media.Imaging.BitmapSource>();

        // Each sample sits in the middle of its slot, so none lands exactly on the end.
        TimeSpan span = composition.Duration;
        for (int i = 0; i < count; i++)
        {
            // Example: a 10 s clip with count 5 is sampled at 1, 3, 5, 7 and 9 seconds.
            TimeSpan at = TimeSpan.FromTicks((long)(span.Ticks * ((i + 0.5) / count)));
            try
            {
                using ImageStream stream = await composition.GetThumbnailAsync(
                    at, frameWidth, height, VideoFramePrecision.NearestKeyFrame);
                using var mem = new MemoryStream();
                using (Stream src = stream.AsStreamForRead())
                    await src.CopyToAsync(mem);
                // An empty image is skipped without ending the strip, so the list can hold fewer
                // than count frames, even none.
                if (mem.Length > 0)
                {
                    mem.Position = 0;
                    var decoder = System.Windows.Media.Imaging.BitmapDecoder.Create(
                        mem, System.Windows.Media.Imaging.BitmapCreateOptions.None,
                        System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
                    var frame = decoder.Frames[0];
                    frame.Freeze();
                    frames.Add(frame);
                }
            }
            // An unreadable sample ends the strip with the frames read so far.
            catch (ArgumentException) { break; }
        }
        return frames;
    }

    /// <summary>Plan for the smaller copy: the height to resize to, the video bitrate and the
    /// sound bitrate that together should bring the file in under <paramref name="targetBytes"/>.</summary>
    public static (int height, uint videoBitrate, uint audioBitrate) SmallerPlan(TimeSpan length, int sourceHeight, long targetBytes, bool hasAudio)
    {
        // Clamped to at least one second, so very short or zero lengths cannot inflate the
        // per-second budget.
        double seconds = Math.Max(1, length.TotalSeconds);
        uint audio = (uint)(hasAudio ? 64000 : 0);
        // 0.92 rather than everything: containers add a few percent.
        double totalBits = targetBytes * 8 * 0.92 / seconds;
        uint floor = 120000;
        // When less than 120 kbps would remain for video, the floor drops to SmallerVideoFloor and
        // the sound to SmallerMonoAudio.
        if (totalBits - audio < floor)
        {
            floor = VideoFiles.SmallerVideoFloor;
            if (hasAudio) audio = VideoFiles.SmallerMonoAudio;
        }
        // Capped at 2.5 Mbps. The floor beats the target, so a long clip can end up over it, which
        // SmallerMissedTarget reports afterwards. Continuing the example: 1286000 minus 64000
        // leaves about 1222000 bps.
        uint video = (uint)Math.Clamp(totalBits - audio, floor, 2500000);
        // About 1222000 bps is at least 900000, so 720 lines; 450000 up to 900000 gives 540, and
        // anything lower gives 360.
        int height = video >= 900000 ? 720 : video >= 450000 ? 540 : 360;
        // Never goes above the source height unless that height is unknown (0).
        height = Math.Min(height, sourceHeight > 0 ? sourceHeight : height);
        // Clearing the low bit makes the height even: 479 becomes 478.
        return ((height & ~1), video, audio);
    }

    /// <summary>True when the copy came out larger than the cap.</summary>
    public static bool SmallerMissedTarget(long copyBytes, long targetBytes) => copyBytes > targetBytes;

    /// <summary>
    /// Saves the recording again as a smaller MP4: resized and re-encoded at a low bitrate.
    /// The original is left where it was.
    /// </summary>
    public static async Task<string> MakeSmallerCopyAsync(string path, long targetBytes, IProgress<double>? progress = null,
        System.Threading.CancellationToken cancel = default)
    {
        StorageFile source = await StorageFile.GetFileFromPathAsync(path);
        VideoProperties props = await source.Properties.GetVideoPropertiesAsync();
        Windows.Media.MediaProperties.MediaEncodingProfile recorded = await Windows.Media.MediaProperties.MediaEncodingProfile.CreateFromFileAsync(source);
        // Length comes from Windows properties, then from the mvhd header, and finally defaults to
        // one minute.
        TimeSpan length = props.Duration > TimeSpan.Zero ? props.Duration
            : Mp4Duration(path) is { } headerLength && headerLength > TimeSpan.Zero ? headerLength : TimeSpan.FromMinutes(1);
        bool hasAudio = recorded.Audio != null;

        (int height, uint videoBitrate, uint audioBitrate) = SmallerPlan(length, (int)props.Height, targetBytes, hasAudio);

        // Never more than 80% of the recording's own video bitrate.
        double available = new FileInfo(path).Length * 8 / Math.Max(0.5, length.TotalSeconds) - (hasAudio ? (int)recorded.Audio.Bitrate : 0);
        // Example: a 30 MB, 60 s file with 128 kbps audio carries about 3872000 bps of video, so
        // the cap is about 3.1 Mbps. No cap is ever set below 40 kbps, and the length divisor is
        // at least 0.5 s.
        videoBitrate = (uint)Math.Min(videoBitrate, Math.Max(40000, available * 0.80));

        // Unknown dimensions are taken as 1920x1080, and only for the aspect ratio.
        uint sourceWidth = props.Width > 0 ? props.Width : 1920;
        uint sourceHeight = props.Height > 0 ? props.Height : 1080;
        // Example: a 2560x1440 source at height 720 gives width 1280; the width is then made even
        // and at least 2.
        int width = (int)Math.Round(sourceWidth * ((double)height / sourceHeight));
        width = Math.Max(2, width & ~1);

        // The HD720p preset is only a starting point; size, bitrate and frame rate are overwritten
        // below.
        var profile = Windows.Media.MediaProperties.MediaEncodingProfile.CreateMp4(Windows.Media.MediaProperties.VideoEncodingQuality.HD720p);
        profile.Video.Width = (uint)width;
        profile.Video.Height = (uint)height;
        profile.Video.Bitrate = videoBitrate;
        // The source frame rate is kept when it is a valid ratio; otherwise the preset's rate
        // stays.
        Windows.Media.MediaProperties.MediaRatio? frameRate = recorded.Video?.FrameRate;
        if (frameRate != null && frameRate.Numerator > 0 && frameRate.Denominator > 0)
        {
            profile.Video.FrameRate.Numerator = frameRate.Numerator;
            profile.Video.FrameRate.Denominator = frameRate.Denominator;
        }
        // Without a source audio track, the profile's audio is set to null and the copy holds
        // video only.
        if (hasAudio)
        {
            profile.Audio.Bitrate = audioBitrate;
            // At the lowest sound bitrate the track goes mono.
            if (audioBitrate <= SmallerMonoAudio) profile.Audio.ChannelCount = 1;
        }
        else profile.Audio = null;

        string directory = Path.GetDirectoryName(path)!;
        string baseName = Path.GetFileNameWithoutExtension(path);
        // Named like TrimmedPath's output (name-small.mp4, then name-small-2.mp4 and upward), but
        // a copy of a -small file gains another suffix.
        string targetPath = Path.Combine(directory, $"{baseName}-small{Extension}");
        for (int i = 2; File.Exists(targetPath); i++)
            targetPath = Path.Combine(directory, $"{baseName}-small-{i}{VideoFiles.Extension}");

        string partialName = Path.GetFileName(targetPath) + ".partial";
        string partialPath = Path.Combine(directory, partialName);
        try
        {
            var folder = await StorageFolder.GetFolderFromPathAsync(directory);
            StorageFile partial = await folder.CreateFileAsync(partialName, CreationCollisionOption.ReplaceExisting);
            // Hardware encoding is requested; PrepareFileTranscodeAsync reports whether the
            // profile is usable before any encoding starts.
            var transcoder = new Windows.Media.Transcoding.MediaTranscoder
            {
                HardwareAccelerationEnabled = true,
            };
            Windows.Media.Transcoding.PrepareTranscodeResult prepared = await transcoder.PrepareFileTranscodeAsync(source, partial, profile);
            // A refused mono profile is retried once as 64 kbps stereo; other refusals are not
            // retried.
            if (!prepared.CanTranscode && profile.Audio?.ChannelCount == 1)
            {
                ErrorLog.LogMessage("[video] smaller copy: mono sound refused (" + prepared.FailureReason + "); stereo");
                profile.Audio.ChannelCount = 2;
                profile.Audio.Bitrate = 64000;
                prepared = await transcoder.PrepareFileTranscodeAsync(source, partial, profile);
            }
            if (!prepared.CanTranscode)
            {
                ErrorLog.LogMessage("[video] smaller copy: " + prepared.FailureReason);
                throw new VideoRecorderException("video.SmallerFailed", null);
            }

            {
                // Windows reports progress from 0 to 100, which is scaled to 0..1 for the caller.
                Windows.Foundation.IAsyncActionWithProgress<double> op = prepared.TranscodeAsync();
                if (progress != null) op.Progress = (_, p) => progress.Report(p / 100.0);
                // Cancelling the token cancels the Windows operation; the registration is removed
                // when this block ends.
                using var registration = cancel.Register(() => { try { op.Cancel(); } catch { } });
                // A cancelled operation surfaces as TaskCanceledException; when the token caused
                // it, it is rethrown as that token's OperationCanceledException.
                try { await op; } catch (TaskCanceledException) { cancel.ThrowIfCancellationRequested(); throw; }
            }
            // A cancel that arrives just as the encode finishes still discards the output, through
            // the finally below.
            cancel.ThrowIfCancellationRequested();
            if (new FileInfo(partialPath).Length < 1024)
            {
                // A file this small holds no usable video.
                throw new VideoRecorderException("video.SmallerFailed", null);
            }

            // The move happens only after every check, so from here on the finally finds no
            // partial file.
            File.Move(partialPath, targetPath);
            long smallerBytes = new FileInfo(targetPath).Length;
            // A copy larger than the target is still returned; the log line only notes the miss.
            ErrorLog.LogMessage($"[video] smaller copy: {width}x{height}, {videoBitrate/1000} kbps, sound {(profile.Audio != null ? profile.Audio.Bitrate / 1000 : 0)} kbps, {new FileInfo(path).Length / 1024} KB -> {smallerBytes / 1024} KB" +
                (SmallerMissedTarget(smallerBytes, targetBytes) ? $" (larger than the {targetBytes / 1024} KB target)" : ""));
            return targetPath;
        }
        finally
        {
            // The partial file is never left behind.
            try { if (File.Exists(partialPath)) { File.Delete(partialPath); } } catch { }
        }
    }

    /// <summary>
    /// How many frames per second to draw and how wide, for a clip of this length:
    /// shorter clips get more frames and more width.</summary>
    public static (int fps, int width) GifPlan(TimeSpan length)
    {
        // Example: a 30 s span gets 7 fps at 720 wide, and exactly 20 s still gets 10 fps at 800.
        if (length <= TimeSpan.FromSeconds(20))
            return (10, 800);
        if (length <= TimeSpan.FromSeconds(45))
            return (7, 720);
        return (5, 640);
    }

    /// <summary>
    /// Renders the marked part of the recording as an animated GIF, with frames decoded
    /// from the MP4 itself at the rate <see cref="GifPlan"/> gives for the clip's length.
    /// </summary>
    public static async Task MakeGifAsync(string path, TimeSpan start, TimeSpan end, string outPath, IProgress<double> progress = null, System.Threading.CancellationToken cancel = default)
    {
        StorageFile source = await StorageFile.GetFileFromPathAsync(path);
        VideoProperties props = await source.Properties.GetVideoPropertiesAsync();
        MediaClip clip = await MediaClip.CreateFromFileAsync(source);
        TimeSpan fullLength = clip.OriginalDuration;

        // A zero or negative end means the end of the clip, and an end past the clip is clamped
        // the same way.
        if (end <= TimeSpan.Zero || end > fullLength) end = fullLength;
        if (start < TimeSpan.Zero) start = TimeSpan.Zero;

        TimeSpan length = end - start;
        if (length > VideoFiles.MaxGifLength)
            throw new VideoRecorderException("video.GifTooLong", null);

        (int fps, int widthBudget) = VideoFiles.GifPlan(length);
        int width = props.Width > 0 ? (int)props.Width : 1280;
        int height = props.Height > 0 ? (int)props.Height : 720;
        // Only shrinks: 1920x1080 with a 720 budget gives scale 0.375 and 720x404 after the even
        // rounding.
        double scale = Math.Min(1.0, widthBudget / (double)width);
        int w = Math.Max(2, (int)(width * scale) & ~1);
        int h = Math.Max(2, (int)(height * scale) & ~1);

        var composition = new MediaComposition();
        composition.Clips.Add(clip);
        // The end is clamped again to the composition's own duration, so no position asks for a
        // frame beyond it.
        if (end > composition.Duration) end = composition.Duration;

        TimeSpan step = TimeSpan.FromSeconds(1.0 / fps);
        // Frames within 60 ms of the end are not requested. Example: 0 to 2 s at 5 fps samples 0,
        // 0.2, up to 1.8 s, ten frames.
        TimeSpan last = end - TimeSpan.FromMilliseconds(60);
        var positions = new List<TimeSpan>();
        {
            TimeSpan p = start;
            while (p <= last)
            {
                positions.Add(p);
                p += step;
            }
            // A span shorter than 60 ms still gets one frame, taken at start.
            if (positions.Count == 0) positions.Add(start);
        }

        // The file is closed before any failure is passed on.
        FileStream file = File.Create(outPath);
        // Any failure is held here and rethrown after the file is closed; ExceptionDispatchInfo
        // keeps its original stack trace.
        Exception caught = null;
        try
        {
            // 1000 / fps is integer division: 10 fps gives 100 and 7 fps gives 142.
            var gif = new GifWriter.Builder(
                file, w, h, 1000 / fps);

            for (int i = 0; i < positions.Count; i++)
            {
                // Checked before each frame, so cancelling stops between frames.
                cancel.ThrowIfCancellationRequested();
                ImageStream stream;
                try
                {
                    stream = await composition.GetThumbnailAsync(
                        positions[i], w, h, VideoFramePrecision.NearestFrame);
                }
                catch (ArgumentException) when (i > 0)
                {
                    // A refusal at the first position is rethrown; a refusal at any later position
                    // ends the GIF with the frames added so far.
                    ErrorLog.LogMessage($"[video] ERROR GIF: Windows refused the frame at {positions[i].TotalSeconds:0.00}s of {composition.Duration.TotalSeconds:0.00}s; the GIF ends there");
                    break;
                }

                using (stream)
                using (var mem = new MemoryStream())
                {
                    using (Stream src = stream.AsStreamForRead())
                        await src.CopyToAsync(mem);
                    // An empty image is skipped, and no progress is reported for that position.
                    if (mem.Length == 0) continue;
                    mem.Position = 0;
                    System.Windows.Media.Imaging.BitmapFrame frame = System.Windows.Media.Imaging.BitmapDecoder.Create(
                        mem, System.Windows.Media.Imaging.BitmapCreateOptions.None,
                        System.Windows.Media.Imaging.BitmapCacheOption.OnLoad).Frames[0];
                    frame.Freeze();

                    // The add runs on the thread pool; the frame was frozen, so it can be read
                    // there.
                    await Task.Run(() => gif.Add(frame));
                    progress?.Report((i + 1.0) / positions.Count);
                }
            }

            // Reached when the loop ends normally or through the break above.
            gif.Finish();
            ErrorLog.LogMessage($"[video] GIF: {gif.Frames} frames, {w}x{h}, {fps} fps, {new FileInfo(outPath).Length / 1024} KB");
        }
        catch (Exception ex)
        {
            caught = ex;
        }
        if (file != null) await file.DisposeAsync();
        if (caught != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(caught).Throw();
    }

    /// <summary>Hands the video to whatever the user's default player is.</summary>
    public static void OpenInPlayer(string path)
    {
        try
        {
            // UseShellExecute opens the file with its associated program; failures are logged, not
            // thrown.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            ErrorLog.LogException(ex, "VideoFiles.Open");
        }
    }
}
