using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace ScreenshotTool.Services;

/// <summary>
/// Sharing a screenshot via mail: the default desktop client when one can
/// actually take an attachment, otherwise Gmail's compose window (the
/// fallback most machines end up on). For web mail: compose URL in the
/// browser, wait for the browser to own the foreground, then SetFocus() the
/// message body.
/// </summary>
public static class EmailService
{
    public const string Auto = "Auto";
    public const string Gmail = "Gmail";
    public const string OutlookWeb = "OutlookWeb";
    public const string Desktop = "Desktop";

    /// <summary>
    /// Maps a saved setting to the provider to use now. Only Gmail, OutlookWeb or Desktop come
    /// back; Auto and any unknown string go through the Auto rules.
    /// </summary>
    public static string ResolveProvider(string setting)
    {
        if (setting == Gmail || setting == OutlookWeb) return setting;
        // Desktop is honoured only while a client is registered; once none is, it resolves to
        // Gmail.
        if (setting == Desktop) return DesktopClientName() is not null ? Desktop : Gmail;

        // Auto: whatever mail opens by default, as long as it is a desktop
        // client that can actually be handed a file. Browser users get the
        // web client.
        return ResolveAuto(MailtoHandler(), DesktopClientName());
    }

    /// <summary>
    /// The decision behind Auto, separated from the registry reads so the
    /// cases that matter can be tested: a desktop client installed while a
    /// browser owns mailto still means web mail.
    /// </summary>
    public static string ResolveAuto(string? mailtoProgId, string? desktopClient)
    {
        // A browser owning mailto gives Gmail even with a client installed; any other handler
        // gives Desktop only if a client is registered; an empty or unreadable association falls
        // back to whether a client exists.
        if (!string.IsNullOrEmpty(mailtoProgId))
            return !IsBrowserProgId(mailtoProgId) && desktopClient is not null ? Desktop : Gmail;
        return desktopClient is not null ? Desktop : Gmail;
    }

    private static bool IsBrowserProgId(string progId)
    {
        // Case-insensitive prefix match, so a ProgId with characters after the browser name still
        // counts as a browser.
        return (new[] { "FirefoxURL", "ChromeHTML", "MSEdgeHTM", "BraveHTML",
                        "Opera", "Vivaldi", "ChromiumHTM", "Arc", "Waterfox", "Librewolf" })
            .Any(b => progId.StartsWith(b, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The ProgId of the user's default mailto handler, or null when it
    /// cannot be read.
    /// </summary>
    private static string? MailtoHandler()
    {
        // Any registry failure is reported as null, which ResolveAuto treats like having no
        // association.
        try
        {
            using var assoc = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\mailto\UserChoice");
            return assoc?.GetValue("ProgId") as string;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Any provider other than OutlookWeb and Desktop, including Auto, displays as Gmail.
    /// </summary>
    public static string DisplayName(string provider) => provider switch
    {
        OutlookWeb => "Outlook.com",
        Desktop => DesktopClientName() ?? "Mail",
        _ => Gmail,
    };

    /// <summary>
    /// Friendly name of the registered desktop mail client (HKCU first, then
    /// HKLM), or null when none is registered.
    /// </summary>
    public static string? DesktopClientName()
    {
        try
        {
            foreach (var root in new[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                using var client = root.OpenSubKey(@"SOFTWARE\Clients\Mail");
                // Reads the key's default value; a blank or whitespace-only name counts as none
                // and the next root is tried.
                if (client?.GetValue("") is string name && name.Trim().Length > 0)
                    return name.Trim();
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Every provider except OutlookWeb, including Desktop and Auto, gets the Gmail compose URL.
    /// </summary>
    public static string ComposeUrl(string provider) => provider == OutlookWeb
        ? "https://outlook.live.com/mail/0/deeplink/compose"
        : "https://mail.google.com/mail/?view=cm&fs=1";

    /// <summary>
    /// Opens compose and focuses the message body. Returns the browser window
    /// that owns the compose tab, or IntPtr.Zero if compose never reached the
    /// foreground within the timeout.
    /// </summary>
    public static async Task<IntPtr> OpenWebComposeAsync(string provider, TimeSpan timeout)
    {
        Process.Start(new ProcessStartInfo(ComposeUrl(provider)) { UseShellExecute = true });
        // The foreground window title must contain "Outlook" for OutlookWeb, otherwise "Gmail",
        // compared case-insensitively.
        string brand = provider == OutlookWeb ? "Outlook" : Gmail;
        var deadline = DateTime.Now + timeout;
        // The deadline is set before this pause, so the 1.5 s counts against the timeout; a
        // timeout under 1.5 s makes no checks and returns IntPtr.Zero.
        await Task.Delay(1500);
        while (DateTime.Now < deadline)
        {
            var fg = GetForegroundWindow();
            // Both must hold: the tab is in front and the body took focus; a title match without a
            // usable body keeps polling. UI Automation runs on a pool thread via Task.Run.
            if (fg != IntPtr.Zero && GetTitle(fg).Contains(brand, StringComparison.OrdinalIgnoreCase)
                && await Task.Run(() => FocusMessageBody(fg)))
                return fg;
            // Polls every 500 ms; a 10 s timeout allows about 17 checks after the initial pause.
            await Task.Delay(500);
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// Focuses the message body among the visible, keyboard-focusable Edits
    /// of the window. A web mail compose view exposes several Edits — To,
    /// Subject, and the body — so "first one found" could land in the To
    /// field. The body is the large element on any such view, so the biggest
    /// candidate wins.
    /// </summary>
    public static bool FocusMessageBody(IntPtr browser)
    {
        try
        {
            var root = AutomationElement.FromHandle(browser);
            // Candidates are on-screen, keyboard-focusable Edit controls anywhere under the
            // window.
            var body = PickMessageBody(root.FindAll(TreeScope.Descendants, new AndCondition(
                    new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Edit),
                    new PropertyCondition(AutomationElement.IsOffscreenProperty, false),
                    new PropertyCondition(AutomationElement.IsKeyboardFocusableProperty, true)))
                .Cast<AutomationElement>()
                .Select(e => (e, e.Current.BoundingRectangle)));
            if (body is null) return false;
            body.SetFocus();
            return true;
        }
        catch (Exception ex)
        {
            // A UI Automation exception is logged and reported as not focused, so the poll loop
            // keeps trying.
            ErrorLog.LogException(ex, "Email/FocusBody");
            return false;
        }
    }

    /// <summary>
    /// The candidate most likely to be the message body: the largest, and one
    /// that has actually rendered. Generic so the rule is testable without
    /// standing up real UIA elements.
    /// </summary>
    public static T? PickMessageBody<T>(IEnumerable<(T, Rect)> candidates) where T : class
        => candidates
            .Where(c => !c.Item2.IsEmpty && c.Item2.Width >= 200 && c.Item2.Height >= 60)
            .OrderByDescending(c => c.Item2.Width * c.Item2.Height)
            .FirstOrDefault().Item1;

    /// <summary>
    /// Sends via the registered desktop mail client over MAPI with the PNGs as
    /// real attachments. The files are staged in temp as Screenshot.png, or
    /// numbered when there are several. Opens the New Message window on its
    /// own STA thread; resolves once the call returns.
    /// </summary>
    public static async Task<bool> SendWithDesktopClientAsync(IReadOnlyList<Func<BitmapSource>> images)
    {
        // One folder per second-resolution timestamp under temp\ScreenSlinger\mail.
        string folder = Path.Combine(Path.GetTempPath(), "ScreenSlinger", "mail",
            DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        Directory.CreateDirectory(folder);
        var files = new List<string>();
        for (int i = 0; i < images.Count; i++)
        {
            var png = images[i]();
            // A factory returning null is skipped, not treated as an error.
            if (png is null) continue;
            // A single image is Screenshot.png; with several, the 1-based index keeps gaps for
            // skipped nulls, so images 1 and 3 give Screenshot-1.png and Screenshot-3.png.
            string path = Path.Combine(folder,
                images.Count == 1 ? "Screenshot.png" : $"Screenshot-{i + 1}.png");
            using (var stream = File.Create(path))
            {
                var enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(png));
                enc.Save(stream);
            }
            files.Add(path);
        }
        // Nothing rendered means nothing to attach, so no client is opened.
        if (files.Count == 0) return false;

        var done = new TaskCompletionSource<bool>();
        // The MAPI call stays inside its modal compose UI, so it runs on a dedicated thread; the
        // TaskCompletionSource carries the result back, and an exception becomes false.
        var thread = new Thread(() =>
        {
            try { done.SetResult(MapiSendMail(files)); }
            catch (Exception ex) { ErrorLog.LogException(ex, "Email/MAPI"); done.SetResult(false); }
        });
        // STA apartment for the client's UI; a background thread so an open dialog does not keep
        // the process alive at exit.
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();
        return await done.Task;
    }

    /// <summary>
    /// Standard MAPISendMail over mapi32.dll with UI + modal dialog flags, no
    /// session handle. Runs on the caller's thread (the client's own message
    /// loop presents UI, not ours).
    /// </summary>
    private static bool MapiSendMail(List<string> files)
    {
        int fileDescSize = Marshal.SizeOf<MapiFileDesc>();
        // One contiguous array of MapiFileDesc, each slot fileDescSize bytes; three files take 3 ×
        // fileDescSize.
        IntPtr pFiles = Marshal.AllocHGlobal(fileDescSize * files.Count);
        try
        {
            for (int i = 0; i < files.Count; i++)
            {
                // Position -1 tells MAPI not to place the attachment inside the body text.
                var desc = new MapiFileDesc { Position = -1, PathName = files[i], FileName = Path.GetFileName(files[i]) };
                // The memory is freshly allocated, so there is nothing to free before writing
                // (fDeleteOld false).
                Marshal.StructureToPtr(desc, pFiles + i * fileDescSize, false);
            }
            var message = new MapiMessage { FileCount = files.Count, Files = pFiles };
            // No session and no parent window; MAPI_LOGON_UI lets the client prompt for logon,
            // MAPI_DIALOG shows the compose window rather than sending directly.
            int result = MAPISendMail(IntPtr.Zero, IntPtr.Zero, message, MAPI_LOGON_UI | MAPI_DIALOG, 0);
            // Casting to uint turns negative codes into large values, so only 0 and 1 count as
            // done.
            if ((uint)result > 1) ErrorLog.LogMessage($"[email] MAPISendMail returned {result}");
            return (uint)result <= 1; // 0 OK, 1 user cancel — both "done" for awaiters
        }
        finally
        {
            // DestroyStructure frees the strings marshaled into each slot; it has to run before
            // FreeHGlobal releases the array.
            for (int i = 0; i < files.Count; i++)
                Marshal.DestroyStructure<MapiFileDesc>(pFiles + i * fileDescSize);
            Marshal.FreeHGlobal(pFiles);
        }
    }

    private const uint MAPI_LOGON_UI = 0x00000001;
    private const uint MAPI_DIALOG = 0x00000008;

    /// <summary>
    /// A class, so it is passed by reference as the message pointer MAPISendMailW takes; field
    /// order must match the native layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private class MapiMessage
    {
        public int Reserved;
        public string? Subject;
        public string? NoteText;
        public string? MessageType;
        public string? DateReceived;
        public string? ConversationID;
        public int Flags;
        public IntPtr Originator;
        public int RecipCount;
        public IntPtr Recips;
        public int FileCount;
        public IntPtr Files;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MapiFileDesc
    {
        public int Reserved;
        public int Flags;
        public int Position;
        public string? PathName;
        public string? FileName;
        public IntPtr FileType;
    }

    [DllImport("mapi32.dll", EntryPoint = "MAPISendMailW", CharSet = CharSet.Unicode)]
    private static extern int MAPISendMail(IntPtr session, IntPtr hwnd, MapiMessage message, uint flags, uint reserved);

    [DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr hwnd, System.Text.StringBuilder text, int maxCount);

    [DllImport("user32.dll")]
    private static extern int GetWindowTextLength(IntPtr hwnd);

    private static string GetTitle(IntPtr hwnd)
    {
        int len = GetWindowTextLength(hwnd);
        if (len <= 0) return string.Empty;
        // Capacity len+1 leaves room for the terminating null GetWindowText writes.
        var sb = new System.Text.StringBuilder(len + 1);
        GetWindowText(hwnd, sb, sb.Capacity);
        return sb.ToString();
    }
}
