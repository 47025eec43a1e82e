// STAND-IN plumbing (not part of the product): a tiny HTTP listener on this machine that the
// stand-ins for the servers the app cannot reach here (LicenseServerStandIn, UpdateServerStandIn,
// ReportServerStandIn) answer from. It listens only when the app's setting names a loopback address, and the stand-ins
// start by themselves only in the app's own process (never in a test host, where a test starts them).
using System;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using ScreenshotTool.Services;

namespace ScreenshotTool.Stubs;

internal static class StandInListener
{
    /// <summary>True when this process is the app itself (not a test host that loaded it).</summary>
    public static bool InTheApp => Assembly.GetEntryAssembly() == typeof(StandInListener).Assembly;

    /// <summary>Listens at the root of <paramref name="url"/> when it is on this machine; every
    /// request gets answer(method, path, request body) = (status, content type, body).</summary>
    public static void Start(string url, Func<string, string, string, (int Status, string Type, byte[] Body)> answer)
    {
        try
        {
            var uri = new Uri(url);
            if (!uri.IsLoopback) return;
            var listener = new HttpListener();
            listener.Prefixes.Add($"{uri.Scheme}://{uri.Host}:{uri.Port}/");
            listener.Start();
            _ = Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = await listener.GetContextAsync(); }
                    catch { return; }
                    try
                    {
                        string request;
                        using (var reader = new System.IO.StreamReader(ctx.Request.InputStream)) request = await reader.ReadToEndAsync();
                        var (status, type, body) = answer(ctx.Request.HttpMethod, ctx.Request.Url?.AbsolutePath ?? "/", request);
                        ctx.Response.StatusCode = status;
                        ctx.Response.ContentType = type;
                        ctx.Response.ContentLength64 = body.Length;
                        await ctx.Response.OutputStream.WriteAsync(body);
                    }
                    catch (Exception ex) { ErrorLog.LogException(ex, "StandIn.Answer"); }
                    finally { try { ctx.Response.Close(); } catch { } }
                }
            });
        }
        catch (Exception ex)
        {
            // Another copy of the app may already answer on this port.
            ErrorLog.LogMessage($"[stand-in] not listening at {url}: {ex.GetType().Name}");
        }
    }

    public static byte[] Utf8(string text) => System.Text.Encoding.UTF8.GetBytes(text);
}
