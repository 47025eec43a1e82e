using System.Collections.Specialized;
using System.Windows;
using System.Windows.Media.Imaging;

namespace ScreenshotTool.Services;

/// <summary>
/// What the app does with the system clipboard. <see cref="AppClipboard.Current"/> holds the one in use;
/// <see cref="AppClipboard.WindowsClipboard"/> is the Windows clipboard.
/// </summary>
public interface IClipboardPort
{
    /// <summary>True when no other program holds the clipboard open right now.</summary>
    bool IsFree();
    /// <summary>One write; false when the clipboard was locked by another program.</summary>
    bool TrySet(DataObject data);
    void SetDataObject(DataObject data);
    void SetText(string text);
    void SetImage(BitmapSource image);
    void SetFileDropList(StringCollection files);
    void Clear();
    /// <summary>True when what the clipboard holds was written by this process.</summary>
    bool IsOwnContent();
    IDataObject GetDataObject();
    bool ContainsText();
    bool ContainsImage();
    bool ContainsData(string format);
    string GetText();
    BitmapSource? GetImage();
    object? GetData(string format);
    /// <summary>The clipboard's sequence number; it changes with every write by anyone.</summary>
    uint Sequence();
    /// <summary>Whether Windows' clipboard history is switched on.</summary>
    bool IsHistoryEnabled();
    /// <summary>Lets a window receive WM_CLIPBOARDUPDATE.</summary>
    bool AddListener(nint window);
    void RemoveListener(nint window);
    /// <summary>Pixel size of the CF_BITMAP on the clipboard, or null when there is none.</summary>
    (int W, int H)? BitmapSize(nint window);
}
