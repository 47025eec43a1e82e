using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ScreenshotTool.Views;

namespace ScreenshotTool.Services;

/// <summary>
/// The slinger's flourishes: a capture is a "draw", timed from the selection screen to the shot
/// and counted towards milestones; the picture flies to where it was aimed; the corner stone can
/// be pulled back and released at a window. Also the temporary files drags and pastes leave.
/// </summary>
public static class SlingEffects
{
    [StructLayout(LayoutKind.Sequential)] private struct RECT { public int Left, Top, Right, Bottom; }
    [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr hwnd, out RECT rect);

    /// <summary>How a press on the stone starts: not yet, as a file drag, or as a pull back.</summary>
    public enum PressMove { None, Drag, Pull }

    /// <summary>The drawing counts celebrated once each.</summary>
    public static readonly int[] Milestones = { 10, 25, 50, 100, 250, 500, 1000, 2500, 5000, 10000 };

    /// <summary>Whether the animations run: the Effects setting.</summary>
    public static bool On => SettingsService.Current.Effects;

    private static string TempRoot => Path.Combine(Path.GetTempPath(), "ScreenSlinger");
    private static string DragFolder => Path.Combine(TempRoot, "drag");

    // ---------------- draws and milestones ----------------

    /// <summary>Counts a capture and the time it took to draw; 0 means it was not a timed capture.</summary>
    public static void RecordDraw(double drawMs)
    {
        if (drawMs <= 0 || double.IsNaN(drawMs)) return;
        var s = SettingsService.Current;
        s.DrawCount++;
        s.DrawMsTotal += (long)Math.Round(drawMs);
    }

    /// <summary>The highest milestone reached and not celebrated yet, else 0.</summary>
    public static int MilestoneDue(int drawCount, int shownMilestone) =>
        Milestones.Where(m => m <= drawCount && m > shownMilestone).DefaultIfEmpty(0).Max();

    public static void ShowMilestone(int drawCount) =>
        ToastWindow.ShowToast(string.Format(L.T("sling.Milestone"), drawCount));

    /// <summary>The line shown on the empty canvas, by how many draws were made.</summary>
    public static string EmptyLine(int drawCount) => drawCount switch
    {
        <= 0 => L.T("sling.EmptyFirst"),
        < 10 => L.T("sling.EmptyFew"),
        < 100 => string.Format(L.T("sling.EmptyMany"), drawCount),
        _ => string.Format(L.T("sling.EmptyLegend"), drawCount),
    };

    public static string CopiedMessage() => L.T("toast.Copied");

    /// <summary>The app's mark for the empty canvas: a stone in an orange ring.</summary>
    public static ImageSource Logo()
    {
        var orange = new SolidColorBrush(Color.FromRgb(0xFF, 0x8B, 0x1F));
        var group = new DrawingGroup();
        group.Children.Add(new GeometryDrawing(null, new Pen(orange, 8), new EllipseGeometry(new Point(64, 64), 56, 56)));
        group.Children.Add(new GeometryDrawing(orange, null, new EllipseGeometry(new Point(64, 64), 22, 22)));
        var image = new DrawingImage(group);
        image.Freeze();
        return image;
    }

    /// <summary>The card that shows how many draws were made and how quick they were on average.</summary>
    public static BitmapSource MeterCard(int drawCount, long drawMsTotal)
    {
        const int W = 420, H = 160;
        double avg = drawCount > 0 ? (double)drawMsTotal / drawCount / 1000.0 : 0;
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(27, 29, 36)), null, new Rect(0, 0, W, H), 12, 12);
            dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(0xFF, 0x8B, 0x1F)), null, new Rect(0, 0, 8, H));
            var face = new Typeface("Segoe UI");
            void Text(string s, double size, double y, Brush brush) =>
                dc.DrawText(new FormattedText(s, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, face, size, brush, 1.0), new Point(28, y));
            Text("Screen Slinger", 16, 18, Brushes.Gray);
            Text(string.Format(L.T("sling.CardDraws"), drawCount), 34, 44, Brushes.White);
            Text(string.Format(L.T("sling.CardAverage"), avg.ToString("0.0", CultureInfo.CurrentCulture)), 16, 100, Brushes.LightGray);
        }
        var bitmap = new RenderTargetBitmap(W, H, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>The invitation text with the card, ready for the clipboard.</summary>
    public static DataObject MessageWithCard(string text, BitmapSource card)
    {
        var data = new DataObject();
        data.SetText(text, TextDataFormat.UnicodeText);
        data.SetImage(card);
        return data;
    }

    // ---------------- the flying shot ----------------

    /// <summary>
    /// Flies the picture from the captured region to where it went: the app's window when that is
    /// on screen (covered), else the corner where the stone appears.
    /// </summary>
    public static void Fire(BitmapSource image, Int32Rect from, IntPtr covered)
    {
        if (!On || from.Width <= 0 || from.Height <= 0) return;
        var start = new Point(from.X + from.Width / 2.0, from.Y + from.Height / 2.0);
        Point end;
        if (covered != IntPtr.Zero && GetWindowRect(covered, out var r))
            end = new Point((r.Left + r.Right) / 2.0, (r.Top + r.Bottom) / 2.0);
        else
        {
            var work = ScreenPlacement.WorkAreaAt((int)start.X, (int)start.Y);
            double inset = 100 * ScreenPlacement.ScaleAt((int)start.X, (int)start.Y);
            end = new Point(L.IsRtl ? work.X + work.Width - inset : work.X + inset, work.Y + work.Height - inset);
        }
        FireAt(image, start, end);
    }

    /// <summary>Flies a picture between two points of the physical screen.</summary>
    public static void FireAt(BitmapSource image, Point from, Point to)
    {
        if (!On) return;
        try { new SlingShotWindow(image, from, to).Show(); }
        catch (Exception ex) { ErrorLog.LogException(ex, "SlingEffects.Fire"); }
    }

    /// <summary>
    /// Where the flying picture is at t (0..1): along an arc that rises by a quarter of the
    /// distance, shrinking to a third, fading over the last quarter.
    /// </summary>
    public static (Point Position, double Scale, double Opacity) ShotAt(double t, Point from, Point to)
    {
        t = Math.Clamp(t, 0, 1);
        double e = 1 - (1 - t) * (1 - t);                  // ease out
        var d = to - from;
        double lift = 0.25 * d.Length * 4 * e * (1 - e);
        var position = new Point(from.X + d.X * e, from.Y + d.Y * e - lift);
        double scale = 1 - 0.65 * e;
        double opacity = t < 0.75 ? 1 : Math.Max(0, (1 - t) / 0.25);
        return (position, scale, opacity);
    }

    // ---------------- the stone's pull ----------------

    /// <summary>How far the stone sits from the screen's corner; further with the pull hint under it.</summary>
    public static double StoneInset(bool hasPullHint) => hasPullHint ? 20 : 12;

    /// <summary>The middle of a window in physical pixels.</summary>
    public static Point PullTargetCenter(IntPtr hwnd) =>
        GetWindowRect(hwnd, out var r) ? new Point((r.Left + r.Right) / 2.0, (r.Top + r.Bottom) / 2.0) : new Point();

    private const double StartMove = 6, ReadyPull = 40, KeepPull = 24, DragAway = 160;
    private const long HoldMs = 150;

    /// <summary>A press that moves away from the target is a pull (a sling is drawn back); any other move a drag.</summary>
    public static PressMove ClassifyPress(Vector delta, Vector toTarget)
    {
        if (delta.Length < StartMove) return PressMove.None;
        if (toTarget.Length < 1) return PressMove.Drag;
        double cos = (delta.X * toTarget.X + delta.Y * toTarget.Y) / (delta.Length * toTarget.Length);
        return cos < -0.5 ? PressMove.Pull : PressMove.Drag;
    }

    private static double Back(Vector flick, Vector toTarget) =>
        toTarget.Length < 1 ? 0 : -(flick.X * toTarget.X + flick.Y * toTarget.Y) / toTarget.Length;

    /// <summary>
    /// Ready to fire once drawn back far enough and held still for a moment; stays ready while it
    /// is still drawn back somewhat.
    /// </summary>
    public static bool PullReady(bool ready, Vector flick, Vector toTarget, long heldMs)
    {
        double back = Back(flick, toTarget);
        return ready ? back >= KeepPull : back >= ReadyPull && heldMs >= HoldMs;
    }

    /// <summary>
    /// A long yank that never settled into an aimed pull is taken as the ordinary file drag.
    /// </summary>
    public static bool PullBecomesDrag(Vector flick, bool ready) => !ready && flick.Length >= DragAway;

    // ---------------- temporary files ----------------

    /// <summary>Writes the picture as a PNG file other programs can take from a drag.</summary>
    public static string WriteDragFile(BitmapSource image)
    {
        Directory.CreateDirectory(DragFolder);
        var path = Path.Combine(DragFolder, $"Screenshot {DateTime.Now:yyyy-MM-dd HH.mm.ss}.png");
        for (int i = 2; File.Exists(path); i++)
            path = Path.Combine(DragFolder, $"Screenshot {DateTime.Now:yyyy-MM-dd HH.mm.ss} ({i}).png");
        PngSaver.Save(image, path);
        return path;
    }

    /// <summary>Removes every drag file: at start nothing can still be reading them.</summary>
    public static void DeleteDragFiles() => DeleteFiles(DragFolder, TimeSpan.Zero);

    /// <summary>Removes the drag files older than a day; recent ones may still be taken by the program they were dropped on.</summary>
    public static void DeleteOldDragFiles() => DeleteFiles(DragFolder, TimeSpan.FromDays(1));

    /// <summary>Removes the folders the pictures for mails and pastes were staged in, once a day old.</summary>
    public static void DeleteOldPasteFolders()
    {
        foreach (var root in new[] { Path.Combine(TempRoot, "mail"), Path.Combine(TempRoot, "paste") })
        {
            try
            {
                if (!Directory.Exists(root)) continue;
                foreach (var dir in Directory.GetDirectories(root))
                    if (DateTime.Now - Directory.GetLastWriteTime(dir) > TimeSpan.FromDays(1))
                        try { Directory.Delete(dir, true); } catch { }
            }
            catch (Exception ex) { ErrorLog.LogException(ex, "SlingEffects.DeleteOldPasteFolders"); }
        }
    }

    /// <summary>Removes what earlier sessions left in the temp folders (GIF copies and the like), once a day old.</summary>
    public static void DeleteOldTempLeftovers()
    {
        DeleteFiles(Path.Combine(Path.GetTempPath(), "Screen Slinger"), TimeSpan.FromDays(1));
        DeleteFiles(TempRoot, TimeSpan.FromDays(1));
    }

    private static void DeleteFiles(string folder, TimeSpan olderThan)
    {
        try
        {
            if (!Directory.Exists(folder)) return;
            foreach (var file in Directory.GetFiles(folder))
                if (olderThan == TimeSpan.Zero || DateTime.Now - File.GetLastWriteTime(file) > olderThan)
                    try { File.Delete(file); } catch { }
        }
        catch (Exception ex) { ErrorLog.LogException(ex, "SlingEffects.DeleteFiles"); }
    }
}
