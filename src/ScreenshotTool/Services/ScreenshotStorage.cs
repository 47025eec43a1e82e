using System.Collections.Concurrent;
using System.Windows;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Media.Imaging;
using ScreenshotTool.Models;
using ScreenshotTool.Services.Video;
namespace ScreenshotTool.Services
{
    public static class ScreenshotStorage
    {
        private static bool _customFolderWarned;
        private static string? _checkedFolder;   // the folder the two fields below describe
        private static bool _checkedAvailable;
        private static long _checkedAtMs;
        private const int AvailableCacheMs = 10000;   // re-check a working folder occasionally...
        private const int UnavailableCacheMs = 30000; // ...an unavailable one not so often
        private static Task<bool>? _probe;
        private static string? _probeFolder;
        private const int FirstCheckWaitOnUiMs = 2000;
        private static readonly object FolderLock = new();
        private static readonly object AwayLock = new();

        public static event Action<string>? CustomFolderUnavailable;

        /// <summary>The chosen save folder while it can be reached, otherwise the default one.</summary>
        public static string StorageFolder
        {
            get
            {
                var custom = SettingsService.Current.SaveFolder;
                if (!string.IsNullOrWhiteSpace(custom) && CustomFolderAvailable(custom)) return custom;
                return DefaultFolder;
            }
        }

        public static void ForgetFolderAvailability()
        {
            lock (FolderLock)
            {
                _checkedFolder = null;
                _probe = null;
            }
        }

        public static bool ChosenFolderUnavailable
        {
            get
            {
                var custom = SettingsService.Current.SaveFolder;
                if (string.IsNullOrWhiteSpace(custom)) return false;
                lock (FolderLock) return _checkedFolder == custom && !_checkedAvailable;
            }
        }

        // The folder check can stall on a dead network share. The UI thread used to wait for it —
        // now a probe runs off the UI thread at most once, and the UI answers from the last result.
        private static bool CustomFolderAvailable(string custom)
        {
            bool? lastKnown = null;
            Task<bool> probe;
            lock (FolderLock)
            {
                long age = Environment.TickCount64 - _checkedAtMs;
                if (_checkedFolder == custom)
                {
                    if (age < (_checkedAvailable ? AvailableCacheMs : UnavailableCacheMs)) return _checkedAvailable;
                    lastKnown = _checkedAvailable;
                }
            }
            lock (FolderLock)
            {
                if (_probe == null || _probe.IsCompleted || _probeFolder != custom)
                {
                    _probeFolder = custom;
                    _probe = Task.Run(() => ProbeCustomFolder(custom));
                }
                probe = _probe;
            }
            bool onUi = System.Windows.Application.Current?.Dispatcher.CheckAccess() ?? false;
            if (lastKnown is bool known && onUi) return known;
            try
            {
                if (probe.Wait(onUi ? FirstCheckWaitOnUiMs : UnavailableCacheMs)) return probe.Result;
            }
            catch (Exception ex) { ErrorLog.LogException(ex, "StorageFolder.Probe"); }
            return lastKnown ?? false;
        }

        private static bool ProbeCustomFolder(string custom)
        {
            bool available;
            try
            {
                Directory.CreateDirectory(custom);
                available = true;
            }
            catch (Exception ex)
            {
                ErrorLog.LogException(ex, "StorageFolder.CustomUnavailable");
                if (!_customFolderWarned)
                {
                    _customFolderWarned = true;
                    CustomFolderUnavailable?.Invoke(custom);
                }
                available = false;
            }
            lock (FolderLock)
                (_checkedFolder, _checkedAvailable, _checkedAtMs) = (custom, available, Environment.TickCount64);
            return available;
        }

        private static void MarkCustomUnavailable(string custom)
        {
            lock (FolderLock)
                (_checkedFolder, _checkedAvailable, _checkedAtMs) = (custom, false, Environment.TickCount64);
        }

        // A shot saved beside the original has no link that both sides of the base class keep.
        // Remember the paths so they can be found again: era, notebook, the Shot menu, scroll-capture.
        private static string AwayListPath => Path.Combine(AppPaths.Roaming, "ScreenshotTool", "saved-aside.txt");

        private static void NoteSavedAside(string path)
        {
            var custom = SettingsService.Current.SaveFolder;
            if (string.IsNullOrWhiteSpace(custom)) return; // no custom folder → seen without any list
            if (string.Equals(Path.GetDirectoryName(path), custom.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)) return;
            // A forbidden trial still needs a list this work can see — it is not written to disk
            // outside the partition. The default folder is the real one and stays out of it.
            if (SettingsService.RealWritesForbidden && !AppPaths.IsSandboxed) return;
            try
            {
                lock (AwayLock)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(AwayListPath)!);
                    File.AppendAllLines(AwayListPath, new[] { path });
                }
            }
            catch (Exception ex) { ErrorLog.LogException(ex, "StorageFolder.NoteSavedAside"); }
        }

        private static bool IsSavedAside(string path)
        {
            try { lock (AwayLock) return File.Exists(AwayListPath) && File.ReadAllLines(AwayListPath).Contains(path, StringComparer.OrdinalIgnoreCase); }
            catch { return false; }
        }

        /// <summary>Everything that was saved beside its original. Empty lines and paths
        /// that were deleted since are skipped, and the file rewritten from what remains.</summary>
        public static List<string> SavedAside()
        {
            try
            {
                lock (AwayLock)
                {
                    if (!File.Exists(AwayListPath)) return new();
                    var all = File.ReadAllLines(AwayListPath).Where(l => l.Length > 0).ToList();
                    var kept = all.Where(File.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                    if (kept.Count != all.Count && !(SettingsService.RealWritesForbidden && !AppPaths.IsSandboxed))
                    {
                        // Deletions are rare, the rewrite is tiny, and leaving dead lines behind
                        // would make this list look huge on someone's computer for no reason.
                        if (kept.Count == 0) File.Delete(AwayListPath);
                        else File.WriteAllLines(AwayListPath, kept);
                    }
                    return kept;
                }
            }
            catch (Exception ex) { ErrorLog.LogException(ex, "StorageFolder.SavedAside"); return new(); }
        }

        private static bool IsHistoryFile(string f)
        {
            string ext = Path.GetExtension(f).ToLowerInvariant();
            if (ext == ".mp4") return IsFinishedVideo(f);   // a recording still being written is no item yet
            return ext is ".png" or ".scs";
        }

        /// <summary>A recording that has finished. The one being written right now shows a
        /// truncated file — almost no bytes, and not yet a moov atom — which once made the
        /// history fail on every later refresh because listing it threw. Unknown counts as
        /// unfinished too; a probe that fails should never cost a slot.</summary>
        /// The last answer for a video, remembered for as long as the file stays as it was.
        private static readonly ConcurrentDictionary<string, (long Len, DateTime Modified, bool Finished)> VideoChecks
            = new(StringComparer.OrdinalIgnoreCase);

        public static bool IsFinishedVideo(string path)
        {
            try
            {
                var info = new System.IO.FileInfo(path);
                if (!info.Exists) return false;
                // A recording that gave up leaves an empty file behind — one of those still up
                // from an earlier version was taken for a clip that had never rendered a frame.
                if (info.Length == 0)
                {
                    if (IsOwnVideoName(path) && DateTime.Now - info.LastWriteTime > TimeSpan.FromMinutes(10))
                    {
                        // It will not grow into a recording; keeping it lets it cover the slot
                        // of an ordinary screenshot, where three months of them filled slot 5 —
                        // and an empty file has no way to pass for a finished one.
                        try { System.IO.File.Delete(path); ErrorLog.LogMessage("[history] removed an empty recording: " + System.IO.Path.GetFileName(path)); }
                        catch (Exception ex) { ErrorLog.LogException(ex, "History.EmptyVideo"); }
                    }
                    return false;
                }
                if (info.Length < 1024) return false;
                // a recording writes until the file itself says duration N /duration; the bytes
                // at that moment are the ones that matter, whatever the clock has been doing since
                if (VideoChecks.TryGetValue(path, out var memo) && memo.Len == info.Length && memo.Modified == info.LastWriteTimeUtc) return memo.Finished;
                bool result = VideoFiles.Mp4Duration(path) is { } duration && duration > TimeSpan.Zero;
                VideoChecks[path] = (info.Length, info.LastWriteTimeUtc, result);
                return result;
            }
            catch { return false; }
        }

        /// <summary>Own recordings in the history folder that have content but never finished.
        /// A file written to in the last minute may still be recording and is left alone.</summary>
        public static List<string> UnfinishedRecordings()
        {
            var result = new List<string>();
            try
            {
                string folder = StorageFolder;
                if (!Directory.Exists(folder)) return result;
                foreach (var f in Directory.EnumerateFiles(folder, "*.mp4"))
                {
                    if (!IsOwnVideoName(f)) continue;
                    var info = new System.IO.FileInfo(f);
                    if (info.Length < 1024) continue;
                    if (DateTime.Now - info.LastWriteTime < TimeSpan.FromMinutes(1)) continue; // possibly being written right now
                    if (IsFinishedVideo(f)) continue;                    // a real recording
                    result.Add(f);
                }
            }
            catch (Exception ex) { ErrorLog.LogException(ex, "History.Unfinished"); }
            return result;
        }

        public static bool IsOwnVideoName(string path)
            => VideoFiles.IsVideo(path) && Regex.IsMatch(System.IO.Path.GetFileNameWithoutExtension(path),
                @"^\d{4}-\d{2}-\d{2}_\d{2}-\d{2}-\d{2}(_\d+)?(-(trim|small)(-\d+)?)*$");

        private static List<string> HistoryFiles()
        {
            // The link is not mirrored from either side: when the save folder is the default one,
            // its own folder finds the file and the aside list would add it a second time.
            string folder = StorageFolder;
            var files = Directory.Exists(folder)
                ? Directory.EnumerateFiles(folder).Where(IsHistoryFile).ToList()
                : new List<string>();
            var seen = new HashSet<string>(files, StringComparer.OrdinalIgnoreCase);
            foreach (var path in SavedAside())
                if (IsHistoryFile(path) && seen.Add(path)) files.Add(path);
            return files;
        }

        private static string DefaultFolder
        {
            get
            {
                string picFolder = Path.Combine(AppPaths.Pictures, "MyScreenshotTool");
                try { Directory.CreateDirectory(picFolder); return picFolder; }
                catch { }
                // Some desktop enterprise machines deny the whole Pictures folder path,
                // while the per-user roaming app-data folder still works.
                string appDataFolder = Path.Combine(AppPaths.Roaming, "ScreenshotTool", "Screenshots");
                try { Directory.CreateDirectory(appDataFolder); return appDataFolder; }
                catch (Exception ex) { ErrorLog.LogException(ex, "StorageFolder.AppDataUnavailable"); }
                string temp = Path.Combine(Path.GetTempPath(), "ScreenshotTool");
                Directory.CreateDirectory(temp);
                return temp;
            }
        }

        public static List<Screenshot> LoadAll()
            => HistoryFiles().OrderByDescending(CaptureDate).ThenByDescending(f => f, StringComparer.OrdinalIgnoreCase)
                             .Select(LoadFromFile).Where(s => s != null).Select(s => s!).ToList();
        public static DateTime CaptureDate(string path)
        {
            try
            {
                // the filename records when the screenshot was taken — trust it, because
                // copying a file (Duplicate) stamps the copy with today's time
                if (DateTime.TryParseExact(Path.GetFileNameWithoutExtension(path), "yyyy-MM-dd_HH-mm-ss",
                        System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var taken))
                    return taken;
                if (Path.GetExtension(path).Equals(".scs", StringComparison.OrdinalIgnoreCase))
                    return ProjectDetails(path).Taken;
                return File.GetLastWriteTime(path);
            }
            catch { return File.GetLastWriteTime(path); }
        }

        /// <summary>One read of a screenshot project gives both the date the card should sort
        /// by and the background its canvas was given. Both used to open their own ZIP of the
        /// whole project, so every project was opened twice before a history card could be drawn.</summary>
        public static (DateTime Taken, string? Background) ProjectDetails(string path)
        {
            // Every card already asks for this twice — once by project id for the view's fade,
            // once when the image is loaded. Both are cache hits against the project id, so the
            // body of a non-edited project is decompressed once instead of ten times.
            string? id = ThumbnailCache.KeyFor(path);
            if (id != null && ShotDetailsCache.TryGet(id, out DateTime taken, out string? background))
                return (taken, background);
            var meta = ScreenshotProject.ReadMeta(path);
            DateTime resolved = ScreenshotProject.ResolveCapturedAt(path, meta) ?? File.GetLastWriteTime(path);
            if (id != null && meta != null) ShotDetailsCache.Put(id, resolved, meta.CanvasBackground);
            return (resolved, meta?.CanvasBackground);
        }

        public static List<string> EnumerateFilesNewestFirst()
            => HistoryFiles().OrderByDescending(CaptureDate).ThenByDescending(f => f, StringComparer.OrdinalIgnoreCase).ToList();

        /// <summary>Files actually in the history folder — what the list would show before anything was loaded.</summary>
        public static int CountScreenshots()
        {
            try
            {
                string folder = StorageFolder;
                if (!Directory.Exists(folder)) return 0;
                return Directory.EnumerateFiles(folder).Count(f => { string ext = Path.GetExtension(f).ToLowerInvariant(); return ext == ".png" || ext == ".scs"; });
            }
            catch (Exception ex) { ErrorLog.LogException(ex, "CountScreenshots"); return 0; }
        }

        public static Screenshot? LightFromPath(string path) => FromCachedThumbnail(path, null);


        /// <summary>Shot card thumbnail: uses the cached BitmapSource when available, otherwise reads PNG metadata + decodes.</summary>
        public static BitmapSource EnsureThumbnail(Screenshot shot)
        {
            if (shot.Thumbnail != null) return shot.Thumbnail;
            string? key = ThumbnailCache.KeyFor(shot.FilePath);
            if (key != null)
            {
                var cached = ThumbnailCache.TryLoad(key);
                if (cached != null) return shot.Thumbnail = cached;
            }
            // A shot whose full image was freed is rendered from what it still holds
            // rather than read back from disk.
            BitmapSource source = !shot.IsFullImageLoaded && shot.DisplayImage == null
                ? GetFullDisplayImage(shot)
                : (shot.DisplayImage ?? shot.Image);
            shot.Thumbnail = BuildThumbnail(source);
            if (key != null) { var thumb = shot.Thumbnail; Task.Run(() => ThumbnailCache.Store(key, thumb)); }
            return shot.Thumbnail;
        }

        /// <summary>Returns a light Screenshot, reusing case thumbnail when possible.</summary>
        public static Screenshot? FromCachedThumbnail(string path, BitmapSource? thumbnail)
        {
            DateTime capturedAt;
            string? canvasBackground = null;
            if (Path.GetExtension(path).Equals(".scs", StringComparison.OrdinalIgnoreCase))
            {
                var (taken, background) = ProjectDetails(path);
                capturedAt = taken;
                canvasBackground = background;
            }
            else capturedAt = File.GetLastWriteTime(path);
            var shot = new Screenshot
            {
                FilePath = path, CapturedAt = capturedAt,
                Image = VideoFiles.IsVideo(path) && thumbnail != null ? thumbnail : EmptyImage,
                // a .scs project keeps the canvas background in its screenshot.json; the editor
                // reads it from there. a png carries it in an annotations sidecar instead.
                CanvasBackground = canvasBackground,
                Thumbnail = thumbnail
            };
            // a video uses its image as the preview frame, so freeing it would leave the card blank
            if (!VideoFiles.IsVideo(path)) shot.ReleaseFullImage();
            return shot;
        }

        /// <summary>Placeholder shown where a preview frame could not be produced.</summary>
        public static BitmapSource NoPoster => EmptyImage;

        // 1x1 transparent placeholder image
        private static readonly BitmapSource EmptyImage = CreateEmpty();
        private static BitmapSource CreateEmpty()
        {
            var bmp = BitmapSource.Create(1, 1, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, new byte[4], 4);
            bmp.Freeze();
            return bmp;
        }

        /// <summary>Loads the base image directly from disk, bypassing Screenshot.ImageSource
        /// which may hold a stale in-memory edited result.</summary>
        public static BitmapSource? ReloadImageFromDisk(string path)
        {
            try
            {
                string ext = Path.GetExtension(path).ToLowerInvariant();
                if (ext == ".mp4") return VideoFiles.GetPosterFrame(path, maxWidth: 640);
                if (ext == ".scs")
                    return ScreenshotProject.LoadImageOnly(path);
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                bmp.UriSource = new Uri(path);
                bmp.EndInit();
                bmp.Freeze();
                return bmp;
            }
            catch (Exception ex) { ErrorLog.LogException(ex, "ScreenshotStorage.ReloadImageFromDisk"); return null; }
        }

        /// <summary>Reads the annotation DTOs of a shot from whichever format persisted them.</summary>
        public static IReadOnlyList<AnnotationDto>? GetAnnotationDtos(Screenshot shot)
        {
            try
            {
                if (Path.GetExtension(shot.FilePath).ToLowerInvariant() == ".scs")
                    return ScreenshotProject.Load(shot.FilePath).Annotations;
                return AnnotationSerializer.ReadSidecar(shot.FilePath).Document?.Annotations;
            }
            catch (Exception ex) { ErrorLog.LogException(ex, "ScreenshotStorage.GetAnnotationDtos"); return null; }
        }

        /// <summary>The picture to act on as it currently looks — annotations and canvas included.
        /// For a video that is its current frame; for a photo the editor's live canvas when that
        /// exact shot is open, otherwise the finished picture the thumbnail is built from. Stays
        /// null when neither can be produced, so the caller does something modest instead.</summary>
        public static BitmapSource? GetOutputImage(Screenshot shot)
        {
            if (shot.DisplayImage == null && !shot.IsVideo)
            {
                shot.ForgetLoadFailure();
                if (ReferenceEquals(shot.Image, Screenshot.MissingImage))
                {
                    FreeTier.Notice("shot.NotLoaded");
                    return null;
                }
            }
            if (IsHiding(shot))
            {
                FreeTier.Notice("shot.StillHiding");
                return null;
            }
            var live = LiveOutputForOpenShot?.Invoke(shot);
            if (live != null) return live;
            var rendered = RenderFull(shot, strict: true);
            if (rendered != null) return rendered;
            FreeTier.Notice("shot.OutputFailed");
            return null;
        }

        /// <summary>Supplied by OnPlace: the picture the editor currently shows for THIS shot,
        /// together with everything drawn on it — because the shot's own file cannot say that
        /// while an edit is unsaved, and the card menu has to act on what the screen shows.</summary>
        public static Func<Screenshot, BitmapSource?>? LiveOutputForOpenShot { get; set; }
        /// <summary>A save writes an image outside the app and later reports the new size back.
        /// Between those two events this shot's own picture file changes on disk, and anything that
        /// re-reads the old name in that window writes the task's answer into the wrong place.</summary>
        private static readonly Dictionary<string, (int Count, DateTime Since)> _hiding = new(StringComparer.OrdinalIgnoreCase);

        public static IDisposable BeginHiding(Screenshot shot)
        {
            lock (_hiding)
            {
                _hiding[shot.FilePath] = ((_hiding.TryGetValue(shot.FilePath, out var s) ? s.Count : 0) + 1, DateTime.UtcNow);
            }
            return new HidingScope(shot.FilePath);
        }

        private sealed class HidingScope : IDisposable
        {
            private readonly string _key;
            private bool _done;
            public HidingScope(string key) => _key = key;
            public void Dispose()
            {
                if (_done) return; _done = true;
                lock (_hiding)
                {
                    if (!ScreenshotStorage._hiding.TryGetValue(_key, out var s)) return;
                    if (s.Count <= 1) ScreenshotStorage._hiding.Remove(_key);
                    else ScreenshotStorage._hiding[_key] = (s.Count - 1, s.Since);
                }
            }
        }

        /// <summary>True while a tracked task still holds this shot's file. Past a minute the
        /// hold no longer counts — a failure path that lost its Dispose must not leave every
        /// later edit refusing and thereby back-logging.</summary>
        public static bool IsHiding(Screenshot shot)
        {
            if (shot == null) return false;
            lock (_hiding)
            {
                return _hiding.TryGetValue(shot.FilePath, out var s) && s.Count > 0
                    && DateTime.UtcNow - s.Since < TimeSpan.FromMinutes(1);
            }
        }

        /// <summary>Whether the shot's saved annotations could not be read at all, as opposed to
        /// there being none — a blank result is only an honest claim for the latter.</summary>
        public static bool AnnotationsUnreadable(Screenshot shot)
        {
            try
            {
                if (Path.GetExtension(shot.FilePath).Equals(".scs", StringComparison.OrdinalIgnoreCase))
                    return ScreenshotProject.Load(shot.FilePath).AnnotationsCorrupt;
                var status = AnnotationSerializer.ReadSidecar(shot.FilePath).Status;
                return status == AnnotationSerializer.SidecarStatus.Root
                    || status == AnnotationSerializer.SidecarStatus.Unreadable;
            }
            catch { return true; }
        }

        /// <summary>Whether anything was saved onto the canvas — the odd canvas sizes alone.
        /// The drawn layer holds the rest and is confirmed by reading it back on save;
        /// this is what lets a save leave alone a file nobody has given a canvas to.</summary>
        public static bool HasCanvasChange(Screenshot shot)
        {
            try
            {
                if (Path.GetExtension(shot.FilePath).Equals(".scs", StringComparison.OrdinalIgnoreCase))
                {
                    var content = ScreenshotProject.Load(shot.FilePath);
                    var (l, t, r, b) = ExtendsOf(content);
                    return l != 0 || t != 0 || r != 0 || b != 0
                        || ExportService.CanvasBackgroundBrush(content.Screenshot.CanvasBackground ?? shot.CanvasBackground) != null;
                }
                var d = AnnotationSerializer.ReadSidecar(shot.FilePath).Document;
                var (el, et, er, eb) = ExtendsOf(d);
                return el != 0 || et != 0 || er != 0 || eb != 0;
            }
            catch { return false; }
        }

        public static bool MayHaveImage(Screenshot shot)
            => shot.DisplayImage != null || shot.IsFullImageLoaded || File.Exists(shot.FilePath);

        /// <summary>The canvas sizes saved with a shot. Every reader of a project's annotations
        /// goes through these so the drawing lands the same on every surface it appears on —
        /// a nudge left at 0,0,0,0 is what put the balloon tips a pixel to the left in exports.</summary>
        public static (double L, double T, double R, double B) ExtendsOf(ProjectContent? c)
            => c == null ? default : (c.CanvasExtendLeft, c.CanvasExtendTop, c.CanvasExtendRight, c.CanvasExtendBottom);
        public static (double L, double T, double R, double B) ExtendsOf(AnnotationsDocument? d)
            => d == null ? default : (d.CanvasExtendLeft, d.CanvasExtendTop, d.CanvasExtendRight, d.CanvasExtendBottom);
        /// <summary>How many sides the saved picture was taken in from — the same on every reader.</summary>
        public static int CropsOf(ProjectContent? c) => c?.CanvasCropSides ?? 0;
        public static int CropsOf(AnnotationsDocument? d) => d?.CanvasCropSides ?? 0;
        public static BitmapSource GetFullDisplayImage(Screenshot shot)
            => RenderFull(shot, strict: false)!;

        /// <remarks>A picture that would be saved piece by piece — the caller keeps the old one
        /// instead, because a half-drawn saved picture is indistinguishable from a finished one.</remarks>
        private static BitmapSource? RenderFull(Screenshot shot, bool strict)
        {
            // Nothing to draw from. Returning the frozen card frame instead made a video's first
            // real-size preview — which triggers because the player is about to apply the save's
            // answer — draw the card's picture and its old title for the player to play.
            if (shot.DisplayImage != null) return shot.DisplayImage;
            if (shot.IsVideo) return shot.Image;
            try
            {
                IReadOnlyList<AnnotationDto>? dtos = null;
                var extends = default((double, double, double, double));
                int crops = 0;
                string? background = shot.CanvasBackground;
                if (Path.GetExtension(shot.FilePath).ToLowerInvariant() == ".scs")
                {
                    var proj = ScreenshotProject.Load(shot.FilePath);
                    if (strict && proj.AnnotationsCorrupt) return null;
                    dtos = proj.Annotations;
                    background = proj.Screenshot.CanvasBackground ?? background;
                    extends = ExtendsOf(proj);
                    crops = CropsOf(proj);
                }
                else
                {
                    var sidecar = AnnotationSerializer.ReadSidecar(shot.FilePath);
                    if (strict && (sidecar.Status == AnnotationSerializer.SidecarStatus.Root || sidecar.Status == AnnotationSerializer.SidecarStatus.Unreadable)) return null;
                    var doc = sidecar.Document;
                    dtos = doc?.Annotations;
                    extends = ExtendsOf(doc);
                    crops = CropsOf(doc);
                }
                if ((dtos != null && dtos.Count > 0) || extends != default((double, double, double, double)) || background != null)
                    // background comes from the document for an annotated shot, from the project
                    // itself for a .scs — passing null would blank any canvas set without annotations
                    return strict ? ThumbnailRenderer.FlattenOrThrow(shot.Image, dtos, extends, crops, background)
                                  : ThumbnailRenderer.Flatten(shot.Image, dtos, extends, crops, background);
            }
            catch (Exception ex) { ErrorLog.LogException(ex, "ScreenshotStorage.GetFullDisplayImage"); if (strict) return null; }
            return shot.Image;
        }

        /// <summary>The decode width of history thumbnails, fixed at a 150% DPI scale so that
        /// one bitmap serves every card size.</summary>
        public static int ThumbnailMaxWidth { get; } = ThumbnailWidthFor(1.5);

        /// <summary>The decode width the history cards need at a given DPI — the 260px largest
        /// card at that scale, and never below 320.</summary>
        public static int ThumbnailWidthFor(double dpiScale)
            => Math.Max(320, (int)Math.Ceiling(LargestCardWidth * Math.Max(1.0, dpiScale)));
        public const double LargestCardWidth = 260;

        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern uint GetDpiForSystem();
        private static double SystemDpiScale()
        {
            try { uint dpi = GetDpiForSystem(); return dpi > 0 ? dpi / 96.0 : 1.0; }
            catch { return 1.0; }
        }

        public static BitmapSource BuildThumbnail(BitmapSource source)
        {
            int w = source.PixelWidth; int h = source.PixelHeight;
            if (w <= ThumbnailMaxWidth || w <= 0 || h <= 0) { if (!source.IsFrozen && source.CanFreeze) source.Freeze(); return source; }
            double scale = (double)ThumbnailMaxWidth / w;
            var scaled = new TransformedBitmap(source, new System.Windows.Media.ScaleTransform(scale, scale));
            scaled.Freeze();
            int stride = scaled.PixelWidth * 4;
            byte[] pixels = new byte[scaled.PixelHeight * stride];
            var obj = scaled.Format != System.Windows.Media.PixelFormats.Bgra32 ? new FormatConvertedBitmap(scaled, System.Windows.Media.PixelFormats.Bgra32, null, 0) : (BitmapSource)scaled;
            obj.CopyPixels(pixels, stride, 0);
            var bmp = System.Windows.Media.Imaging.BitmapSource.Create(scaled.PixelWidth, scaled.PixelHeight,
                96, 96, System.Windows.Media.PixelFormats.Bgra32, null, pixels, stride);
            bmp.Freeze();
            return bmp;
        }

        public static (Screenshot Shot, IReadOnlyList<AnnotationDto>? Dtos, (double L, double T, double R, double B) Extends, int Crops)? LoadDecoded(string path)
        {
            try
            {
                string ext = Path.GetExtension(path).ToLowerInvariant();
                if (ext == ".mp4")
                {
                    var poster = VideoFiles.GetPosterFrame(path, maxWidth: 640) ?? EmptyImage;
                    return (new Screenshot { FilePath = path, Image = poster, CapturedAt = File.GetLastWriteTime(path) }, null,
                            ((double L, double T, double R, double B))default, 0);
                }
                if (ext == ".scs")
                {
                    var content = ScreenshotProject.Load(path);
                    return (content.Screenshot, content.Annotations, ExtendsOf(content), CropsOf(content));
                }
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                bmp.UriSource = new Uri(path);
                bmp.EndInit();
                bmp.Freeze();
                var shot = new Screenshot { FilePath = path, Image = bmp, CapturedAt = File.GetLastWriteTime(path) };
                IReadOnlyList<AnnotationDto>? dtos = null;
                var sidecar = AnnotationSerializer.ReadSidecar(path).Document;
                if (sidecar != null && sidecar.Annotations.Count > 0)
                    dtos = sidecar.Annotations;
                return (shot, dtos, ExtendsOf(sidecar), CropsOf(sidecar));
            }
            catch (Exception ex) { ErrorLog.LogException(ex, "ScreenshotStorage.LoadDecoded"); return null; }
        }

        public static Screenshot? LoadFromFile(string path)
        {
            try
            {
                string ext = Path.GetExtension(path).ToLowerInvariant();
                if (ext == ".mp4")
                    return new Screenshot { FilePath = path, Image = VideoFiles.GetPosterFrame(path, maxWidth: 640) ?? EmptyImage, CapturedAt = File.GetLastWriteTime(path) };
                if (ext == ".scs")
                {
                    var content = ScreenshotProject.Load(path);
                    var (cl, ct, cr, cb) = ExtendsOf(content);
                    if (content.Annotations.Count > 0 || cl != 0 || ct != 0 || cr != 0 || cb != 0 || content.Screenshot.CanvasBackground != null)
                        content.Screenshot.DisplayImage = ThumbnailRenderer.Flatten(content.Screenshot.Image, content.Annotations, (cl, ct, cr, cb), CropsOf(content), content.Screenshot.CanvasBackground);
                    return content.Screenshot;
                }
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                bmp.UriSource = new Uri(path);
                bmp.EndInit();
                bmp.Freeze();
                var shot = new Screenshot
                {
                    FilePath = path,
                    Image = bmp,
                    CapturedAt = File.GetLastWriteTime(path),
                };
                var sidecar = AnnotationSerializer.ReadSidecar(path).Document;
                if (sidecar != null)
                {
                    var (sl, st, sr, sb) = ExtendsOf(sidecar);
                    if (sidecar.Annotations.Count > 0 || sl != 0 || st != 0 || sr != 0 || sb != 0)
                        shot.DisplayImage = ThumbnailRenderer.Flatten(bmp, sidecar.Annotations, (sl, st, sr, sb), CropsOf(sidecar), null);
                }
                return shot;
            }
            catch (Exception ex)
            {
                ErrorLog.LogException(ex, "ScreenshotStorage.LoadFromFile");
                return null;
            }
        }

        public static Screenshot? Duplicate(Screenshot source)
        {
            bool heldForEditing = EditableShots.IsLocked(source.FilePath);
            string dir = Path.GetDirectoryName(source.FilePath) ?? StorageFolder;
            string ext = Path.GetExtension(source.FilePath);
            DateTime now = DateTime.Now;
            string baseName = now.ToString("yyyy-MM-dd_HH-mm-ss") + "_copy";
            string dest = Path.Combine(dir, baseName + ext);
            int suffix = 1;
            while (File.Exists(dest)) dest = Path.Combine(dir, $"{baseName}_{suffix++}" + ext);
            File.Copy(source.FilePath, dest);
            ShotImageHistory.Copy(source.FilePath, dest);
            if (IsSavedAside(source.FilePath)) NoteSavedAside(dest);
            string sourceJson = HasOwnSidecar(source.FilePath) ? AnnotationSerializer.ReadSidecar(source.FilePath).Path : "";
            if (sourceJson.Length > 0 && File.Exists(sourceJson))
            {
                string jsonDest = AnnotationSerializer.ReadSidecar(dest).Path;
                File.Copy(sourceJson, jsonDest);
            }
            // A copied project gets an id of its own unless the original is held for editing.
            if (!heldForEditing && ext.Equals(".scs", StringComparison.OrdinalIgnoreCase))
            {
                try { EditableShots.NoteNewCapture(ScreenshotProject.AssignNewId(dest)); }
                catch (Exception ex) { ErrorLog.LogException(ex, "Duplicate.AssignId"); }
            }
            return LoadFromFile(dest) ?? new Screenshot { FilePath = dest, Image = source.Image, CapturedAt = now };
        }

        public static Screenshot? DuplicateVideo(Screenshot source)
        {
            string dir = Path.GetDirectoryName(source.FilePath) ?? StorageFolder;
            string ext = Path.GetExtension(source.FilePath);
            string baseName = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + "_copy";
            string dest = Path.Combine(dir, baseName + ext);
            int suffix = 1;
            while (File.Exists(dest)) dest = Path.Combine(dir, $"{baseName}_{suffix++}" + ext);
            File.Copy(source.FilePath, dest);
            File.SetLastWriteTime(dest, DateTime.Now);
            return RegisterVideo(dest, source.Image);
        }

        /// <summary>Brings a clip that is already on disk into the gallery — a recording, or a
        /// trimmed copy of one. Like a copied screenshot it has no link of its own to the folder,
        /// and no file of its own to look a missing poster up in.</summary>
        public static Screenshot RegisterVideo(string path, BitmapSource? poster)
        {
            NoteSavedAside(path);
            return new Screenshot
            {
                FilePath = path,
                Image = poster ?? VideoFiles.GetPosterFrame(path, maxWidth: 640) ?? EmptyImage,
                CapturedAt = File.GetLastWriteTime(path),
            };
        }

        /// <summary>Stores a new picture (a capture, a paste, a new canvas) as a project in the
        /// history folder, editable as a new capture, with its thumbnail cached.</summary>
        public static Screenshot Save(BitmapSource image)
        {
            string folder = StorageFolder;
            Directory.CreateDirectory(folder);
            DateTime now = DateTime.Now;
            string baseName = now.ToString("yyyy-MM-dd_HH-mm-ss");
            string path = Path.Combine(folder, baseName + ".scs");
            int suffix = 1;
            while (File.Exists(path)) path = Path.Combine(folder, $"{baseName}_{suffix++}.scs");
            string id = ScreenshotProject.Save(path, image, Array.Empty<ScreenshotTool.Drawing.Annotation>(), capturedAt: now);
            try { EditableShots.NoteNewCapture(id); }
            catch (Exception ex) { ErrorLog.LogException(ex, "Save.NoteNewCapture"); }
            var shot = new Screenshot { FilePath = path, Image = image, CapturedAt = now, Thumbnail = BuildThumbnail(image) };
            string? key = ThumbnailCache.KeyFor(path);
            if (key != null) { var thumb = shot.Thumbnail; Task.Run(() => ThumbnailCache.Store(key, thumb)); }
            return shot;
        }

        public static string NewVideoPath()
        {
            string folder = StorageFolder;
            Directory.CreateDirectory(folder);
            string baseName = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
            string path = Path.Combine(folder, baseName + ".mp4");
            int suffix = 1;
            while (File.Exists(path)) path = Path.Combine(folder, $"{baseName}_{suffix++}.mp4");
            return path;
        }

        public static event Action<string>? BeforeDelete;

        /// <returns>true when the file was actually removed</returns>
        public static bool Delete(Screenshot screenshot, bool keepForUndo = false)
        {
            try { BeforeDelete?.Invoke(screenshot.FilePath); }
            catch (Exception ex) { ErrorLog.LogException(ex, "Delete.BeforeDelete"); }
            string? sidecarToRestore = null;
            if (keepForUndo && HasOwnSidecar(screenshot.FilePath))
            {
                var sidecarToKeep = AnnotationSerializer.ReadSidecar(screenshot.FilePath);
                if (File.Exists(sidecarToKeep.Path)) sidecarToRestore = sidecarToKeep.Path;
            }
            if (keepForUndo)
                // Copied only now: an earlier version sat while the card was still waiting,
                // and every delete the user then cancelled filled the cache for nothing.
                DeletedShots.KeepBeforeDelete(screenshot.FilePath, sidecarToRestore);
            bool fileRemoved = DeleteFile(screenshot.FilePath, "Delete screenshot file");
            if (!fileRemoved)
            {
                if (keepForUndo) DeletedShots.ForgetLast(screenshot.FilePath);
                return false;
            }
            if (!HasOwnSidecar(screenshot.FilePath)) return true;

            // .scs stores annotations inside the project file, which was removed with it
            // A fresh call is made on every pass instead of reusing the one before it:
            // between the delete and the next pass an editor window can already have read
            // an empty name, rewritten the name and opened it for reading — and that very
            // window would then be timed out against its own handle, clearing a name it
            // owns. Busy is a live name; only the other two may be removed while anyone
            // who would care has let go of it.
            for (int attempt = 0; ; attempt++)
            {
                var sidecar = AnnotationSerializer.ReadSidecar(screenshot.FilePath);
                if (sidecar.Status != AnnotationSerializer.SidecarStatus.Busy)
                {
                    DeleteFile(sidecar.Path, "Delete sidecar file");
                    if (!File.Exists(sidecar.Path)) return true;
                }
                if (attempt == SidecarDeleteAttempts - 1) return true;
                System.Threading.Thread.Sleep(SidecarDeleteDelayMs);
            }
        }

        private const int SidecarDeleteAttempts = 3;
        private const int SidecarDeleteDelayMs = 200;
        /// <summary>A screenshot taken by an older version landed in the default folder even
        /// when that folder was somewhere else — and every screen that asks whether a file is
        /// gone (recently deleted, outside the gallery, one card or many) asked which folder
        /// it was in by looking at the current setting alone. A file left behind by such a
        /// relocation read as already gone, and a new shot with the same timestamp took its
        /// place without a single warning. Knowing both answers is what tells the two apart.</summary>
        public static bool IsOldHistoryPng(string path)
        {
            // GetFullPath before the comparison: one folder can arrive with forward slashes,
            // a trailing slash, or differently-written casing — and a false negative here once
            // decided that a freshly taken shot had already been deleted, letting the new one
            // take its place without any warning.
            static string Norm(string p) => Path.GetFullPath(p).TrimEnd('\\', '/');
            try
            {
                if (!Path.GetExtension(path).Equals(".png", StringComparison.OrdinalIgnoreCase)) return false;
                string folder = Norm(Path.GetDirectoryName(path) ?? "");
                return string.Equals(folder, Norm(StorageFolder), StringComparison.OrdinalIgnoreCase)
                    || string.Equals(folder, Norm(DefaultFolder), StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        public static void WritePngAtomically(string path, BitmapSource image)
        {
            // A placeholder here would publish a "saved" 64×64 file in place of a missing original.
            if (ReferenceEquals(image, Screenshot.MissingImage))
                throw new IOException(L.T("msg.ImageNotLoaded"));
            string temp = path + ".tmp";
            try
            {
                using (var fs = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    var encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(image));
                    encoder.Save(fs);
                    // without flush the bytes can still sit in the page cache when the rename
                    // is made — after a power loss that leaves a file that opens as nothing
                    fs.Flush(flushToDisk: true);
                }
                // the finished file takes the original's name in one step, so a reader never
                // sees a half-written picture
                File.Move(temp, path, overwrite: true);
            }
            finally
            {
                try { if (File.Exists(temp)) File.Delete(temp); } catch { }
            }
        }

        public static bool WillDeletePermanently(Screenshot screenshot)
            => !RecycleBin.CanRecycle(screenshot.FilePath);

        private static bool HasOwnSidecar(string path)
            => !Path.GetExtension(path).Equals(".scs", StringComparison.OrdinalIgnoreCase)
            && !VideoFiles.IsVideo(path);

        private static bool DeleteFile(string path, string context)
        {
            try
            {
                if (!File.Exists(path)) return true;
                if (RecycleBin.CanRecycle(path))
                    return RecycleBin.TryDelete(path, recycle: true) || !File.Exists(path);
                File.Delete(path);
                return !File.Exists(path);
            }
            catch (Exception ex)
            {
                ErrorLog.LogException(ex, context);
                return !File.Exists(path);
            }
        }

        public static Screenshot Rename(Screenshot screenshot, string newBaseName)
        {
            string folder = Path.GetDirectoryName(screenshot.FilePath)!;
            string newPath = Path.Combine(folder, newBaseName + Path.GetExtension(screenshot.FilePath));
            if (string.Equals(newPath, screenshot.FilePath, StringComparison.OrdinalIgnoreCase))
                return screenshot;   // the name given is this file's own — not a name taken by another
            if (File.Exists(newPath))
                throw new IOException(L.T("msg.NameTaken"));
            bool ownSidecar = HasOwnSidecar(screenshot.FilePath);
            // Left behind from an earlier shot under this name — a move would fail, and an
            // exception out of an ordinary command goes to the global handler, which treats
            // it as a bug to report rather than a rename that did not go through.
            string sidecarTarget = ownSidecar ? ClearSidecarTarget(newPath, folder, newBaseName) : "";
            string sidecarSource = ownSidecar ? AnnotationSerializer.ReadSidecar(screenshot.FilePath).Path : "";
            bool sidecarExists = ownSidecar && File.Exists(sidecarSource);
            if (sidecarExists) File.Move(sidecarSource, sidecarTarget);
            try { File.Move(screenshot.FilePath, newPath); }
            catch { if (sidecarExists) File.Move(sidecarTarget, sidecarSource); throw; }
            ExportService.MoveSaveTarget(screenshot.FilePath, newPath);
            if (IsSavedAside(screenshot.FilePath)) NoteSavedAside(newPath);
            // A rename is not a new capture — keep the image already decoded rather than
            // reporting a placeholder until calling code remembers to refresh it.
            bool imageLoaded = screenshot.IsFullImageLoaded;
            var renamed = new Screenshot
            {
                FilePath = newPath,
                Image = imageLoaded ? screenshot.Image : Screenshot.MissingImage,
                CapturedAt = screenshot.CapturedAt,
                DisplayImage = screenshot.DisplayImage,
                Thumbnail = screenshot.Thumbnail,
                CanvasBackground = screenshot.CanvasBackground,
                ImageDirty = screenshot.ImageDirty,
            };
            if (!imageLoaded) renamed.ReleaseFullImage();   // decoded from the old name — would otherwise keep a varying key
            return renamed;
        }

        // The annotations do not live in a fixed place any more — a pattern written
        // for the old location finds nothing and never removes the leftover file.
        /// <summary>Frees the name for a new sidecar. A leftover that cannot be wrong is
        /// taken out of the way; one that could be is left to block the rename instead.</summary>
        private static string ClearSidecarTarget(string newPath, string folder, string newBaseName)
        {
            var read = AnnotationSerializer.ReadSidecar(newPath);
            if (read.Status == AnnotationSerializer.SidecarStatus.Busy) throw new IOException(L.T("msg.NameBusy"));
            if (read.Status == AnnotationSerializer.SidecarStatus.None) return read.Path;
            // This project's own name said "none" to the reader — it is not a leftover, the
            // shot carries its annotations inside the file and the sidecar is another project's.
            if (System.IO.Directory.EnumerateFiles(folder, newBaseName + ".*")
                .Any(f => !f.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                          && string.Equals(Path.GetFileNameWithoutExtension(f), newBaseName,
                                           StringComparison.OrdinalIgnoreCase))
                && string.Equals(read.Path, Path.ChangeExtension(newPath, ".json"), StringComparison.OrdinalIgnoreCase))
                throw new IOException(L.T("msg.NameTaken"));
            DeleteFile(read.Path, "Delete stale sidecar");
            if (File.Exists(read.Path)) throw new IOException(L.T("msg.NameBusy"));
            return AnnotationSerializer.ReadSidecar(newPath).Path;
        }
    }
}
