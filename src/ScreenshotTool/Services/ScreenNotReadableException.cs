namespace ScreenshotTool.Services;

/// <summary>The screen could not be read: the desktop is locked, a secure desktop is up, or the copy failed.</summary>
public sealed class ScreenNotReadableException : Exception
{
    public ScreenNotReadableException(string message) : base(message) { }
    public ScreenNotReadableException(string message, Exception inner) : base(message, inner) { }
}
