using System.Collections.Specialized;
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace ScreenshotTool.Services;

/// <summary>
/// The ONE surface the app goes through for its system clipboard. Once the real clipboard is
/// forbidden (<see cref="ForbidReal"/>), ANY call into it THROWS, and names itself.
/// </summary>
public static class AppClipboard
{
    // once forbidden, EVERY call into the real clipboard THROWS.
    private static bool _realForbidden;
    /// <summary>
    /// This is one-way: nothing in this class clears the flag again.
    /// </summary>
    public static void ForbidReal() => _realForbidden = true;

    // the clipboard the app uses; by default the Windows clipboard.
    public static IClipboardPort Current { get; set; } = new WindowsClipboard();

    public sealed class WindowsClipboard : IClipboardPort
    {
        /// <summary>
        /// This counts writes rather than flagging them, so overlapping writes keep it above zero
        /// until the last one ends. It is only changed through Interlocked.
        /// </summary>
        private volatile int _writing;        // a write is in flight, even before it lands
        /// <summary>
        /// Any later write by any process bumps the system sequence number, so equality means the
        /// clipboard still holds our write.
        /// </summary>
        private uint _ownSequence;            // the sequence number AFTER our last write landed

        [DllImport("user32.dll")] private static extern bool AddClipboardFormatListener(nint window);
        [DllImport("user32.dll")] private static extern bool RemoveClipboardFormatListener(nint window);
        [DllImport("user32.dll")] private static extern bool IsClipboardFormatAvailable(uint format);
        [DllImport("user32.dll")] private static extern nint GetClipboardData(uint format);

        private static void Guard()
        {
            if (_realForbidden) throw new InvalidOperationException("The real clipboard is forbidden here.");
        }

        /// <inheritdoc />
        public bool IsFree()
        {
            Guard();
            // a message-only window owns the probe's OpenClipboard.
            if (_probeWindow == null)
                _probeWindow = new HwndSource(new HwndSourceParameters("ClipboardProbe")
                {
                    ParentWindow = MessageOnlyParent,     // HWND_MESSAGE: exists to own the clipboard, no taskbar button
                    WindowStyle = 0});
            // This fails while another window holds the clipboard open. The probe closes at once,
            // so it never keeps the clipboard itself.
            if (!OpenClipboard(_probeWindow.Handle)) return false;
            CloseClipboard();
            return true;
        }

        public bool TrySet(DataObject data)
        {
            // Only lock errors become false. Any other exception reaches the caller.
            try { SetDataObject(data); return true; }
            catch (Exception ex) when (ExportService.IsLockError(ex)) { ErrorLog.LogException(ex, "Copy/SetDataObject-Now"); return false; }
        }

        // EVERY write goes through Own, so the content it leaves is recognized as this process's own.
        public void SetDataObject(DataObject data) => Own(() => System.Windows.Clipboard.SetDataObject(data, true));
        public void SetText(string text) => Own(() => System.Windows.Clipboard.SetText(text));
        public void SetImage(BitmapSource image) => Own(() => System.Windows.Clipboard.SetImage(image));
        public void SetFileDropList(StringCollection files) => Own(() => System.Windows.Clipboard.SetFileDropList(files));
        /// <summary>
        /// Clear also goes through Own, so an emptied clipboard also counts as our own.
        /// </summary>
        public void Clear() => Own(System.Windows.Clipboard.Clear);

        private static readonly nint MessageOnlyParent = new(-3);   // HWND_MESSAGE

        private void Own(Action write)
        {
            Guard();
            Interlocked.Increment(ref _writing);
            // The sequence is read after the write lands, so it is our write's number. _writing
            // covers the gap before that.
            try { write(); _ownSequence = GetClipboardSequenceNumber(); }
            finally { Interlocked.Decrement(ref _writing); }
        }

        /// <inheritdoc />
        public bool IsOwnContent()
        {
            Guard();
            // This is true during a write, because a change notification can arrive before
            // _ownSequence is updated.
            return _writing > 0 || GetClipboardSequenceNumber() == _ownSequence;
        }

        public IDataObject GetDataObject() { Guard(); return System.Windows.Clipboard.GetDataObject(); }
        /// <summary>
        /// The Contains* probes turn a clipboard ExternalException into false. The Get* readers
        /// below do not.
        /// </summary>
        public bool ContainsText() { Guard(); try { return System.Windows.Clipboard.ContainsText(); } catch (ExternalException) { return false; } }
        public bool ContainsImage() { Guard(); try { return System.Windows.Clipboard.ContainsImage(); } catch (ExternalException) { return false; } }
        public bool ContainsData(string format) { Guard(); try { return System.Windows.Clipboard.ContainsData(format); } catch (ExternalException) { return false; } }
        public string GetText() { Guard(); return System.Windows.Clipboard.GetText(); }
        public BitmapSource? GetImage() { Guard(); return System.Windows.Clipboard.GetImage(); }
        public object? GetData(string format) { Guard(); return System.Windows.Clipboard.GetData(format); }

        public uint Sequence() { Guard(); return GetClipboardSequenceNumber(); }

        [DllImport("user32.dll", EntryPoint = "GetClipboardSequenceNumber")]
        private static extern uint GetClipboardSequenceNumber();

        // Windows' OWN enabled/disabled bit — Settings → Clipboard → Clipboard history — not a count.
        public bool IsHistoryEnabled() { Guard(); return Windows.ApplicationModel.DataTransfer.Clipboard.IsHistoryEnabled(); }

        /// <inheritdoc />
        public bool AddListener(nint window) { Guard(); return AddClipboardFormatListener(window); }

        /// <inheritdoc />
        public void RemoveListener(nint window) { Guard(); RemoveClipboardFormatListener(window); }

        /// <inheritdoc />
        public (int W, int H)? BitmapSize(nint window)
        {
            Guard();
            // This checks availability without opening the clipboard, so the common no-bitmap case
            // never contends for it.
            if (!IsClipboardFormatAvailable(CF_BITMAP)) return null;
            // three tries, 20 ms apart, while another owner holds the clipboard open.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                // Open fails while another window holds the clipboard. After three failures, about
                // 60 ms of sleeping, the result is null.
                if (!OpenClipboard(window)) { Thread.Sleep(20); continue; }
                try
                {
                    var handle = GetClipboardData(CF_BITMAP);
                    // A zero handle returns null at once, with no retry.
                    if (handle == nint.Zero) return null;
                    // GetObject returns the bytes it filled, and 0 means failure, giving null.
                    return GetObject(handle, Marshal.SizeOf<BITMAP>(), out var info) > 0
                        ? (info.Width, info.Height) : null;
                }
                finally { CloseClipboard(); }
            }
            return null;
        }

        // A CF_BITMAP handle is a bitmap handle, so GetObject reads its size as a BITMAP struct.
        [DllImport("user32.dll")] private static extern bool OpenClipboard(nint owner);
        [DllImport("user32.dll")] private static extern bool CloseClipboard();
        [DllImport("gdi32.dll", CharSet = CharSet.Unicode)] private static extern int GetObject(nint handle, int size, out BITMAP bitmap);

        private const uint CF_BITMAP = 2;

        private static HwndSource? _probeWindow;

        [StructLayout(LayoutKind.Sequential)]
        private struct BITMAP { public int Type, Width, Height, WidthBytes; public ushort Planes, BitsPixel; public nint Bits; }
    }
}
