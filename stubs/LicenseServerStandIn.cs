// STAND-IN for the licence server (the maker's licence API, which cannot be had here).
// It answers on this machine at LicenseService.ServerUrl (http://localhost:47811/) and ALWAYS REFUSES:
// every activate / validate / deactivate gets what the real server gives a key it does not know,
// HTTP 404 with {"error": "license_key not found."}. No key, setting or date makes it say yes.
// It starts with the app; a test host gets it only when a test calls Start.
using System.Runtime.CompilerServices;
using System.Text.Json;
using ScreenshotTool.Services;

namespace ScreenshotTool.Stubs;

public static class LicenseServerStandIn
{
    private static readonly byte[] Refusal = StandInListener.Utf8(JsonSerializer.Serialize(new
    {
        activated = false,
        valid = false,
        deactivated = false,
        error = "license_key not found.",
        license_key = (object?)null,
        instance = (object?)null,
        meta = (object?)null,
    }));

    [ModuleInitializer]
    internal static void StartWithTheApp()
    {
        if (StandInListener.InTheApp) Start();
    }

    public static void Start()
        => StandInListener.Start(LicenseService.ServerUrl, (_, _, _) => (404, "application/json", Refusal));
}
