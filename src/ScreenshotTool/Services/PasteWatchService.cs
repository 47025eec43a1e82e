using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace ScreenshotTool.Services;

/// <summary>
/// Detects the next paste (Ctrl+V, Win+V or Shift+Insert) once, then raises
/// <see cref="PasteDetected"/> on the UI thread so the caller can clean up.
/// </summary>
public static class PasteWatchService
{
    /// <summary>
    /// Raised on the UI thread, after the hook has already been asked to come down.
    /// </summary>
    public static event Action? PasteDetected;

    /// <summary>Whether a paste hook is currently installed — for launch diagnostics.</summary>
    public static bool IsArmed { get { lock (Gate) return _hook != IntPtr.Zero; } }

    private static readonly object Gate = new();
    private static Thread? _thread;
    private static uint _threadId;
    private static IntPtr _hook = IntPtr.Zero;
    private static int _generation;

    public static void Arm()
    {
        lock (Gate)
        {
            // Only one watcher thread at a time, so a second Arm is a logged no-op.
            if (_thread != null)
            {
                ErrorLog.LogMessage("[paste] Arm: already armed");
                return;
            }
            // The generation couples this arm to its own hooking pass. Without it a
            // Disarm during hook installation leaves _thread null, the next arm
            // installs a second hook, and both threads believe they own the hook.
            int gen = ++_generation;
            // A background thread, so an armed watch never keeps the process alive.
            _thread = new Thread(() => HookThread(gen)) { IsBackground = true, Name = "PasteWatch" };
            _thread.SetApartmentState(ApartmentState.STA);
            _thread.Start();
        }
    }

    public static void Disarm()
    {
        lock (Gate)
        {
            // Bumping the generation makes a thread still installing its hook unhook itself and
            // leave.
            _generation++;
            // Zero means no thread has published its id yet; the generation check covers that
            // case.
            if (_threadId != 0)
                PostThreadMessage(_threadId, WM_QUIT, IntPtr.Zero, IntPtr.Zero);
            _thread = null;
            _threadId = 0;
        }
    }

    private delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);

    private static void HookThread(int gen)
    {
        // The delegate is held in a local and kept alive until unhooking, so the collector cannot
        // free it while native code still calls it.
        var proc = (HookProc)Callback;
        // Thread id 0 makes the low-level hook global. Its callback runs on this thread, so this
        // thread must pump messages.
        var hook = SetWindowsHookEx(WH_KEYBOARD_LL, proc, GetModuleHandle(null), 0);
        lock (Gate)
        {
            if (gen != _generation)
            {
                // Disarmed while we were installing — take the hook back down so
                // the next arm starts from a clean slate.
                if (hook != IntPtr.Zero) UnhookWindowsHookEx(hook);
                return;
            }
            // Published under the lock so Disarm can post WM_QUIT to this thread.
            _threadId = GetCurrentThreadId();
            _hook = hook;
        }
        if (hook == IntPtr.Zero)
        {
            ErrorLog.LogMessage($"[paste] Arm FAILED, err={Marshal.GetLastWin32Error()}");
            // Cleared only if no later Arm or Disarm has taken over.
            lock (Gate) { if (gen == _generation) { _thread = null; _threadId = 0; } }
            return;
        }
        ErrorLog.LogMessage("[paste] armed - waiting for paste");

        try
        {
            // GetMessage returns 0 on WM_QUIT and -1 on error, and both end the loop.
            while (GetMessage(out var msg, IntPtr.Zero, 0, 0) > 0)
            {
                TranslateMessage(ref msg);
                DispatchMessage(ref msg);
            }
        }
        finally
        {
            UnhookWindowsHookEx(hook);
            GC.KeepAlive(proc);
            lock (Gate)
            {
                // Cleared only while it still names this thread's hook, so a newer arm's hook
                // stays reported.
                if (gen == _generation || _hook == hook) _hook = IntPtr.Zero;
            }
        }
    }

    private static readonly IntPtr WM_KEYDOWN = new(0x0100);
    private static readonly IntPtr WM_SYSKEYDOWN = new(0x0104);
    private const uint WM_QUIT = 0x0012;

    private static IntPtr Callback(int code, IntPtr wParam, IntPtr lParam)
    {
        // Negative codes must be passed on untouched. Key-ups are ignored, and Alt combinations
        // arrive as WM_SYSKEYDOWN.
        if (code >= 0 && (wParam == WM_KEYDOWN || wParam == WM_SYSKEYDOWN))
        {
            // vkCode is the first field of the low-level keyboard struct.
            int vk = Marshal.ReadInt32(lParam);
            // The high bit means the key is down right now.
            bool ctrl = (GetAsyncKeyState(VK_CONTROL) & 0x8000) != 0;
            bool shift = (GetAsyncKeyState(VK_SHIFT) & 0x8000) != 0;
            // Win+V is another paste path (clipboard history).
            bool win = (GetAsyncKeyState(VK_LWIN) & 0x8000) != 0
                    || (GetAsyncKeyState(VK_RWIN) & 0x8000) != 0;
            // Shift+Insert is the third paste chord.
            bool shiftInsert = vk == VK_INSERT && shift;
            if ((vk == VK_V && (ctrl || win)) || shiftInsert)
            {
                string how = shiftInsert ? "Shift+Insert" : ctrl ? "Ctrl+V" : "Win+V";
                // Runs on the hook thread itself, posting WM_QUIT to it, so the loop ends once
                // this callback returns.
                Disarm();
                // Marshal to the UI thread: the subscriber touches the clipboard, and the
                // hook callback must return promptly.
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
                {
                    ErrorLog.LogMessage($"[paste] {how} detected");
                    PasteDetected?.Invoke();
                });
            }
        }
        // Every key is passed on, so the paste still reaches the foreground application.
        return CallNextHookEx(IntPtr.Zero, code, wParam, lParam);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MSG
    {
        public IntPtr Hwnd;
        public uint Message;
        public IntPtr WParam;
        public IntPtr LParam;
        public uint Time;
        public int PtX, PtY;
    }

    [DllImport("user32.dll", SetLastError = true)] private static extern IntPtr SetWindowsHookEx(int idHook, HookProc proc, IntPtr hMod, uint threadId);
    [DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(IntPtr hook);
    [DllImport("user32.dll")] private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int vk);
    [DllImport("user32.dll")] private static extern int GetMessage(out MSG msg, IntPtr hwnd, uint min, uint max);
    [DllImport("user32.dll")] private static extern bool TranslateMessage(ref MSG msg);
    [DllImport("user32.dll")] private static extern IntPtr DispatchMessage(ref MSG msg);
    [DllImport("user32.dll")] private static extern bool PostThreadMessage(uint threadId, uint msg, IntPtr wParam, IntPtr lParam);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr GetModuleHandle(string? module);

    private const int WH_KEYBOARD_LL = 13;
    private const int VK_V = 0x56;
    private const int VK_INSERT = 0x2D;
    private const int VK_CONTROL = 0x11;
    private const int VK_SHIFT = 0x10;
    private const int VK_LWIN = 0x5B;
    private const int VK_RWIN = 0x5C;
}
