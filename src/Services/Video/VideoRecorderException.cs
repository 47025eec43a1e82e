using System;

namespace ScreenshotTool.Services.Video;

/// <summary>
/// Zpráva v <see cref="Exception.Message"/> už je lokalizovaná.
/// </summary>
public sealed class VideoRecorderException : Exception
{
    /// <summary>Resource klíč chybové hlášky.</summary>
    public string Key { get; }

    /// <summary>
    /// Message comes from L.T(key); Key keeps the raw key for callers to match on.
    /// </summary>
    public VideoRecorderException(string key, Exception? inner = null) : base(L.T(key), inner)
    {
        Key = key;
    }
}
