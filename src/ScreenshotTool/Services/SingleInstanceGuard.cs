using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace ScreenshotTool.Services;

/// <summary>
/// Keeps one Screen Slinger per Windows session.
///
/// When a file is opened from Explorer (the right-click verb) and Screen
/// Slinger is already running, the request is handed to that window and the
/// new process exits - a second process used to accumulate hotkeys, overlays
/// and memory.
///
/// The request travels through a small file with an exclusive lock, NOT a
/// Windows message: a message posted with PostMessage is dropped (message
/// queues are capped) when the existing window is busy or when several ask
/// at once - and a dropped message is exactly "the image does not open".
/// </summary>
public static class SingleInstanceGuard
{
    private const string MutexName = @"Local\ScreenshotTool.SingleInstance.7B4E9C2A";
    private static System.Threading.Mutex? _heldMutex;

    private const string ActivateEventName = @"Local\ScreenshotTool.Activate.7B4E9C2A";
    private static EventWaitHandle? _activateEvent;
    internal static string? RequestFileOverride;
    private static string RequestFile => RequestFileOverride ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "ScreenshotTool", "open-request.txt");

    // Shake gesture → the running instance quits so a new one can take over.
    private const string QuitEventName = @"Local\ScreenshotTool.Quit.7B4E9C2A";
    private static EventWaitHandle? _quitEvent;

    /// <summary>Raised on the listener thread when another launch asks this
    /// single instance to quit unconditionally (shake while unguarded).</summary>
    public static event Action? QuitRequested;

    /// <summary>Asks the running instance to quit, then takes the mutex once
    /// that instance exits. False if it never lets go in time, or nothing was
    /// listening.</summary>
    public static bool TryTakeOverFromExisting(TimeSpan timeout)
    {
        try
        {
            using var quit = EventWaitHandle.OpenExisting(QuitEventName);
            quit.Set();
        }
        catch
        {
            return false;
        }

        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            Thread.Sleep(150);
            var probe = new System.Threading.Mutex(true, MutexName, out var acquired);
            if (acquired)
            {
                _heldMutex?.Dispose();
                _heldMutex = probe; // keep it for the new process's lifetime
                return true;
            }
            probe.Dispose();
        }
        return false;
    }

    /// <summary>Raised on the listener thread when another launch hands over
    /// files to open. The argument may be empty (re-launch without a file).</summary>
    public static event Action<string[]>? ActivationRequested;

    /// <summary>Starts the background threads that wait for forwarded launches.
    /// Files that arrived while no instance was listening are handed over at
    /// start so a concurrent second launch is never lost.</summary>
    public static void StartListening()
    {
        try
        {
            _quitEvent = new EventWaitHandle(false, EventResetMode.AutoReset, QuitEventName);
            new Thread(() =>
            {
                while (true)
                {
                    _quitEvent.WaitOne();
                    QuitRequested?.Invoke();
                }
            }) { IsBackground = true, Name = "SingleInstanceQuit" }.Start();

            _activateEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ActivateEventName);
            new Thread(() =>
            {
                var startupFiles = TakeRequests();
                if (startupFiles.Length > 0) ActivationRequested?.Invoke(startupFiles);
                while (true)
                {
                    _activateEvent.WaitOne();
                    ActivationRequested?.Invoke(TakeRequests());
                }
            })
            { IsBackground = true, Name = "SingleInstanceListener" }.Start();
        }
        catch (Exception ex)
        {
            ErrorLog.LogException(ex, "SingleInstance.Listen");
        }
    }

    private static void ForwardToExisting(string[] files)
    {
        AppendRequests(files);
        try
        {
            using var ev = EventWaitHandle.OpenExisting(ActivateEventName);
            ev.Set();
        }
        catch
        {
            // Listener unavailable - fall back to surfacing the window.
            TrySurfaceExistingWindow();
        }
    }

    /// <summary>Appends under an exclusive file lock so concurrent launches
    /// (3 files via a selection = 3 processes) never overwrite one another.</summary>
    internal static void AppendRequests(string[] files)
    {
        if (files.Length == 0) return;
        try
        {
            WithRequestFile(fs =>
            {
                fs.Seek(0, SeekOrigin.End);
                using var writer = new StreamWriter(fs, leaveOpen: true);
                foreach (var f in files) writer.WriteLine(f);
            });
        }
        catch (Exception ex)
        {
            ErrorLog.LogException(ex, "SingleInstance.WriteRequest");
        }
    }

    /// <summary>Reads and clears the request file atomically (lock held across
    /// read + truncate), so a request written meanwhile is never lost.</summary>
    internal static string[] TakeRequests()
    {
        List<string> files = new();
        try
        {
            if (!File.Exists(RequestFile)) return Array.Empty<string>();
            WithRequestFile(fs =>
            {
                fs.Seek(0, SeekOrigin.Begin);
                using var reader = new StreamReader(fs, leaveOpen: true);
                for (var line = reader.ReadLine(); line is not null; line = reader.ReadLine())
                {
                    // System markers ("::RELAUNCH") are legitimate forwarded
                    // requests, not files - they must not be filtered out.
                    if (line.Length == 0) continue;
                    if (!line.StartsWith("::") && !File.Exists(line)) continue;
                    if (!files.Contains(line)) files.Add(line);
                }
                fs.SetLength(0);
            });
        }
        catch (Exception ex)
        {
            ErrorLog.LogException(ex, "SingleInstance.ReadRequest");
        }
        return files.ToArray();
    }

    /// <summary>Opens the request file with an exclusive lock, retrying briefly
    /// while another launch holds it. No silent fallback: falling back to an
    /// unshared write could truncate a concurrent launch's pending request -
    /// the exact drop this file exists to prevent.</summary>
    private static void WithRequestFile(Action<FileStream> action)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(RequestFile)!);
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                using var fileStream = new FileStream(
                    RequestFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                action(fileStream);
                return;
            }
            catch (IOException) when (attempt < 40) // ~1 s worst case
            {
                Thread.Sleep(25);
            }
        }
    }

    /// <summary>
    /// Returns true when this process is the first one (mutex acquired). False
    /// means another instance already holds it - the caller should exit.
    /// Hands <paramref name="filesToOpen"/> to that instance first, so a second
    /// Explorer launch opens the image instead of just surfacing the window.
    /// </summary>
    public static bool TryAcquireOrSurfaceExisting(string[]? filesToOpen = null)
    {
        var mutex = new System.Threading.Mutex(initiallyOwned: true, name: MutexName, createdNew: out var acquired);
        if (acquired) { _heldMutex = mutex; return true; }
        mutex.Dispose();

        ForwardToExisting(filesToOpen ?? Array.Empty<string>());
        return false;
    }

    /// <summary>Acquires the mutex without forwarding or draining requests -
    /// used by unit tests, which must never touch the real request file
    /// where a running instance waits for forwarded launches.</summary>
    public static bool TryAcquire()
    {
        var mutex = new System.Threading.Mutex(initiallyOwned: true, name: MutexName, createdNew: out var acquired);
        if (acquired) { _heldMutex = mutex; return true; }
        mutex.Dispose();
        return false;
    }

    public static void Release()
    {
        try { _heldMutex?.ReleaseMutex(); } catch { }
        try { _heldMutex?.Dispose(); } catch { }
        _heldMutex = null;
    }

    private static void TrySurfaceExistingWindow()
    {
        try
        {
            var procName = Process.GetCurrentProcess().ProcessName;
            var me = Process.GetCurrentProcess().Id;
            foreach (var proc in Process.GetProcessesByName(procName))
            {
                if (proc.Id == me) continue;
                var hwnd = proc.MainWindowHandle;
                if (hwnd == IntPtr.Zero) continue;
                if (IsIconic(hwnd)) ShowWindowAsync(hwnd, SW_RESTORE);
                SetForegroundWindow(hwnd);
                return;
            }
        }
        catch { }
    }

    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr hWnd);
    private const int SW_RESTORE = 9;
}
