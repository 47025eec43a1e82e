using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace ScreenshotTool.Services;

/// <summary>
/// The licence server's side of the licence: activation, deactivation and the recheck, over its
/// licence API (POST v1/licenses/activate | validate | deactivate, form fields license_key,
/// instance_name / instance_id, JSON answers). Activation attempts go into the activation report.
/// </summary>
public static partial class LicenseService
{
    private static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        // A redirect means something other than the licence server answered.
        var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(20) };
        http.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        http.DefaultRequestHeaders.UserAgent.ParseAdd("ScreenSlinger/" + UpdateService.Current.ToString(3));
        return http;
    }

    private readonly record struct Reply(int Status, JsonElement? Json, bool Blocked);

    /// <summary>One call to the licence server, with what it showed written into the attempt.</summary>
    private static async Task<Reply> PostAsync(string path, Dictionary<string, string> form, ActivationAttempt attempt)
    {
        var watch = Stopwatch.StartNew();
        try
        {
            using var content = new FormUrlEncodedContent(form);
            using var resp = await Http.PostAsync(new Uri(new Uri(ServerUrl), path), content);
            var body = await resp.Content.ReadAsByteArrayAsync();
            attempt.Milliseconds = watch.ElapsedMilliseconds;
            attempt.HttpStatus = (int)resp.StatusCode;
            attempt.Length = body.Length;
            attempt.ReadHeaders(resp);
            int status = (int)resp.StatusCode;
            bool busy = status == 429 || status >= 500;
            JsonElement? json = null;
            try
            {
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.ValueKind == JsonValueKind.Object) json = doc.RootElement.Clone();
            }
            catch (JsonException) { }
            if (json == null)
            {
                // A page answered instead of the server: a proxy, a filter or a captive portal.
                attempt.PageTitle = ActivationReport.PageTitle(body);
                attempt.RejectedAt = "page";
                attempt.Result = busy ? ActivationReport.Busy : ActivationReport.Altered;
                return new Reply(0, null, !busy);
            }
            if (busy)
            {
                attempt.RejectedAt = "server";
                attempt.Result = ActivationReport.Busy;
                return new Reply(0, null, false);
            }
            return new Reply(status, json, false);
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or UriFormatException)
        {
            attempt.Milliseconds = watch.ElapsedMilliseconds;
            attempt.Failed(ex);
            return new Reply(0, null, attempt.Result == ActivationReport.Altered);
        }
    }

    /// <summary>Activates the key on this PC. Returns null on success, or the text key of the error.</summary>
    public static async Task<string?> ActivateAsync(string key)
    {
        var found = FindKeyInText(key);
        if (found == null) return "license.ErrKeyFormat";
        var attempt = new ActivationAttempt { Utc = DateTime.UtcNow, Action = "activate" };
        var reply = await PostAsync("v1/licenses/activate", new Dictionary<string, string>
        {
            ["license_key"] = found,
            ["instance_name"] = Environment.MachineName,
        }, attempt);
        var answer = Classify(reply.Status, reply.Json, "activated");
        if (answer != CheckAnswer.Unreachable)
        {
            attempt.Result = answer == CheckAnswer.Valid ? "activated" : "rejected";
            if (answer != CheckAnswer.Valid) attempt.RejectedAt = "server";
        }
        ActivationReport.Add(attempt);
        ErrorLog.LogMessage($"License: activation {answer} ({ActivationReport.KeyKind(found)} key)");
        switch (answer)
        {
            case CheckAnswer.Unreachable: return ActivationReport.MessageForLast();
            case CheckAnswer.Limit: return "license.ErrLimit";
            case CheckAnswer.Revoked: return "license.ErrKeyDisabled";
            case CheckAnswer.NotFound: return "license.ErrInvalidKey";
        }

        var json = reply.Json!.Value;
        var now = DateTime.UtcNow;
        lock (Gate)
        {
            EnsureLoaded();
            var before = _license;
            var rec = new LicenseRecord
            {
                Seq = before?.Seq ?? 0,
                Key = found,
                InstanceId = Text(json, "instance", "id"),
                Email = Text(json, "meta", "customer_email"),
                ActivatedUtc = now,
                LastOkUtc = now,
                LastTryUtc = now,
            };
            try { SaveLicense(rec); }
            catch (Exception ex)
            {
                ActivationReport.AddSaveFailure(ex);
                ErrorLog.LogException(ex, "License.Save");
                return "license.ErrSaveFailed";
            }
            _license = rec;
            ReadFailed = false;
        }
        return null;
    }

    /// <summary>Frees this PC's activation so the key can move to another PC. Returns null on success,
    /// or the text key of the error.</summary>
    public static async Task<string?> DeactivateAsync()
    {
        LicenseRecord rec;
        lock (Gate)
        {
            EnsureLoaded();
            if (_license?.Key == null) return null;
            rec = _license;
        }
        var attempt = new ActivationAttempt { Utc = DateTime.UtcNow, Action = "deactivate" };
        var reply = await PostAsync("v1/licenses/deactivate", new Dictionary<string, string>
        {
            ["license_key"] = rec.Key!,
            ["instance_id"] = rec.InstanceId ?? "",
        }, attempt);
        var answer = Classify(reply.Status, reply.Json, "deactivated");
        attempt.Result = answer == CheckAnswer.Unreachable ? attempt.Result : answer == CheckAnswer.Valid ? "deactivated" : "rejected";
        ActivationReport.Add(attempt);
        // Without an answer the activation stays on the server, so the key stays here too.
        if (answer == CheckAnswer.Unreachable) return reply.Blocked ? "license.ErrBlocked" : "license.ErrNoConnection";
        // Deactivated, or the server no longer holds this PC's activation: the key leaves this PC.
        lock (Gate)
        {
            var cleared = new LicenseRecord { Seq = rec.Seq };
            try { SaveLicense(cleared); }
            catch (Exception ex)
            {
                ActivationReport.AddSaveFailure(ex);
                ErrorLog.LogException(ex, "License.SaveDeactivated");
                return "license.ErrSaveFailed";
            }
            _license = cleared;
        }
        ErrorLog.LogMessage("License: deactivated");
        return null;
    }

    /// <summary>
    /// Checks the stored key with the server when a check is due (or forced) and applies the
    /// answer (see <see cref="Decide"/>). Nothing is checked in a preview or without a key.
    /// </summary>
    public static async Task<RecheckOutcome> RecheckIfDueAsync(bool force)
    {
        if (IsPreview) return RecheckOutcome.None;
        string key;
        string? instance;
        lock (Gate)
        {
            EnsureLoaded();
            if (_license?.Key == null) return RecheckOutcome.None;
            if (!force && !RecheckDue(_license, DateTime.UtcNow)) return RecheckOutcome.None;
            key = _license.Key;
            instance = _license.InstanceId;
        }
        var attempt = new ActivationAttempt { Utc = DateTime.UtcNow, Action = "validate" };
        var reply = await PostAsync("v1/licenses/validate", new Dictionary<string, string>
        {
            ["license_key"] = key,
            ["instance_id"] = instance ?? "",
        }, attempt);
        var answer = Classify(reply.Status, reply.Json, "valid");
        lock (Gate)
        {
            if (_license?.Key != key) return RecheckOutcome.None;     // deactivated or replaced meanwhile
            var outcome = Decide(_license, answer, reply.Blocked, DateTime.UtcNow);
            try { SaveLicense(_license); }
            catch (Exception ex) { ErrorLog.LogException(ex, "License.SaveRecheck"); }
            if (outcome != RecheckOutcome.None || answer != CheckAnswer.Valid)
                ErrorLog.LogMessage($"[license] recheck: {answer} -> {outcome}");
            return outcome;
        }
    }
}
