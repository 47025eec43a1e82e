// STAND-IN for the maker's problem-report server, which cannot be had here.
// It answers on this machine at ActivationReport.Url (http://localhost:47813/api/report): a POST of a
// report is kept as <id>.json in the app's local data folder (AppPaths.Local/ScreenshotTool/Reports)
// and answered with {"id": "<id>"}, a new id of 8 capitals and digits, as the real server gives.
// It starts with the app; a test host gets it only when a test calls Start.
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using ScreenshotTool.Services;

namespace ScreenshotTool.Stubs;

public static class ReportServerStandIn
{
    public static string Folder => Path.Combine(AppPaths.Local, "ScreenshotTool", "Reports");

    [ModuleInitializer]
    internal static void StartWithTheApp()
    {
        if (StandInListener.InTheApp) Start();
    }

    public static void Start()
    {
        var reportPath = new Uri(ActivationReport.Url).AbsolutePath;
        StandInListener.Start(ActivationReport.Url, (method, path, report) =>
        {
            if (method != "POST" || path != reportPath) return (404, "text/plain", StandInListener.Utf8("not found"));
            string id = RandomNumberGenerator.GetString("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789", 8);
            Directory.CreateDirectory(Folder);
            File.WriteAllText(Path.Combine(Folder, id + ".json"), report);
            return (200, "application/json", StandInListener.Utf8(JsonSerializer.Serialize(new { id })));
        });
    }
}
