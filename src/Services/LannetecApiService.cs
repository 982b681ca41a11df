using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using QuataLix.Models;

namespace QuataLix.Services;

/// <summary>
/// Client for the public backend API. Every request is authenticated with the user's Clerk
/// session token; AI turns carry only a session reference and the backend owns the conversation.
/// </summary>
public class LannetecApiService
{
    private readonly HttpClient _httpClient;
    private readonly HttpClient _aiTurnHttpClient;
    private readonly string _apiBaseUrl;

    /// <summary>The last balance the backend reported (micro-USD).</summary>
    public static long? LastKnownBalance { get; private set; }

    /// <summary>Compiled-in production backend.</summary>
    internal const string ProductionApiBaseUrl = "https://api.example";

    /// <summary>Resolves the API base URL: DevConfig's ApiBaseUrl when set (Debug builds only), else
    /// the compiled-in production endpoint.</summary>
    internal static string ResolveApiBaseUrl()
    {
        return string.IsNullOrEmpty(DevConfig.ApiBaseUrl) ? ProductionApiBaseUrl : DevConfig.ApiBaseUrl;
    }

    public LannetecApiService()
    {
        _apiBaseUrl = ResolveApiBaseUrl();
        // The 30-second client timeout applies to all non-AI calls; each client gets its own
        // handler, so they do not share a connection pool.
        _httpClient = new HttpClient(CreateApiHandler()) { Timeout = TimeSpan.FromSeconds(30) };

        // AI turns are real model calls and legitimately run long. The overall deadline lives on
        // the request instead — see AiTurnTimeout in SendTurnAsync.
        _aiTurnHttpClient = new HttpClient(CreateApiHandler()) { Timeout = Timeout.InfiniteTimeSpan };
    }

    /// <summary>
    /// The launcher's outbound transport: a SocketsHttpHandler with a 10-second connect timeout and
    /// online certificate revocation checking, wrapped in the version channel handler.
    /// </summary>
    internal static HttpMessageHandler CreateApiHandler()
    {
        // The 10-second connect timeout bounds only connection setup, separately from each
        // client's request timeout.
        return new VersionChannel.Handler(new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(10),
            SslOptions = new SslClientAuthenticationOptions
            {
                CertificateRevocationCheckMode = X509RevocationMode.Online
            }
        });
    }

    /// <summary>
    /// Refuses to send credentials over cleartext HTTP, except to a development stack on loopback.
    /// </summary>
    private void EnsureTransportAllowed()
    {
        // Checked before every request, so a non-https base URL fails before any token is fetched
        // or attached.
        if (!_apiBaseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase) && !IsLocalhostUrl(_apiBaseUrl))
            throw new InvalidOperationException("The API base URL must be an https:// endpoint (plain http only on loopback). Refusing to send requests in cleartext to '" + _apiBaseUrl + "'.");
    }

    private static bool IsLocalhostUrl(string url)
    {
        try
        {
            var host = new Uri(url).Host.ToLowerInvariant();
            return host is "localhost" or "127.0.0.1" or "::1";
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Bearer auth with the Clerk access token. Nothing is sent while it's empty; endpoints that
    /// demand bearer auth will then answer 401.
    /// </summary>
    private async Task AddAuthHeaderAsync(HttpRequestMessage request, CancellationToken ct = default)
    {
        // Clerk's access token, refreshed when needed right where a request is signed.
        var token = await ClerkAuthService.Instance.GetFreshAccessTokenAsync(ct);
        // An empty token sends the request without Authorization rather than with an empty bearer
        // value.
        if (!string.IsNullOrEmpty(token))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
    }

    /// <summary>POST /api/v1/info/bugreport. Returns the report id the backend assigns, or null
    /// when unavailable.</summary>
    public async Task<string?> SendBugReportAsync(BugReportPayload payload)
        => (await TrySendBugReportAsync(payload)).Id;

    /// <summary>
    /// POST /api/v1/info/bugreport, like <see cref="SendBugReportAsync"/>, plus whether the failure
    /// is retryable. Transport is fail-closed via <see cref="EnsureTransportAllowed"/>.
    /// </summary>
    public async Task<(BugReportSendStatus Status, string? Id)> TrySendBugReportAsync(BugReportPayload payload, CancellationToken ct = default)
    {
        try
        {
            EnsureTransportAllowed();

            var json = JsonSerializer.Serialize(payload, LannetecJsonContext.Default.BugReportPayload);
            var content = new StringContent(json, Encoding.UTF8, "application/json");

            using var request = new HttpRequestMessage(HttpMethod.Post, $"{_apiBaseUrl}/api/v1/info/bugreport");
            await AddAuthHeaderAsync(request, ct);
            request.Content = content;

            HttpResponseMessage response = await _httpClient.SendAsync(request, ct);

            if (!response.IsSuccessStatusCode)
            {
                // The error body is read and discarded; only the status code decides the outcome.
                await response.Content.ReadAsStringAsync(ct);
                var code = (int)response.StatusCode;
                // 401 and 403 are counted as retryable together with 408, 429 and 5xx, so a report
                // that failed on an expired or not-yet-available token is queued again rather than
                // dropped; other 4xx codes are permanent.
                bool retryable = code >= 500 || code is 408 or 429 or 401 or 403;
                return (retryable ? BugReportSendStatus.TransientFailure : BugReportSendStatus.Permanent, null);
            }

            // The backend returns the report id it assigned.
            try
            {
                using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
                if (doc.RootElement.TryGetProperty("id", out var idEl))
                    return (BugReportSendStatus.Sent, idEl.GetString());
            }
            catch (Exception) { }

            return (BugReportSendStatus.Sent, null);
        }
        catch (Exception)
        {
            // Network, timeout, or TLS failure before the backend could accept the report: treated as
            // retryable.
            return (BugReportSendStatus.TransientFailure, null);
        }
    }

    /// <summary>Result of POST /api/v1/launcher/devices.</summary>
    public sealed record LauncherDeviceEnrollment(string DeviceId, DateTime CreatedAt);

    /// <summary>
    /// POST /api/v1/launcher/devices. Registers the device's public key (base64) and its key
    /// protection. The backend assigns and returns the deviceId.
    /// </summary>
    public async Task<LauncherDeviceEnrollment> EnrollLauncherDeviceAsync(string publicKeyBase64, string keyProtection, string? deviceName, CancellationToken ct = default)
    {
        EnsureTransportAllowed();

        // A blank device name is sent as null and then omitted by the null-ignoring options.
        var payload = new
        {
            publicKey = publicKeyBase64,
            keyProtection = keyProtection,
            clientVersion = AppVersion.DisplayString,
            deviceName = string.IsNullOrWhiteSpace(deviceName) ? null : deviceName
        };

        var json = JsonSerializer.Serialize(payload, TurnPayloadJsonOptions);
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{_apiBaseUrl}/api/v1/launcher/devices");
        await AddAuthHeaderAsync(request, ct);
        request.Content = new StringContent(json, Encoding.UTF8, "application/json");

        using var response = await _httpClient.SendAsync(request, ct);
        var responseJson = await response.Content.ReadAsStringAsync(ct);

        if (!response.IsSuccessStatusCode)
        {
            throw new LannetecApiException($"Device enrollment failed ({(int)response.StatusCode}): {DescribeApiError(responseJson)}");
        }

        using var doc = JsonDocument.Parse(responseJson);
        var root = doc.RootElement;
        // An enrollment response without a deviceId is an error, since every later bundle fetch
        // needs it.
        var deviceId = root.TryGetProperty("deviceId", out var idEl) ? idEl.GetString() : null;
        if (string.IsNullOrEmpty(deviceId))
            throw new LannetecApiException("Device enrollment response carried no deviceId.");

        // A missing or unparseable createdAt falls back to the current UTC time instead of failing
        // enrollment.
        var createdAt = (root.TryGetProperty("createdAt", out var createdEl)
                         && DateTime.TryParse(createdEl.GetString(), null,
                             System.Globalization.DateTimeStyles.RoundtripKind, out var parsedCreatedAt))
            ? parsedCreatedAt
            : DateTime.UtcNow;

        return new LauncherDeviceEnrollment(deviceId, createdAt);
    }

    public enum BundleFetchStatus { Ok, NotModified, NotFound }

    /// <summary>
    /// The bundle-fetch envelope exactly as it arrives — this client never interprets the
    /// ciphertext.
    /// </summary>
    public sealed class EncryptedBundleEnvelope
    {
        public string Scheme { get; init; } = string.Empty;
        public string ContentEncoding { get; init; } = string.Empty;
        public string DeviceId { get; init; } = string.Empty;
        public long BundleVersion { get; init; }
        public string EphemeralPublicKey { get; init; } = string.Empty;
        public string Iv { get; init; } = string.Empty;
        public string Ciphertext { get; init; } = string.Empty;
        public string Tag { get; init; } = string.Empty;
        public string? ETag { get; init; }
    }

    /// <summary>GET /api/v1/launcher/bundle. Pass the last seen ETag; the server answers
    /// NotModified while it still holds that version.</summary>
    public async Task<(BundleFetchStatus Status, EncryptedBundleEnvelope? Envelope)> GetLauncherBundleAsync(string deviceId, string? ifNoneMatch, CancellationToken ct = default)
    {
        EnsureTransportAllowed();

        using var request = new HttpRequestMessage(HttpMethod.Get, $"{_apiBaseUrl}/api/v1/launcher/bundle?deviceId={Uri.EscapeDataString(deviceId)}");
        await AddAuthHeaderAsync(request, ct);
        // Without an ETag no conditional header is sent, so the server always answers with a full
        // envelope.
        if (!string.IsNullOrEmpty(ifNoneMatch))
            request.Headers.TryAddWithoutValidation("If-None-Match", ifNoneMatch);

        using var response = await _httpClient.SendAsync(request, ct);
        // 304 and 404 are checked before the body is read, since neither carries an envelope.
        if (response.StatusCode == HttpStatusCode.NotModified)
            return (BundleFetchStatus.NotModified, null);
        if (response.StatusCode == HttpStatusCode.NotFound)
            return (BundleFetchStatus.NotFound, null);

        var json = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
        {
            throw new LannetecApiException($"Bundle fetch failed ({(int)response.StatusCode}): {DescribeApiError(json)}");
        }

        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // Missing or null string fields become "", matching the envelope's non-null defaults; a
        // missing bundleVersion becomes 0.
        string S(string name) => root.TryGetProperty(name, out var el) ? el.GetString() ?? "" : "";

        var envelope = new EncryptedBundleEnvelope
        {
            Scheme = S("scheme"),
            ContentEncoding = S("contentEncoding"),
            DeviceId = S("deviceId"),
            BundleVersion = root.TryGetProperty("bundleVersion", out var bvEl) && bvEl.TryGetInt64(out var bv) ? bv : 0,
            EphemeralPublicKey = S("ephemeralPublicKey"),
            Iv = S("iv"),
            Ciphertext = S("ciphertext"),
            Tag = S("tag"),
            ETag = response.Headers.ETag?.ToString()
        };

        return (BundleFetchStatus.Ok, envelope);
    }

    // --- Session history -----------------------------

    /// <summary>
    /// One session as the backend reports it — metadata only, no messages.
    /// </summary>
    public sealed record BackendSessionSummary(
        string SessionId,
        string Status,
        long SpentMicroUsd,
        int MessageCount,
        string? Title,
        DateTime CreatedAt,
        DateTime? ClosedAt,
        DateTime? LastMessageAt,
        IReadOnlyList<FeedbackDetails> Feedback);

    /// <summary>
    /// GET /api/v1/info/sessions — the sessions of the account. Returns null on any failure — the
    /// caller keeps whatever it has cached.
    /// </summary>
    public async Task<IReadOnlyList<BackendSessionSummary>?> GetSessionsAsync(CancellationToken ct = default)
    {
        try
        {
            EnsureTransportAllowed();

            using var request = new HttpRequestMessage(HttpMethod.Get, $"{_apiBaseUrl}/api/v1/info/sessions");
            await AddAuthHeaderAsync(request, ct);

            using var response = await _httpClient.SendAsync(request, ct);
            if (!response.IsSuccessStatusCode)
                return null;

            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            // A body without a sessions array is treated as a failure, not as an empty list.
            if (!doc.RootElement.TryGetProperty("sessions", out var arr) || arr.ValueKind != JsonValueKind.Array)
                return null;

            var summaries = new List<BackendSessionSummary>();
            foreach (var item in arr.EnumerateArray())
            {
                // List items use "id" while the single-session endpoint uses "sessionId"; items
                // without an id are skipped.
                var parsed = ParseSessionFields(item,
                    item.TryGetProperty("id", out var idEl) ? idEl.GetString() : null);
                if (parsed is not null)
                    summaries.Add(parsed);
            }
            return summaries;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public sealed record BackendToolUse(string Id, string Name, JsonElement Input);
    public sealed record BackendToolResult(string ToolUseId, string Output);
    /// <summary>One stored message as the backend reports it. Runner says which runner produced
    /// it; Notice is the closing notice when present.</summary>
    public sealed record BackendHistoryMessage(
        string Role,
        string Text,
        string? Thinking,
        DateTime CreatedAt,
        string Runner,
        IReadOnlyList<BackendToolUse> ToolUse,
        IReadOnlyList<BackendToolResult> ToolResults,
        string? Notice = null);
    /// <summary>
    /// A session's conversation as the backend stores it: the session metadata and its messages.
    /// </summary>
    public sealed class BackendSessionHistory
    {
        public BackendSessionSummary Session { get; init; } = null!;
        public IReadOnlyList<BackendHistoryMessage> Messages { get; init; } = Array.Empty<BackendHistoryMessage>();
    }

    public enum SessionHistoryStatus
    {
        Ok,
        /// <summary>404 — gone on the server (unknown or deleted). An authoritative
        /// answer: the caller drops the local entry instead of keeping it as a ghost.</summary>
        Gone,
        /// <summary>Network/auth/server failure — an unknown, not an answer: keep the card.</summary>
        Unavailable
    }

    /// <summary>
    /// GET /api/v1/info/sessions/{id} — the session metadata plus its stored messages.
    /// Distinguishes Gone (authoritative) from Unavailable (transient).
    /// </summary>
    public async Task<(SessionHistoryStatus Status, BackendSessionHistory? History)> GetSessionHistoryAsync(string sessionId, CancellationToken ct = default)
    {
        try
        {
            EnsureTransportAllowed();

            using var request = new HttpRequestMessage(HttpMethod.Get, $"{_apiBaseUrl}/api/v1/info/sessions/{Uri.EscapeDataString(sessionId)}");
            await AddAuthHeaderAsync(request, ct);

            using var response = await _httpClient.SendAsync(request, ct);
            // Only 404 is authoritative; 401, 403, 5xx and every other failure are Unavailable so
            // the caller keeps its local entry.
            if (!response.IsSuccessStatusCode)
                return (response.StatusCode == HttpStatusCode.NotFound ? SessionHistoryStatus.Gone : SessionHistoryStatus.Unavailable, null);

            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            var root = doc.RootElement;
            var summary = ParseSessionFields(root, root.TryGetProperty("sessionId", out var sidEl) ? sidEl.GetString() : null);
            // A body without sessionId cannot be matched to a card, so it is treated as a
            // transient failure rather than as Gone.
            if (summary is null)
                return (SessionHistoryStatus.Unavailable, null);

            var messages = new List<BackendHistoryMessage>();
            if (root.TryGetProperty("messages", out var msgArr) && msgArr.ValueKind == JsonValueKind.Array)
            {
                foreach (var m in msgArr.EnumerateArray())
                {
                    // Messages that are not objects or have no role are skipped; missing text
                    // becomes "", a missing runner becomes "chat", and a missing or unparseable
                    // createdAt becomes the current UTC time.
                    if (m.ValueKind != JsonValueKind.Object)
                        continue;

                    var msgRole = m.TryGetProperty("role", out var rEl) ? rEl.GetString() : null;
                    if (string.IsNullOrEmpty(msgRole))
                        continue;

                    messages.Add(new BackendHistoryMessage(
                        msgRole,
                        m.TryGetProperty("text", out var tEl) ? tEl.GetString() ?? "" : "",
                        m.TryGetProperty("thinking", out var thEl) ? thEl.GetString() : null,
                        (m.TryGetProperty("createdAt", out var caEl)
                         && DateTime.TryParse(caEl.GetString(), null, DateTimeStyles.RoundtripKind, out var ca))
                            ? ca.ToUniversalTime() : DateTime.UtcNow,
                        m.TryGetProperty("runner", out var runnerEl) ? runnerEl.GetString() ?? "chat" : "chat",
                        ParseToolUse(m),
                        ParseToolResults(m),
                        m.TryGetProperty("notice", out var noticeEl) ? noticeEl.GetString() : null));
                }
            }

            return (SessionHistoryStatus.Ok, new BackendSessionHistory { Session = summary, Messages = messages });
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception)
        {
            return (SessionHistoryStatus.Unavailable, null);
        }
    }

    /// <summary>
    /// DELETE /api/v1/info/sessions/{id}. A 404 counts as deleted.
    /// </summary>
    public async Task<bool> DeleteSessionAsync(string sessionId, CancellationToken ct = default)
    {
        try
        {
            EnsureTransportAllowed();

            using var request = new HttpRequestMessage(HttpMethod.Delete, $"{_apiBaseUrl}/api/v1/info/sessions/{Uri.EscapeDataString(sessionId)}");
            await AddAuthHeaderAsync(request, ct);

            using var response = await _httpClient.SendAsync(request, ct);
            // 404 counts as success so deleting a session that is already gone on the server is
            // idempotent from the caller's view.
            return response.IsSuccessStatusCode || response.StatusCode == HttpStatusCode.NotFound;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static IReadOnlyList<BackendToolUse> ParseToolUse(JsonElement message)
    {
        if (!message.TryGetProperty("toolUse", out var arr) || arr.ValueKind != JsonValueKind.Array)
            return Array.Empty<BackendToolUse>();

        var uses = new List<BackendToolUse>();
        foreach (var u in arr.EnumerateArray())
        {
            if (u.ValueKind != JsonValueKind.Object)
                continue;

            var id = u.TryGetProperty("id", out var idEl) ? idEl.GetString() : null;
            var name = u.TryGetProperty("name", out var nameEl) ? nameEl.GetString() : null;
            // Tool invocations without both an id and a name are dropped, since results can only
            // be matched back by id.
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(name))
                continue;

            // Clone keeps the tool input readable after the document is disposed by the caller; a
            // missing input stays as default, a JsonElement of kind Undefined.
            var input = u.TryGetProperty("input", out var inputEl) ? inputEl.Clone() : default;
            uses.Add(new BackendToolUse(id, name, input));
        }

        return uses;
    }

    /// <summary>Outcome of a feedback request.</summary>
    public enum FeedbackApiStatus { Ok, LimitReached, NotFound, Failed }

    /// <summary>
    /// Feedback as the backend reports it. Score is null for a text-only comment; Reviewed is set
    /// on the server.
    /// </summary>
    public sealed record FeedbackDetails(
        string Id,
        string? SessionId,
        int? Score,
        string? Text,
        string? LastMessageId,
        DateTime CreatedAt,
        bool Reviewed);

    private static IReadOnlyList<BackendToolResult> ParseToolResults(JsonElement message)
    {
        if (!message.TryGetProperty("toolResults", out var arr) || arr.ValueKind != JsonValueKind.Array)
            return Array.Empty<BackendToolResult>();

        var results = new List<BackendToolResult>();
        foreach (var r in arr.EnumerateArray())
        {
            if (r.ValueKind != JsonValueKind.Object)
                continue;

            var id = r.TryGetProperty("toolUseId", out var idEl) ? idEl.GetString() : null;
            // Results without a toolUseId are dropped; a missing output becomes an empty string.
            if (string.IsNullOrEmpty(id))
                continue;

            results.Add(new BackendToolResult(id, r.TryGetProperty("output", out var outEl) ? outEl.GetString() ?? "" : ""));
        }

        return results;
    }

    /// <summary>
    /// Reads a session object. Returns null when it isn't an object or no session id is given;
    /// missing fields fall back to defaults.
    /// </summary>
    private static BackendSessionSummary? ParseSessionFields(JsonElement s, string? sessionId)
    {
        DateTime? ParseTime(string name)
        {
            if (!s.TryGetProperty(name, out var el) || el.ValueKind != JsonValueKind.String)
                return null;
            // RoundtripKind keeps an explicit offset or Z, and ToUniversalTime then normalises
            // every parsed time to UTC; non-string values give null instead of throwing.
            return DateTime.TryParse(el.GetString(), null, DateTimeStyles.RoundtripKind,
                out var dt) ? dt.ToUniversalTime() : null;
        }

        // Both checks come before any field is read, so a non-object element never reaches
        // TryGetProperty, which would throw on it.
        if (s.ValueKind != JsonValueKind.Object || string.IsNullOrEmpty(sessionId))
            return null;

        // Defaults for missing fields: status "open", spent 0, message count 0, createdAt the
        // current UTC time.
        var status = s.TryGetProperty("status", out var statusEl) ? statusEl.GetString() ?? "open" : "open";
        var spent = s.TryGetProperty("spentMicroUsd", out var spEl) && spEl.TryGetInt64(out var sp) ? sp : 0;
        var count = s.TryGetProperty("messageCount", out var cntEl) && cntEl.TryGetInt32(out var cnt) ? cnt : 0;
        var title = s.TryGetProperty("title", out var titleEl) ? titleEl.GetString() : null;
        var createdAt = ParseTime("createdAt") ?? DateTime.UtcNow;

        return new BackendSessionSummary(sessionId, status, spent, count, title, createdAt,
            ParseTime("closedAt"), ParseTime("lastMessageAt"), ParseFeedbackArray(s));
    }

    /// <summary>
    /// POST /api/v1/info/feedback — creates feedback with an optional score and text, optionally
    /// for a session.
    /// </summary>
    public async Task<(FeedbackApiStatus Status, FeedbackDetails? Feedback)> CreateFeedbackAsync(int? score, string? text, string? sessionId = null, CancellationToken ct = default)
        => await SendFeedbackRequestAsync(HttpMethod.Post, new { sessionId, score, text }, "create", ct);

    /// <summary>
    /// PATCH /api/v1/info/feedback — updates an existing feedback's text comment.
    /// </summary>
    public async Task<(FeedbackApiStatus Status, FeedbackDetails? Feedback)> UpdateFeedbackTextAsync(string feedbackId, string? text, CancellationToken ct = default)
        => await SendFeedbackRequestAsync(HttpMethod.Patch, new { id = feedbackId, text }, "update", ct);

    private async Task<(FeedbackApiStatus Status, FeedbackDetails? Feedback)> SendFeedbackRequestAsync(HttpMethod method, object payload, string verb, CancellationToken ct)
    {
        try
        {
            EnsureTransportAllowed();

            var json = JsonSerializer.Serialize(payload, TurnPayloadJsonOptions);
            using var request = new HttpRequestMessage(method, $"{_apiBaseUrl}/api/v1/info/feedback");
            await AddAuthHeaderAsync(request, ct);
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");

            using var response = await _httpClient.SendAsync(request, ct);
            var body = await response.Content.ReadAsStringAsync(ct);
            if (!response.IsSuccessStatusCode)
            {
                return (ClassifyFeedbackError(response.StatusCode, body), null);
            }

            using var doc = JsonDocument.Parse(body);
            var feedback = ParseFeedbackFields(doc.RootElement);
            // A success body that does not parse into feedback with an id is reported as Failed,
            // not Ok.
            return feedback is not null ? (FeedbackApiStatus.Ok, feedback) : (FeedbackApiStatus.Failed, null);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception)
        {
            return (FeedbackApiStatus.Failed, null);
        }
    }

    /// <summary>Maps a failed feedback response: FEEDBACK_LIMIT_REACHED is its own result, a 404
    /// names an unknown target, anything else is a generic failure.</summary>
    private static FeedbackApiStatus ClassifyFeedbackError(HttpStatusCode status, string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            // The errorId check runs before the status check, so a limit error is reported as
            // LimitReached whatever HTTP status carries it.
            if (doc.RootElement.TryGetProperty("errorId", out var idEl)
                && string.Equals(idEl.GetString(), "FEEDBACK_LIMIT_REACHED", StringComparison.Ordinal))
                return FeedbackApiStatus.LimitReached;
        }
        catch
        {
            // Not JSON: fall through to the HTTP status.
        }

        // A 404 here means the session or feedback being targeted is unknown to the backend.
        return status == HttpStatusCode.NotFound ? FeedbackApiStatus.NotFound : FeedbackApiStatus.Failed;
    }

    private static FeedbackDetails? ParseFeedbackFields(JsonElement f)
    {
        if (f.ValueKind != JsonValueKind.Object)
            return null;
        var id = f.TryGetProperty("id", out var idEl) ? idEl.GetString() : null;
        if (string.IsNullOrEmpty(id))
            return null;

        var sessionId = f.TryGetProperty("sessionId", out var sEl) ? sEl.GetString() : null;
        // Score stays null when absent or not an integer, which is how a text-only comment is told
        // apart.
        int? score = f.TryGetProperty("score", out var scoreEl) && scoreEl.TryGetInt32(out var sc) ? sc : null;
        var text = f.TryGetProperty("text", out var tEl) ? tEl.GetString() : null;
        var lastMessageId = f.TryGetProperty("lastMessageId", out var lmEl) ? lmEl.GetString() : null;
        // A missing or unparseable createdAt falls back to the current UTC time rather than
        // failing the whole item.
        var createdAt = f.TryGetProperty("createdAt", out var caEl) && caEl.ValueKind == JsonValueKind.String
                        && DateTime.TryParse(caEl.GetString(), null, DateTimeStyles.RoundtripKind, out var ca)
            ? ca.ToUniversalTime() : DateTime.UtcNow;
        // Only a literal JSON true counts as reviewed; a string "true" or a missing field reads as
        // false.
        var reviewed = f.TryGetProperty("reviewed", out var rEl) && rEl.ValueKind == JsonValueKind.True;

        return new FeedbackDetails(id, sessionId, score, text, lastMessageId, createdAt, reviewed);
    }

    /// <summary>
    /// Reads a <c>feedback</c> array inside a session, skipping items that don't parse.
    /// </summary>
    private static IReadOnlyList<FeedbackDetails> ParseFeedbackArray(JsonElement s)
    {
        if (!s.TryGetProperty("feedback", out var arr) || arr.ValueKind != JsonValueKind.Array)
            return Array.Empty<FeedbackDetails>();

        var items = new List<FeedbackDetails>();
        foreach (var item in arr.EnumerateArray())
        {
            var fd = ParseFeedbackFields(item);
            if (fd is not null)
                items.Add(fd);
        }

        return items;
    }

    /// <summary>
    /// Authenticated backend reachability probe: GET /api/v1/info/balance. Refreshes the balance
    /// mirror on success. 200 Ok; 401/403 AuthFailed; transport failure or other status Unreachable.
    /// </summary>
    public async Task<BackendProbeResult> ProbeBackendAsync(CancellationToken ct = default)
    {
        try
        {
            EnsureTransportAllowed();

            using var request = new HttpRequestMessage(HttpMethod.Get, $"{_apiBaseUrl}/api/v1/info/balance");
            await AddAuthHeaderAsync(request, ct);

            using var response = await _httpClient.SendAsync(request, ct);
            if (response.IsSuccessStatusCode)
            {
                try
                {
                    using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
                    // A balance missing from a 200 body leaves the mirror untouched; the probe
                    // still reports Ok because the backend answered.
                    if (doc.RootElement.TryGetProperty("balance", out var el) && el.TryGetInt64(out var micro))
                        LastKnownBalance = micro;
                }
                catch { }
                return BackendProbeResult.Ok;
            }

            // Only 401 and 403 are reported as an auth problem; any other non-success status
            // counts as the backend being unreachable.
            return response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
                ? BackendProbeResult.AuthFailed
                : BackendProbeResult.Unreachable;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception)
        {
            return BackendProbeResult.Unreachable;
        }
    }

    /// <summary>
    /// Authenticated balance refresh: GET /api/v1/info/balance. Updates LastKnownBalance.
    /// Best-effort: false on network/auth/parse failure.
    /// </summary>
    public async Task<bool> RefreshBalanceAsync(CancellationToken ct = default)
    {
        try
        {
            EnsureTransportAllowed();

            using var request = new HttpRequestMessage(HttpMethod.Get, $"{_apiBaseUrl}/api/v1/info/balance");
            await AddAuthHeaderAsync(request, ct);

            using var response = await _httpClient.SendAsync(request, ct);
            if (!response.IsSuccessStatusCode)
                return false;

            var json = await response.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(json);
            // A 200 without an integer balance returns false and leaves LastKnownBalance as it
            // was.
            if (doc.RootElement.TryGetProperty("balance", out var el) && el.TryGetInt64(out var micro))
            {
                LastKnownBalance = micro;
                return true;
            }
            return false;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Sends a chat turn to the backend: either a new message (<paramref name="sessionId"/> null — the
    /// server opens a session) or answers to the previous turn's tool invocations.
    /// </summary>
    /// <param name="message">The user's message, or null for a tool-result-only turn.</param>
    /// <param name="toolResults">Answers to the tool invocations the previous AI turn requested, in order.</param>
    /// <param name="systemDetails">Additional system notes for the session; omitted when empty.</param>
    public Task<ChatTurnResult> SendChatTurnAsync(string? sessionId, string? message, IReadOnlyList<ChatToolResult>? toolResults = null, string? systemDetails = null, string? language = null, string? additionalContext = null, TurnStreamHandlers? stream = null, CancellationToken ct = default)
    {
        // Chat tool results are converted to the autopilot shape so both routes share one payload
        // builder; a null list stays null and is left out of the payload.
        var autopilotResults = toolResults?.Select(r => new AutopilotToolResult
        {
            ToolUseId = r.ToolUseId,
            Output = r.Output,
            IsError = r.IsError
        }).ToList();

        return SendTurnAsync("api/v1/chat", sessionId, message, autopilotResults,
            screens: null, screenOfInterest: null, systemDetails, language, additionalContext, stream, ct);
    }

    /// <summary>
    /// Answers the previous chat turn's tool invocations with no new message
    /// (POST /api/v1/chat with sessionId + toolResults).
    /// </summary>
    public Task<ChatTurnResult> SendChatToolResultsAsync(string sessionId, IReadOnlyList<ChatToolResult> toolResults, string? systemDetails = null, string? language = null, TurnStreamHandlers? stream = null, CancellationToken ct = default)
        => SendTurnAsync("api/v1/chat", sessionId, message: null,
            toolResults.Select(r => new AutopilotToolResult
            {
                ToolUseId = r.ToolUseId,
                Output = r.Output,
                IsError = r.IsError
            }).ToList(),
            screens: null, screenOfInterest: null, systemDetails, language, additionalContext: null,
            stream, ct);

    /// <summary>
    /// Sends an autopilot operation turn to the backend: either a new operation goal (<paramref name="sessionId"/>
    /// null — the server opens a session) or a continuation where <paramref name="toolResults"/> carry the
    /// answers to the previous turn. Every turn carries <paramref name="screens"/> and
    /// <paramref name="screenOfInterest"/>, because tools execute client-side.
    /// </summary>
    public Task<ChatTurnResult> SendAutopilotTurnAsync(string? sessionId, string? message, IReadOnlyList<AutopilotToolResult>? toolResults, IReadOnlyList<AutopilotScreen> screens, int screenOfInterest, string? systemDetails = null, string? language = null, TurnStreamHandlers? stream = null, CancellationToken ct = default)
        => SendTurnAsync("api/v1/autopilot", sessionId, message, toolResults, screens, screenOfInterest, systemDetails, language, additionalContext: null, stream, ct);

    // Per-request cap for AI turns; a turn that runs past it surfaces as a TimeoutException.
    private static readonly TimeSpan AiTurnTimeout = TimeSpan.FromSeconds(240);

    // Omit null fields so the wire payload carries only the keys the caller supplied.
    private static readonly JsonSerializerOptions TurnPayloadJsonOptions = new()
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Posts one AI turn to <paramref name="route"/> and reads the streamed response. Empty optional
    /// fields are left out of the payload; the request is bounded by <see cref="AiTurnTimeout"/>.
    /// </summary>
    private async Task<ChatTurnResult> SendTurnAsync(string route, string? sessionId, string? message, IReadOnlyList<AutopilotToolResult>? toolResults, IReadOnlyList<AutopilotScreen>? screens, int? screenOfInterest, string? systemDetails, string? language, string? additionalContext, TurnStreamHandlers? stream, CancellationToken ct)
    {
        EnsureTransportAllowed();

        // Empty strings are turned into null so the null-ignoring serializer omits them; message
        // is passed as is, so an empty message is still sent while null is left out.
        var payload = new
        {
            sessionId = string.IsNullOrEmpty(sessionId) ? null : sessionId,
            message,
            systemDetails = string.IsNullOrEmpty(systemDetails) ? null : systemDetails,
            language = string.IsNullOrEmpty(language) ? null : new { code = language },
            additionalContext = string.IsNullOrEmpty(additionalContext) ? null : additionalContext,
            screens = screens?.Select(s => new
            {
                width = s.Width,
                height = s.Height,
                displayNumber = s.DisplayNumber,
                scaling = s.Scaling,
                capture = s.Capture is null ? null : new { width = s.Capture.Width, height = s.Capture.Height }
            }).ToArray(),
            screenOfInterest,
            toolResults = toolResults?.Select(r => new
            {
                toolUseId = r.ToolUseId,
                output = r.Output ?? string.Empty,
                isError = r.IsError ? true : (bool?)null,
                screenshot = r.Screenshot is null ? null : new { base64 = r.Screenshot.Base64Screenshot }
            }).ToArray()
        };

        var json = JsonSerializer.Serialize(payload, TurnPayloadJsonOptions);
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{_apiBaseUrl}/{route}");
        await AddAuthHeaderAsync(request, ct);
        request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        // Asks the backend for a server-sent event stream, which ReadTurnStreamAsync parses below.
        request.Headers.Accept.ParseAdd("text/event-stream");

        // The linked source carries the turn deadline because the AI client has no client-wide
        // timeout; a cancel from the caller's own token still propagates as cancellation, and only
        // the deadline firing becomes a TimeoutException below.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(AiTurnTimeout);
        try
        {
            // ResponseHeadersRead returns as soon as the headers arrive, so deltas can be handed
            // to the stream handlers while the body is still being produced instead of after the
            // whole turn is buffered.
            using var response = await _aiTurnHttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token);
            if (!response.IsSuccessStatusCode)
            {
                // The error body is read under the same deadline, so a stalled error response also
                // ends in the timeout path.
                var errorBody = await response.Content.ReadAsStringAsync(cts.Token);
                throw new HttpRequestException($"Lannetec backend error {(int)response.StatusCode}: {DescribeApiError(errorBody)}",
                    null, response.StatusCode);
            }

            await using var body = await response.Content.ReadAsStreamAsync(cts.Token);
            // The session id sent is the fallback for turn_complete; for a new session it is empty
            // until the backend reports one.
            return await ReadTurnStreamAsync(body, sessionId ?? string.Empty, stream, cts.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new TimeoutException($"Lannetec backend turn timed out ({(int)AiTurnTimeout.TotalSeconds} s).");
        }
    }

    /// <summary>
    /// Reads an SSE turn response and returns the turn_complete result. Throws when the stream ends
    /// without one.
    /// </summary>
    private static async Task<ChatTurnResult> ReadTurnStreamAsync(Stream body, string fallbackSessionId, TurnStreamHandlers? stream, CancellationToken ct)
    {
        using var reader = new StreamReader(body, Encoding.UTF8);
        string? eventName = null;
        var data = new StringBuilder();

        // Lines are gathered per SSE event: "event:" sets the name and each "data:" line is joined
        // with a newline; a blank line ends the event and dispatches it. Example: "event:
        // text_delta", "data: {\"delta\":\"Hi\"}", "" passes "Hi" to OnTextDelta.
        while (await reader.ReadLineAsync(ct) is { } line)
        {
            if (line.Length == 0)
            {
                // The name and data are reset after every dispatch, so fields from one event never
                // leak into the next, even when the event was unknown or carried no data.
                var completed = DispatchTurnEvent(eventName, data.ToString(), fallbackSessionId, stream);
                eventName = null;
                data.Clear();
                if (completed is not null)
                    return completed;
                continue;
            }

            // Lines starting with ':' are SSE comments that keep the connection alive and carry no
            // data.
            if (line[0] == ':')
                continue; // SSE comment / keepalive
            if (line.StartsWith("event:", StringComparison.Ordinal))
                eventName = line.Substring("event:".Length).Trim();
            else if (line.StartsWith("data:", StringComparison.Ordinal))
            {
                if (data.Length > 0)
                    data.Append('\n');
                // Only the first space after "data:" matters to the format, but TrimStart removes
                // all leading whitespace from each data line.
                data.Append(line.Substring("data:".Length).TrimStart());
            }
        }

        // A final event may arrive without a trailing blank line before the stream closes.
        if (DispatchTurnEvent(eventName, data.ToString(), fallbackSessionId, stream) is { } pending)
            return pending;

        // Reaching here means no turn_complete was seen; BadGateway marks the failure as coming
        // from the backend side rather than from the request.
        throw new HttpRequestException("Lannetec backend stream ended without turn_complete — the turn was not applied.",
            null, HttpStatusCode.BadGateway);
    }

    /// <summary>
    /// Handles one SSE event: streams updates to the caller, returns the result for
    /// turn_complete, and throws for error events so the normal error path applies. Unknown
    /// events are ignored.
    /// </summary>
    private static ChatTurnResult? DispatchTurnEvent(string? eventName, string dataJson, string fallbackSessionId, TurnStreamHandlers? stream)
    {
        // Events without a name or with empty data are dropped silently, so a stray blank line or
        // a lone keepalive never reaches the switch.
        if (string.IsNullOrEmpty(eventName) || dataJson.Length == 0)
            return null;

        switch (eventName)
        {
            case "message_start":
            {
                // The session id of the turn.
                using var doc = JsonDocument.Parse(dataJson);
                // The session id is forwarded only when non-empty, so the caller learns a new
                // session's id before the turn completes.
                if (doc.RootElement.TryGetProperty("sessionId", out var sidEl) && sidEl.GetString() is { Length: > 0 } sid)
                    stream?.OnMessageStart?.Invoke(sid);
                return null;
            }
            case "text_delta":
            case "thinking_delta":
            {
                using var doc = JsonDocument.Parse(dataJson);
                if (doc.RootElement.TryGetProperty("delta", out var deltaEl) && deltaEl.GetString() is { Length: > 0 } delta)
                {
                    if (eventName == "text_delta") stream?.OnTextDelta?.Invoke(delta);
                    else stream?.OnThinkingDelta?.Invoke(delta);
                }

                return null;
            }
            case "message_break":
                // The turn carries more than one message: the overlay opens a fresh message
                // box for the deltas that follow.
                stream?.OnMessageBreak?.Invoke();
                return null;
            case "turn_reset":
                // Discard the partial deltas shown so far.
                stream?.OnTurnReset?.Invoke();
                return null;
            case "capture_config":
            {
                using var doc = JsonDocument.Parse(dataJson);
                var o = doc.RootElement;
                if (o.TryGetProperty("width", out var wEl) && wEl.TryGetInt32(out var width)
                    && o.TryGetProperty("height", out var hEl) && hEl.TryGetInt32(out var height))
                {
                    // A capture_config without displayNumber targets display 1; width and height
                    // are both required or the event is ignored.
                    var displayNumber = o.TryGetProperty("displayNumber", out var dEl) && dEl.TryGetInt32(out var d) ? d : 1;
                    stream?.OnCaptureConfig?.Invoke(new AutopilotCaptureConfig(displayNumber, width, height));
                }

                return null;
            }
            case "session_title":
            {
                using var doc = JsonDocument.Parse(dataJson);
                if (doc.RootElement.TryGetProperty("title", out var titleEl) && titleEl.GetString() is { Length: > 0 } title)
                    stream?.OnSessionTitle?.Invoke(title);
                return null;
            }
            // Returning a non-null result here is what stops the read loop; every other case
            // returns null so reading continues.
            case "turn_complete":
                return ParseTurnResult(dataJson, fallbackSessionId);
            // An error event arrives inside a 200 stream, so it is rethrown as
            // HttpRequestException with the status it names (500 when absent) to take the same
            // path as a non-success HTTP response.
            case "error":
            {
                using var doc = JsonDocument.Parse(dataJson);
                var faultStatus = doc.RootElement.TryGetProperty("status", out var sEl) && sEl.TryGetInt32(out var s) ? s : 500;
                throw new HttpRequestException(
                    $"Lannetec backend error {faultStatus}: {DescribeApiError(dataJson)}",
                    null,
                    (HttpStatusCode)faultStatus);
            }
            default:
                return null;
        }
    }

    /// <summary>
    /// A short description of a backend error body: the error plus, when available, the
    /// backend's errorCode and traceId. Non-JSON bodies longer than 300 characters are truncated.
    /// </summary>
    private static string DescribeApiError(string body)
    {
        try
        {
            // Only an error with a non-empty "error" field is formatted; otherwise the raw body is
            // returned, cut to 300 characters plus an ellipsis. Example: a 1000-character HTML
            // page yields its first 300 characters and "…".
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            var error = root.TryGetProperty("error", out var e) ? e.GetString() : null;
            if (!string.IsNullOrEmpty(error))
            {
                var code = root.TryGetProperty("errorCode", out var c) ? c.GetString() : null;
                var traceId = root.TryGetProperty("traceId", out var t) ? t.GetString() : null;
                // errorCode and traceId are each appended only when present, e.g. "quota exceeded
                // [E42] (trace abc)".
                return error + (code != null ? $" [{code}]" : "") + (traceId != null ? $" (trace {traceId})" : "");
            }
        }
        catch { /* not JSON — fall through to the raw body */ }

        return body.Length <= 300 ? body : body.Substring(0, 300) + "…";
    }

    /// <summary>
    /// Extracts the AI text, tool invocations, charge, balance and grace flag from a turn response,
    /// plus the session id (falling back to the one sent), whether the session closed, and the
    /// closing context-limit notice when the session closed. Updates LastKnownBalance.
    /// </summary>
    private static ChatTurnResult ParseTurnResult(string responseJson, string fallbackSessionId)
    {
        using var doc = JsonDocument.Parse(responseJson);
        var root = doc.RootElement;

        var text = string.Empty;
        var toolUses = new List<ChatToolUse>();
        long newBalance = 0;
        bool graceGranted = false;
        long charge = 0;

        if (root.TryGetProperty("chat", out var chatEl) && chatEl.ValueKind == JsonValueKind.Object)
        {
            if (chatEl.TryGetProperty("text", out var textEl))
                text = textEl.GetString() ?? string.Empty;
            if (chatEl.TryGetProperty("toolUse", out var toolArr) && toolArr.ValueKind == JsonValueKind.Array)
            {
                foreach (var u in toolArr.EnumerateArray())
                {
                    if (u.ValueKind != JsonValueKind.Object)
                        continue;

                    var id = u.TryGetProperty("id", out var idEl) ? idEl.GetString() : null;
                    var name = u.TryGetProperty("name", out var nameEl) ? nameEl.GetString() : null;
                    if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(name))
                        continue;

                    // Clone detaches the input from the JsonDocument, which is disposed when this
                    // method returns; keeping the raw element would leave it pointing at freed
                    // memory.
                    var input = u.TryGetProperty("input", out var inputEl) ? inputEl.Clone() : default;
                    toolUses.Add(new ChatToolUse(id, name, input));
                }
            }
            if (chatEl.TryGetProperty("chargeMicroUsd", out var chargeEl) && chargeEl.TryGetInt64(out var chargeVal))
                charge = chargeVal;
            if (chatEl.TryGetProperty("newBalance", out var balEl) && balEl.TryGetInt64(out var balVal))
                newBalance = balVal;
            graceGranted = chatEl.TryGetProperty("graceGranted", out var grEl) && grEl.ValueKind == JsonValueKind.True;
        }

        // A turn that opened a new session reports its id here; when the field is absent the id
        // that was sent is kept, which is an empty string for a first turn.
        var resultSessionId = root.TryGetProperty("sessionId", out var sidEl)
            ? sidEl.GetString() ?? fallbackSessionId
            : fallbackSessionId;

        // The session counts as closed only when sessionStatus is exactly "closed"; any other
        // value, or none, leaves it open.
        var sessionClosed = root.TryGetProperty("sessionStatus", out var statusEl) && statusEl.GetString() == "closed";
        string? contextLimitNotice = null;
        // The notice is looked up only for a closed session; if several chats carry a contextLimit
        // notice, the last one wins.
        if (sessionClosed && root.TryGetProperty("chats", out var chatsEl) && chatsEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var c in chatsEl.EnumerateArray())
            {
                if (c.ValueKind == JsonValueKind.Object
                    && c.TryGetProperty("notice", out var noticeEl) && noticeEl.GetString() == "contextLimit"
                    && c.TryGetProperty("text", out var noticeTextEl))
                    contextLimitNotice = noticeTextEl.GetString();
            }
        }

        // The static balance mirror is overwritten on every completed turn with the value parsed
        // above, which stays 0 when the turn response has no newBalance.
        LastKnownBalance = newBalance;

        return new ChatTurnResult
        {
            SessionId = resultSessionId,
            AssistantText = text,
            ToolUses = toolUses,
            NewBalance = newBalance,
            GraceGranted = graceGranted,
            TurnChargeMicroUsd = charge,
            SessionClosed = sessionClosed,
            ContextLimitNotice = contextLimitNotice
        };
    }
}
