using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using ScreenshotTool.Views;

namespace ScreenshotTool.Services;

/// <summary>
/// One outcome of an activation attempt, stored for the activation report.
/// Built from facts the app already has: the HTTP status, how long the
/// request took, the response headers, and the error's type and HResult.
/// The key itself is never stored.
/// </summary>
public sealed class ActivationAttempt
{
    public DateTime Utc { get; set; }
    public string Action { get; set; } = "";
    public string Result { get; set; } = "";
    public string? RejectedAt { get; set; }
    public int? HttpStatus { get; set; }
    public long Milliseconds { get; set; }
    public int? Length { get; set; }
    public string? Error { get; set; }
    public string? ErrorDetail { get; set; }
    public string? Server { get; set; }
    public string? Via { get; set; }
    public string? ContentType { get; set; }
    public string? ContentEncoding { get; set; }
    public long? ClockDifferenceSeconds { get; set; }
    public string? PageTitle { get; set; }

    /// <summary>
    /// Server and Via name a proxy that may sit between the app and the server;
    /// the content type and encoding say whether a page answered instead of the
    /// expected JSON.  The Date header gives how far the local clock is off.
    /// </summary>
    internal void ReadHeaders(System.Net.Http.HttpResponseMessage r)
    {
        Server = ActivationReport.Clean(r.Headers.Server.ToString(), 80);
        Via = ActivationReport.Clean(string.Join(", ", r.Headers.Via), 120);
        ContentType = ActivationReport.Clean(r.Content.Headers.ContentType?.ToString(), 80);
        ContentEncoding = ActivationReport.Clean(string.Join(", ", r.Content.Headers.ContentEncoding), 40);
        // The value is positive when the local clock is ahead of the server's. The cast truncates,
        // so 1.9 s becomes 1.
        if (r.Headers.Date is { } date)
            ClockDifferenceSeconds = (long)(DateTimeOffset.UtcNow - date).TotalSeconds;
    }

    internal void Failed(Exception ex)
    {
        // A cancellation is a timeout, a failed TLS handshake suggests something
        // altering the connection, anything else is no connection at all.
        Result = ex is OperationCanceledException ? ActivationReport.Busy
            : ex is HttpRequestException hre && hre.HttpRequestError == HttpRequestError.SecureConnectionError ? ActivationReport.Altered
            : ActivationReport.NoConnection;
        // Error holds only type names and enum values. Message text goes only through Clean, into
        // ErrorDetail.
        Error = ex.GetType().Name;
        if (ex is HttpRequestException h) Error += " " + h.HttpRequestError;
        // The exception type alone does not tell a DNS failure, a refused
        // connection and a certificate rejection apart; the socket error and
        // the authentication failure do.
        for (Exception? inner = ex.InnerException; inner != null; inner = inner.InnerException)
        {
            Error += " / " + inner.GetType().Name;
            if (inner is System.Net.Sockets.SocketException s) Error += " " + s.SocketErrorCode;
            // If the chain holds several AuthenticationExceptions, the innermost one's message is
            // the one kept.
            if (inner is System.Security.Authentication.AuthenticationException) ErrorDetail = ActivationReport.Clean(inner.Message, 200);
        }
    }
}

/// <summary>
/// The recent activation attempts, with no token or key in them, for the
/// manual Report problem step.  Never sent without a button press.
/// </summary>
public static class ActivationReport
{
    public const string NoConnection = "no-connection";
    public const string Busy = "busy";
    public const string Altered = "altered";
    public const string Url = "http://localhost:47813/api/report";
    /// <summary>
    /// At most this many attempts are kept. The oldest is dropped first.
    /// </summary>
    private const int Kept = 10;
    private static readonly List<ActivationAttempt> Attempts = new();

    public static void Add(ActivationAttempt a)
    {
        lock (Attempts)
        {
            Attempts.Add(a);
            if (Attempts.Count > Kept) Attempts.RemoveAt(0);
        }
    }

    /// <summary>
    /// A failed write of the licence file, kept for the report.  The HResult is
    /// stored because it names the cause: 0x80070070 is a full disk,
    /// 0x80070005 a denied access.
    /// </summary>
    public static void AddSaveFailure(Exception ex)
    {
        Add(new ActivationAttempt
        {
            Utc = DateTime.UtcNow,
            Action = "save",
            Result = "save-failed",
            Error = ex.GetType().Name + " 0x" + ex.HResult.ToString("x8"),
        });
    }

    public static void ClearForTests()
    {
        lock (Attempts) Attempts.Clear();
    }

    /// <summary>
    /// The text key the licence window shows for the last failed activation.
    /// </summary>
    public static string MessageForLast()
    {
        // Only "activate" attempts count, so save failures are skipped. With none, the null Result
        // falls through to ErrNetwork.
        lock (Attempts)
            return Attempts.LastOrDefault(a => a.Action == "activate")?.Result switch
            {
                NoConnection => "license.ErrNoConnection",
                Busy => "license.ErrBusy",
                Altered => "license.ErrBlocked",
                _ => "license.ErrNetwork",
            };
    }

    /// <summary>
    /// Whether the message is one of the connection-caused activation failures.
    /// </summary>
    public static bool IsConnectionError(string error) =>
        error == "license.ErrNetwork" || error == "license.ErrNoConnection"
        || error == "license.ErrBusy" || error == "license.ErrBlocked";

    /// <summary>
    /// A UUID: five hyphen-separated groups of 8-4-4-4-12 hex characters.
    /// </summary>
    private static readonly Regex UuidShape = new(
        @"^[0-9a-fA-F]{8}(-[0-9a-fA-F]{4}){3}-[0-9a-fA-F]{12}$",
        RegexOptions.Compiled);

    /// <summary>
    /// What the key looks like, and nothing else of it.
    /// </summary>
    public static string KeyKind(string key)
    {
        // A null key is treated like an empty one and reported as "none".
        var k = (key ?? "").Trim();
        if (k.Length == 0) return "none";
        // Only the prefix is checked. Any text starting with "sk_" counts, whatever follows.
        if (k.StartsWith("sk_", StringComparison.OrdinalIgnoreCase)) return "sk";
        return UuidShape.IsMatch(k) ? "uuid" : "other";
    }

    /// <summary>
    /// Masks e-mail addresses and key shapes, collapses white space and cuts
    /// the text to the given length.
    /// </summary>
    internal static string? Clean(string? text, int max)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Addresses are masked before key shapes. "sk_" needs at least 8 more characters to be
        // masked, so "sk_abc" stays.
        var c = Regex.Replace(text, @"[^\s@<>]+@[^\s@<>]+", "[email]");
        c = Regex.Replace(c, @"sk_[A-Za-z0-9_\-]{8,}|[0-9a-fA-F]{8}(-[0-9a-fA-F]{4}){3}-[0-9a-fA-F]{12}", "[key]");
        c = Regex.Replace(c, @"\s+", " ").Trim();
        // The text is cut only after masking, so a key can never be split past the mask by the
        // cut.
        return c.Length <= max ? c : c[..max];
    }

    /// <summary>
    /// The title of an error page: "Access denied" names a block better
    /// than the status does.
    /// </summary>
    internal static string? PageTitle(byte[] body)
    {
        // Only the first 4096 bytes are decoded. A title beyond them is missed, and a character
        // split at the cut becomes U+FFFD. The lazy match takes the first title.
        var m = Regex.Match(Encoding.UTF8.GetString(body, 0, Math.Min(body.Length, 4096)),
            @"<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        return m.Success ? Clean(m.Groups[1].Value, 80) : null;
    }

    public static string Build(string key)
    {
        ActivationAttempt[] attempts;
        // The list is copied under the lock and serialized outside it, so Add is not held up by
        // JSON work.
        lock (Attempts) attempts = Attempts.ToArray();
        var report = new
        {
            product = "screenslinger",
            kind = "activation",
            app = UpdateService.Current.ToString(3),
            channel = LicenseWindow.InstallChannel(ShellIntegration.IsPackaged(), Environment.ProcessPath),
            os = Environment.OSVersion.Version.ToString(),
            language = L.CurrentLanguage,
            utc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
            key = KeyKind(key),
            attempts,
        };
        // Null fields are left out, and names become snake case: ClockDifferenceSeconds is written
        // as clock_difference_seconds.
        return JsonSerializer.Serialize(report, new JsonSerializerOptions
        {
            WriteIndented = true,
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        });
    }

    /// <summary>
    /// Test seam: when set, replaces the POST in SendAsync.
    /// </summary>
    public static Func<string, Task<string?>>? TransportForTests { get; set; }

    /// <summary>Sends the report; returns the server-issued id, or null
    /// if the network or the server says no.</summary>
    public static async Task<string?> SendAsync(string report)
    {
        try
        {
            // When the seam is set, no HTTP request is made.
            if (TransportForTests != null)
                return await TransportForTests(report);
            // Redirects are not followed, so a 3xx reply fails IsSuccessStatusCode and gives null.
            // The 15 s timeout ends as a cancellation caught below.
            using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
                { Timeout = TimeSpan.FromSeconds(15) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("ScreenSlinger/" + UpdateService.Current.ToString(3));
            using var content = new StringContent(report, Encoding.UTF8, "application/json");
            using var resp = await http.PostAsync(Url, content);
            if (!resp.IsSuccessStatusCode) return null;
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            var id = doc.RootElement.TryGetProperty("id", out var i) ? i.GetString() : null;
            // The id is kept only if it is 6 to 12 uppercase letters or digits. An id that is not
            // a JSON string makes GetString throw, and that ends as null.
            return id != null && Regex.IsMatch(id, @"^[A-Z0-9]{6,12}$") ? id : null;
        }
        catch (Exception ex)
        {
            // Every failure, including a body that is not JSON, ends as null rather than an
            // exception.
            ErrorLog.LogException(ex, "Report.Send");
            return null;
        }
    }
}
