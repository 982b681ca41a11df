// STAND-IN (part of stubs/StandIn, see Program.cs): the OAuth sign-in service. Not the real one: one
// user signs in at once, with no password or consent page.

using System.Security.Cryptography;
using System.Text;

namespace QuataLix.StandIn;

/// <summary>
/// The sign-in service's side of OAuthTokenClient: authorize (a user who signs in at once),
/// token (authorization_code with the PKCE S256 check, refresh_token with rotation), userinfo.
/// </summary>
public sealed partial class StandInServer
{
    private sealed record PendingCode(string Challenge, string RedirectUri, string? ClientId);

    private readonly Dictionary<string, PendingCode> _codes = new();
    private readonly Dictionary<string, DateTimeOffset> _accessTokens = new();
    private readonly HashSet<string> _refreshTokens = new();

    /// <summary>Whether userinfo states the licence claim "artifact_caching" true: false (not
    /// entitled) until a test's own call sets it.</summary>
    public bool ArtifactCachingEntitled { get; set; }

    /// <summary>The user of the request's bearer token, or null when it has none that is live.</summary>
    private string? UserOf(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.Ordinal))
            return null;
        lock (_gate)
            return _accessTokens.TryGetValue(header["Bearer ".Length..].Trim(), out var expires) && expires > DateTimeOffset.UtcNow
                ? UserId
                : null;
    }

    private void MapSignIn(WebApplication app)
    {
        app.MapGet("/oauth/authorize", (HttpRequest request) =>
        {
            var q = request.Query;
            string redirectUri = q["redirect_uri"].ToString(), challenge = q["code_challenge"].ToString(), state = q["state"].ToString();
            // Only the program's loopback listener is redirected to.
            if (q["response_type"] != "code" || q["code_challenge_method"] != "S256" || challenge.Length == 0
                || !Uri.TryCreate(redirectUri, UriKind.Absolute, out var target) || !target.IsLoopback)
                return Results.BadRequest(new { error = "invalid_request" });

            var code = NewSecret();
            lock (_gate) _codes[code] = new PendingCode(challenge, redirectUri, q["client_id"]);
            return Results.Redirect($"{redirectUri}?code={code}&state={Uri.EscapeDataString(state)}");
        });

        app.MapPost("/oauth/token", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            lock (_gate)
            {
                switch (form["grant_type"].ToString())
                {
                    case "authorization_code":
                        // A code is good once, for the redirect_uri and client it was given to, and only
                        // with the verifier whose S256 hash is the challenge.
                        if (!_codes.Remove(form["code"].ToString(), out var pending)
                            || pending.RedirectUri != form["redirect_uri"] || pending.ClientId != form["client_id"]
                            || Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"].ToString()))) != pending.Challenge)
                            return Results.BadRequest(new { error = "invalid_grant" });
                        break;
                    case "refresh_token":
                        if (!_refreshTokens.Remove(form["refresh_token"].ToString()))
                            return Results.BadRequest(new { error = "invalid_grant" });
                        break;
                    default:
                        return Results.BadRequest(new { error = "unsupported_grant_type" });
                }

                string access = NewSecret(), refresh = NewSecret();
                _accessTokens[access] = DateTimeOffset.UtcNow.AddSeconds(_options.ExpiresInSeconds);
                _refreshTokens.Add(refresh);
                return Results.Json(new
                {
                    access_token = access,
                    token_type = "Bearer",
                    expires_in = _options.ExpiresInSeconds,
                    refresh_token = refresh
                });
            }
        });

        // OIDC claim names, as OAuthTokenClient.FetchUserInfoAsync reads them. No picture: the
        // program would fetch it.
        app.MapGet("/oauth/userinfo", (HttpContext context) => UserOf(context) is null
            ? Results.Json(new { error = "invalid_token" }, statusCode: 401)
            : Results.Json(new { sub = UserId, email = UserEmail, given_name = "Stan", family_name = "Din", artifact_caching = ArtifactCachingEntitled }));
    }

    private static string NewSecret() => Base64Url(RandomNumberGenerator.GetBytes(32));

    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
