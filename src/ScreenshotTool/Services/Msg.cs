using System;
using System.Windows;
using System.Windows.Controls;

namespace ScreenshotTool.Services;

/// <summary>
/// Message boxes that follow the UI's reading direction, optionally owned by a window.
/// </summary>
public static class Msg
{
    /// <summary>Test seam for code that confirms in the middle of a longer operation.</summary>
    public static Func<string, MessageBoxResult>? ShowOverrideForTests { get; set; }

    /// <summary>
    /// Right-to-left reading and right alignment for dialogs when the UI language is
    /// right-to-left.
    /// </summary>
    public static MessageBoxOptions OptionsFor(bool rtl)
        => rtl ? MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign
               : MessageBoxOptions.None;

    /// <summary>
    /// When the override is set, its answer replaces the box, and title, buttons, icon and default
    /// are ignored because it only sees the text.
    /// </summary>
    public static MessageBoxResult Show(string text, string title,
        MessageBoxButton buttons = MessageBoxButton.OK,
        MessageBoxImage icon = MessageBoxImage.None,
        MessageBoxResult defaultResult = MessageBoxResult.None)
        => ShowOverrideForTests?.Invoke(text) ?? MessageBox.Show(
            text, title, buttons, icon, defaultResult, OptionsFor(L.IsRtl));

    /// <summary>
    /// Same as above, with the box owned by the window. The override still replaces it, and the
    /// owner is unused.
    /// </summary>
    public static MessageBoxResult Show(Window owner, string text, string title,
        MessageBoxButton buttons = MessageBoxButton.OK,
        MessageBoxImage icon = MessageBoxImage.None,
        MessageBoxResult defaultResult = MessageBoxResult.None)
        => ShowOverrideForTests?.Invoke(text) ?? MessageBox.Show(
            owner, text, title, buttons, icon, defaultResult, OptionsFor(L.IsRtl));
}
