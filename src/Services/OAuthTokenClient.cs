/*
 * Signs in with an OAuth authorization-code flow using PKCE, through the system browser and a
 * loopback HttpListener. It then exchanges the code at the origin's token endpoint and reads
 * userinfo into a ClerkUser. GetFreshAccessTokenAsync refreshes a token set in place under a
 * semaphore and calls back so the caller can persist the rotated values. ExchangeAsync serves both
 * flows and separates a refused grant from a transient failure. A single HttpClient with a
 * 30-second timeout carries every request, and Dispose releases it together with the lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace QuataLix.Services
{
    public sealed class OAuthConfig
    {
        /// <summary>
        /// Concatenated directly in front of paths that begin with a slash, so it should carry no
        /// trailing slash.
        /// </summary>
        public string Origin { get; init; } = string.Empty;
        public string ClientId { get; init; } = string.Empty;
    }

    /// <summary>
    /// Access + refresh pair as the token endpoint returns it.
    /// </summary>
    public sealed class OAuthTokens
    {
        /// <summary>
        /// Stamped locally as the time of receipt plus expires_in, not taken from the server.
        /// </summary>
        public DateTimeOffset AccessTokenExpiresAtUtc { get; set; }
        public string AccessToken { get; set; } = string.Empty;
        /// <summary>
        /// May be empty, and refresh then reports SessionDead without any network call.
        /// </summary>
        public string RefreshToken { get; set; } = string.Empty;
    }

    public sealed class OAuthSignInResult
    {
        public OAuthTokens Tokens { get; init; } = new();
        public ClerkUser User { get; init; } = new();
    }

    public sealed class OAuthRefreshResult
    {
        public OAuthRefreshStatus Status { get; init; }
        /// <summary>
        /// Set only when Status is Ok.
        /// </summary>
        public string? AccessToken { get; init; }
    }

    public sealed class OAuthTokenClient : IDisposable
    {
        /// <summary>
        /// Tokens count as expired 60 seconds early: one with 90 seconds left is returned as is,
        /// while one with 59 seconds left is refreshed.
        /// </summary>
        private static readonly TimeSpan RefreshSkew = TimeSpan.FromSeconds(60);
        /// <summary>
        /// Caps how long the loopback listener waits for the browser callback, measured from when
        /// waiting starts.
        /// </summary>
        private static readonly TimeSpan BrowserFlowTimeout = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan TokenHttpTimeout = TimeSpan.FromSeconds(30);
        private const string Scopes = "openid email profile";

        private readonly OAuthConfig _config;
        private readonly HttpClient _http;
        /// <summary>
        /// Allows one refresh at a time across all callers of this instance.
        /// </summary>
        private readonly SemaphoreSlim _refreshLock = new(1, 1);
        private bool _disposed;

        // One client per instance, not per request, so token and userinfo calls share connections.
        public OAuthTokenClient(OAuthConfig config)
        {
            _config = config;
            _http = new HttpClient { Timeout = TokenHttpTimeout };
        }

        public async Task<OAuthSignInResult?> SignInAsync(CancellationToken ct = default)
        {
            // PKCE + fresh port + single-use state per attempt defeat code interception and CSRF.
            var verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
            // S256 challenge: the ASCII verifier is hashed with SHA-256 and base64url-encoded. A
            // 32-byte verifier gives a 43-character string.
            var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
            var state = Base64Url(RandomNumberGenerator.GetBytes(16));
            // The same redirect URI is sent again in the code exchange, and the authority requires
            // it to match exactly.
            var port = GetFreePort();
            var redirectUri = $"http://127.0.0.1:{port}/callback";
            // Challenge and state are already URL-safe base64, so only the client id, redirect and
            // scope need escaping.
            var authorizationUrl =
                $"{_config.Origin}/oauth/authorize" +
                $"?response_type=code" +
                $"&client_id={Uri.EscapeDataString(_config.ClientId)}" +
                $"&redirect_uri={Uri.EscapeDataString(redirectUri)}" +
                $"&scope={Uri.EscapeDataString(Scopes)}" +
                $"&code_challenge={challenge}&code_challenge_method=S256" +
                $"&state={state}";

            string? code;
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add($"http://127.0.0.1:{port}/");
                listener.Start();
                // Listen before opening the browser so a fast login response can never race the first request.
                Process.Start(new ProcessStartInfo { FileName = authorizationUrl, UseShellExecute = true });
                // The listener is disposed once a code or a failure is known, before the token
                // exchange starts.
                code = await WaitForAuthorizationCodeAsync(listener, state, ct);
            }

            // Null covers timeout, cancellation, state mismatch, an error parameter and a missing
            // code.
            if (string.IsNullOrEmpty(code)) return null;

            var exchange = await ExchangeAsync(new Dictionary<string, string>
            {
                ["grant_type"] = "authorization_code",
                ["client_id"] = _config.ClientId,
                ["code"] = code,
                ["redirect_uri"] = redirectUri,
                ["code_verifier"] = verifier,
            }, ct);
            if (exchange.Tokens is null) return null;

            // Tokens are discarded if userinfo fails or lacks a user id, so sign-in succeeds only
            // with both.
            var user = await FetchUserInfoAsync(exchange.Tokens.AccessToken, ct);
            return user is null ? null : new OAuthSignInResult { Tokens = exchange.Tokens, User = user };
        }

        private static async Task<string?> WaitForAuthorizationCodeAsync(HttpListener listener, string expectedState, CancellationToken ct)
        {
            using var timeoutCts = new CancellationTokenSource(BrowserFlowTimeout);
            // Either the caller's token or the five-minute timeout ends the wait.
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);
            try
            {
                HttpListenerRequest request;
                HttpListenerResponse response;
                while (true)
                {
                    var contextTask = listener.GetContextAsync();
                    // No cancellation overload on HttpListener.GetContextAsync; observe a faulted task in the cancel case so it never becomes unobserved.
                    await Task.WhenAny(contextTask, Task.Delay(Timeout.Infinite, linkedCts.Token));
                    if (linkedCts.Token.IsCancellationRequested)
                    {
                        _ = contextTask.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);
                        linkedCts.Token.ThrowIfCancellationRequested();
                    }

                    var context = await contextTask;
                    request = context.Request;
                    response = context.Response;
                    // Any other path, such as a favicon request, gets a 404 and the loop waits
                    // again within the same deadline.
                    if (request.Url?.AbsolutePath == "/callback") break;
                    response.StatusCode = 404;
                    response.Close();
                }

                // Url is non-null here because the path check above matched it.
                var query = HttpUtility.ParseQueryString(request.Url.Query);
                var receivedState = query["state"];
                var code = query["code"];
                var error = query["error"];
                var stateOk = !string.IsNullOrEmpty(receivedState) &&
                              CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(receivedState), Encoding.UTF8.GetBytes(expectedState));
                // Success only chooses which page the browser shows; the return value is decided
                // on the next lines.
                var success = stateOk && string.IsNullOrEmpty(error) && !string.IsNullOrEmpty(code);

                await WriteBrowserResponseAsync(response, success);
                // With a valid state and no error but an empty code, the empty code is returned
                // and the caller treats it as a failure.
                if (!stateOk || !string.IsNullOrEmpty(error)) return null;
                return code;
            }
            catch (OperationCanceledException)
            {
                return null;
            }
            catch (Exception)
            {
                // Listener faults and other errors also end the flow with null instead of
                // throwing.
                return null;
            }
        }

        // A failure page is expected user experience, not a transport event. Always close so a dropped browser connection cannot leave the single-request listener pinned until timeout.
        private static async Task WriteBrowserResponseAsync(HttpListenerResponse response, bool ok)
        {
            try
            {
                var body = ok
                    ? "<html><body style=\"font-family:sans-serif\"><h3>Signed in to Lannetec.</h3>You can close this tab and return to the app.</body></html>"
                    : "<html><body style=\"font-family:sans-serif\"><h3>Sign-in was not completed.</h3>You can close this tab.</body></html>";
                var bytes = Encoding.UTF8.GetBytes(body);
                response.StatusCode = 200;
                response.ContentType = "text/html; charset=utf-8";
                // Setting the length before writing lets the browser finish the page without a
                // chunked stream.
                response.ContentLength64 = bytes.Length;
                await response.OutputStream.WriteAsync(bytes);
            }
            catch
            {
                // Client may have closed the connection; the flow outcome is already decided.
            }
            finally
            {
                try { response.Close(); } catch { /* already closed */ }
            }
        }

        public async Task<OAuthRefreshResult> GetFreshAccessTokenAsync(OAuthTokens tokens, Action onTokensUpdated, CancellationToken ct = default)
        {
            // Fast path: a token that is still fresh returns without taking the lock.
            if (DateTimeOffset.UtcNow < tokens.AccessTokenExpiresAtUtc - RefreshSkew)
                return new OAuthRefreshResult { Status = OAuthRefreshStatus.Ok, AccessToken = tokens.AccessToken };

            // The wait is outside the try so that a cancelled wait never releases a lock it did
            // not acquire.
            await _refreshLock.WaitAsync(ct);
            try
            {
                // Another caller may have refreshed while we waited; never burn a rotated-one-shot refresh token twice.
                if (DateTimeOffset.UtcNow < tokens.AccessTokenExpiresAtUtc - RefreshSkew)
                    return new OAuthRefreshResult { Status = OAuthRefreshStatus.Ok, AccessToken = tokens.AccessToken };

                // Without a refresh token no exchange is possible, so the session is treated as
                // over.
                if (string.IsNullOrEmpty(tokens.RefreshToken))
                    return new OAuthRefreshResult { Status = OAuthRefreshStatus.SessionDead };

                var result = await ExchangeAsync(new Dictionary<string, string>
                {
                    ["grant_type"] = "refresh_token",
                    ["client_id"] = _config.ClientId,
                    ["refresh_token"] = tokens.RefreshToken,
                }, ct);

                // A refused grant ends the session; timeouts, server errors and bad bodies count
                // as transient, so the caller can retry.
                if (result.Tokens is null)
                    return new OAuthRefreshResult
                    {
                        Status = result.GrantRejected ? OAuthRefreshStatus.SessionDead : OAuthRefreshStatus.TransientFailure,
                    };

                // The caller's token object is updated in place, so every holder of it sees the
                // new values.
                tokens.AccessToken = result.Tokens.AccessToken;
                tokens.AccessTokenExpiresAtUtc = result.Tokens.AccessTokenExpiresAtUtc;
                // When the response carries no new refresh token, the old one is kept.
                if (!string.IsNullOrEmpty(result.Tokens.RefreshToken))
                    tokens.RefreshToken = result.Tokens.RefreshToken;

                // Callback runs while still under the lock so the rotated token is persisted before any waiter proceeds.
                onTokensUpdated();
                return new OAuthRefreshResult { Status = OAuthRefreshStatus.Ok, AccessToken = tokens.AccessToken };
            }
            finally
            {
                _refreshLock.Release();
            }
        }

        private sealed class TokenExchangeResult
        {
            /// <summary>
            /// Null on any failure, whether the grant was refused or not.
            /// </summary>
            public OAuthTokens? Tokens { get; init; }
            /// <summary>The authority answered with 400, 401 or 403 — the grant itself was refused, so the session is over.</summary>
            public bool GrantRejected { get; init; }
        }

        private async Task<TokenExchangeResult> ExchangeAsync(Dictionary<string, string> form, CancellationToken ct)
        {
            try
            {
                using var content = new FormUrlEncodedContent(form);
                using var response = await _http.PostAsync($"{_config.Origin}/oauth/token", content, ct);
                var body = await response.Content.ReadAsStringAsync(ct);
                if (!response.IsSuccessStatusCode)
                {
                    var code = (int)response.StatusCode;
                    // For example, 400 means rejected, while 429 or 500 leave GrantRejected false
                    // and count as transient.
                    return new TokenExchangeResult { GrantRejected = code is 400 or 401 or 403 };
                }

                using var document = JsonDocument.Parse(body);
                var root = document.RootElement;
                var accessToken = root.TryGetProperty("access_token", out var at) ? at.GetString() : null;
                // A successful status without an access token counts as a transient failure.
                if (string.IsNullOrEmpty(accessToken)) return new TokenExchangeResult();
                // A refresh response may omit refresh_token (no rotation this round).
                var refreshToken = root.TryGetProperty("refresh_token", out var rt) ? rt.GetString() ?? "" : "";
                // A missing or non-integer expires_in defaults to one hour.
                var expiresIn = root.TryGetProperty("expires_in", out var ei) && ei.TryGetInt32(out var seconds) ? seconds : 3600;

                return new TokenExchangeResult
                {
                    Tokens = new OAuthTokens
                    {
                        AccessToken = accessToken,
                        RefreshToken = refreshToken,
                        AccessTokenExpiresAtUtc = DateTimeOffset.UtcNow.AddSeconds(expiresIn),
                    },
                };
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // The caller's cancellation is rethrown so callers can tell it apart from an
                // unreachable server; the client's own timeout is a network failure below.
                throw;
            }
            catch (Exception)
            {
                return new TokenExchangeResult(); // Network failures are reported as unavailability.
            }
        }

        internal async Task<ClerkUser?> FetchUserInfoAsync(string accessToken, CancellationToken ct)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, $"{_config.Origin}/oauth/userinfo");
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
                using var response = await _http.SendAsync(request, ct);
                // Any non-success status yields null, and sign-in then fails.
                if (!response.IsSuccessStatusCode) return null;

                using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
                var root = document.RootElement;
                // OIDC claim names (given_name/family_name/picture) and Clerk's names are both accepted.
                static string? Str(JsonElement el, string name) => el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
                // The OIDC sub claim wins over user_id when both are present.
                var userId = Str(root, "sub") ?? Str(root, "user_id");
                if (string.IsNullOrEmpty(userId)) return null;
                // Called only after a user id is found, with the full userinfo document.
                ClaimSignalCache.Record(root);
                return new ClerkUser
                {
                    UserId = userId,
                    Email = Str(root, "email") ?? string.Empty,
                    FirstName = Str(root, "given_name") ?? Str(root, "first_name"),
                    LastName = Str(root, "family_name") ?? Str(root, "last_name"),
                    ImageUrl = Str(root, "picture"),
                };
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // The caller's own cancellation propagates; the client timeout and other errors
                // fall to the null below.
                throw;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// URL-safe base64 without padding, as PKCE and the state parameter use.
        /// </summary>
        private static string Base64Url(byte[] bytes) =>
            Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        // Brief TOCTOU window between this socket closing and HttpListener re-binding.
        private static int GetFreePort()
        {
            // Binding to port 0 lets the operating system pick a free loopback port, which is read
            // back and released.
            using var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose()
        {
            // Repeat calls are ignored, so the client and semaphore are disposed only once.
            if (_disposed) return;
            _disposed = true;
            _http.Dispose();
            _refreshLock.Dispose();
        }
    }
}
