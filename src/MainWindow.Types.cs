/*
 * Nested types for MainWindow's partial class: two enums of named states, a set of integer icon
 * constants, and two sequential-layout integer structs suited to native interop.
 */
using System.Runtime.InteropServices;
using System.Windows;

namespace ScreenshotTool;

public partial class MainWindow : Window
{
    public enum ArrowAction
    {
        Continue, PassToControl, MoveInToolbar, MoveCursor, StartCursor
    }

    public enum KeyPlace
    {
        Canvas, Toolbar, Pane, Popup
    }

    public static class ShellIcon
    {
        public const int Stop = 27;
        public const int Picture = 127;
        public const int Camera = 117;
        public const int Video = 129;
        public const int DownArrow = 122;
    }

    /// <summary>
    /// Sequential layout keeps X before Y in memory when marshalled.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CursorPoint
    {
        public int X;
        public int Y;
    }

    /// <summary>
    /// Marshalled layout follows field order, so reordering these fields changes what native code
    /// reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WIN32_RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    public enum WindowRegion
    {
        Toolbar,
        Canvas,
        Properties,
        History
    }
}
