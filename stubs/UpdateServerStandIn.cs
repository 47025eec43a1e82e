// STAND-IN for the maker's update server, which cannot be had here.
// It answers on this machine at UpdateService.FeedUrl (http://localhost:47812/update-feed.json
// unless the SCREENSLINGER_UPDATE_FEED environment variable names another feed) with the feed file
// stubs/update-feed.json copied next to the app, so the update check compares real versions.
// It holds no installer: a download of the version the feed names gets 404.
// It starts with the app; a test host gets it only when a test calls Start.
using System;
using System.IO;
using System.Runtime.CompilerServices;
using ScreenshotTool.Services;

namespace ScreenshotTool.Stubs;

public static class UpdateServerStandIn
{
    private static string FeedFile => Path.Combine(AppContext.BaseDirectory, "stubs", "update-feed.json");

    [ModuleInitializer]
    internal static void StartWithTheApp()
    {
        if (StandInListener.InTheApp) Start();
    }

    public static void Start()
    {
        if (!Uri.TryCreate(UpdateService.FeedUrl, UriKind.Absolute, out var feed)) return;
        var feedPath = feed.AbsolutePath;
        StandInListener.Start(UpdateService.FeedUrl, (method, path, _) =>
            method == "GET" && path == feedPath && File.Exists(FeedFile)
                ? (200, "application/json", File.ReadAllBytes(FeedFile))
                : (404, "text/plain", StandInListener.Utf8("not found")));
    }
}
