/*
 * Turns an exception into a short label plus its message, using the type name as the label for
 * anything unlisted.
 */
using System;
using System.IO;

namespace ScreenshotTool.Services;

/// <summary>Short, log-friendly descriptions of the errors the app meets often.</summary>
public static class KnownError
{
    /// <summary>
    /// The IOException subclasses are tested first. Any other IOException is told apart by the low
    /// 16 bits of HResult, with 112 labelled disk full and 32 or 33 labelled file in use.
    /// </summary>
    public static string Describe(Exception ex) => ex switch
    {
        UnauthorizedAccessException => "access denied: " + ex.Message,
        DirectoryNotFoundException => "folder missing: " + ex.Message,
        FileNotFoundException => "file missing: " + ex.Message,
        PathTooLongException => "path too long: " + ex.Message,
        IOException io when (io.HResult & 0xFFFF) == 112 => "disk full: " + ex.Message,
        IOException io when (io.HResult & 0xFFFF) is 32 or 33 => "file in use: " + ex.Message,
        _ => ex.GetType().Name + ": " + ex.Message,
    };
}
