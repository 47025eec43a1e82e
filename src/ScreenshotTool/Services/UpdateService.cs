using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ScreenshotTool.Services;

/// <summary>A newer version offered by the update feed.</summary>
public sealed class UpdateInfo
{
    public Version Version { get; init; } = new(0, 0, 0);
    public string? Notes { get; init; }
    /// <summary>The update fixes something serious: it is offered with a popup.</summary>
    public bool Critical { get; init; }
    /// <summary>The installer, absolute or relative to the feed.</summary>
    public string Url { get; init; } = "";
    /// <summary>The installer's SHA-256 in hex, when the feed gives one.</summary>
    public string? Sha256 { get; init; }
}

/// <summary>An update that could not be installed, with the text key that says why.</summary>
public sealed class UpdateException : Exception
{
    public string TextKey { get; }
    public UpdateException(string textKey, string message) : base(message) => TextKey = textKey;
}

/// <summary>
/// The update check against the maker's feed, and the download and unattended install of a newer
/// Setup. The installer has to carry a trusted signature of the same publisher as the running copy
/// (<see cref="InstallerSignature"/>). Store copies update through the Store, and copies a package
/// manager installed update through it.
/// </summary>
public static class UpdateService
{
    /// <summary>
    /// The update feed: SCREENSLINGER_UPDATE_FEED when set, else the stand-in on this machine
    /// (stubs/UpdateServerStandIn.cs, which answers from stubs/update-feed.json).
    /// </summary>
    public static string FeedUrl { get; set; } =
        Environment.GetEnvironmentVariable("SCREENSLINGER_UPDATE_FEED") is { Length: > 0 } url ? url : "http://localhost:47812/update-feed.json";

    /// <summary>The running version, as major.minor.build.</summary>
    public static Version Current { get; } = Normalize(Assembly.GetExecutingAssembly().GetName().Version);

    public static bool UpdatesViaStore => ShellIntegration.IsPackaged();

    /// <summary>What to do instead of installing, when a package manager (winget) owns this copy.</summary>
    public static string? PackageManagerNote
        => WingetShortcut.IsWingetInstall(Environment.ProcessPath) ? L.T("update.ViaWinget") : null;

    private static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("ScreenSlinger/" + Current.ToString(3));
        return http;
    }

    /// <summary>The newer version the feed offers, or null when this copy is up to date.
    /// Throws when the feed cannot be read.</summary>
    public static async Task<UpdateInfo?> CheckAsync()
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        using var resp = await Http.GetAsync(FeedUrl, cts.Token);
        resp.EnsureSuccessStatusCode();
        var info = ParseFeed(await resp.Content.ReadAsStringAsync(cts.Token));
        return IsNewer(info.Version, Current) ? info : null;
    }

    /// <summary>Reads the feed: {"version": "1.2.3", "url": "...", "sha256": "...", "notes": "...", "critical": false}.</summary>
    public static UpdateInfo ParseFeed(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        string? Str(string name) => root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        if (!Version.TryParse(Str("version"), out var version))
            throw new FormatException("The update feed names no version.");
        return new UpdateInfo
        {
            Version = Normalize(version),
            Url = Str("url") ?? "",
            Sha256 = Str("sha256"),
            Notes = Str("notes"),
            Critical = root.TryGetProperty("critical", out var c) && c.ValueKind == JsonValueKind.True,
        };
    }

    /// <summary>Compares major.minor.build numerically; a missing part counts as 0.</summary>
    public static bool IsNewer(Version offered, Version current) => Normalize(offered) > Normalize(current);

    private static Version Normalize(Version? v)
        => v == null ? new Version(0, 0, 0) : new Version(v.Major, v.Minor, Math.Max(0, v.Build));

    /// <summary>
    /// Downloads the Setup, checks its hash and signature, starts it unattended and closes the app so
    /// it can replace the files. Progress runs 0..1; 1 means the install starts.
    /// </summary>
    public static async Task DownloadAndInstallAsync(UpdateInfo update, IProgress<double>? progress, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(update.Url))
            throw new UpdateException("update.ErrNoInstaller", "The update feed names no installer.");
        var url = new Uri(new Uri(FeedUrl), update.Url);
        var dir = Path.Combine(AppPaths.Local, "ScreenshotTool", "Updates");
        Directory.CreateDirectory(dir);
        var file = Path.Combine(dir, $"ScreenSlinger-Setup-{update.Version.ToString(3)}.exe");
        string hash;
        try
        {
            using var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
            resp.EnsureSuccessStatusCode();
            long? total = resp.Content.Headers.ContentLength;
            await using var source = await resp.Content.ReadAsStreamAsync(ct);
            await using (var target = File.Create(file))
            {
                using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                var buffer = new byte[81920];
                long done = 0;
                int n;
                while ((n = await source.ReadAsync(buffer, ct)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, n), ct);
                    sha.AppendData(buffer, 0, n);
                    done += n;
                    if (total > 0) progress?.Report(Math.Min(0.99, (double)done / total.Value));
                }
                hash = Convert.ToHexString(sha.GetHashAndReset());
            }
            if (update.Sha256 != null && !hash.Equals(update.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new UpdateException("update.ErrDamaged", "The downloaded installer does not match the feed's hash.");
            var check = await Task.Run(() => InstallerSignature.Check(file, InstallerSignature.RunningSigner()), ct);
            if (check != SignatureCheck.Trusted)
                throw new UpdateException(check switch
                {
                    SignatureCheck.NotSigned => "update.ErrNotSigned",
                    SignatureCheck.WrongSigner => "update.ErrWrongSigner",
                    _ => "update.ErrBadSignature",
                }, "The installer's signature was rejected: " + check);
        }
        catch
        {
            try { File.Delete(file); } catch { }
            throw;
        }

        progress?.Report(1.0);
        ErrorLog.LogMessage($"[update] installing {update.Version.ToString(3)}");
        Process.Start(new ProcessStartInfo(file, "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /RESTARTAPPLICATIONS")
        {
            UseShellExecute = true,
        });
        System.Windows.Application.Current?.Shutdown();
    }

    /// <summary>Why a download or install failed, for the status line.</summary>
    public static string FailureText(Exception ex) => ex switch
    {
        UpdateException u => L.T(u.TextKey),
        HttpRequestException { StatusCode: { } code } => string.Format(L.T("update.ErrServer"), (int)code),
        HttpRequestException => L.T("update.ErrNoConnection"),
        TaskCanceledException or OperationCanceledException => L.T("update.ErrTimeout"),
        Win32Exception { NativeErrorCode: 1223 } => L.T("update.ErrInstallCancelled"),   // the elevation prompt was declined
        _ => L.FriendlyError(ex),
    };
}
