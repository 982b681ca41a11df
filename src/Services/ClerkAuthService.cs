using System.Text.Json;

namespace QuataLix.Services;

/// <summary>
/// The signed-in user and their OAuth tokens. Sign-in runs in the browser through
/// <see cref="OAuthTokenClient"/>; the tokens are kept under local application data, sealed with
/// <see cref="DpapiBlob"/>, so the next start is signed in without a browser.
/// </summary>
public sealed class ClerkAuthService
{
    /// <summary>Compiled-in production sign-in authority; <see cref="DevConfig"/> may point elsewhere.</summary>
    internal const string ProductionOAuthOrigin = "https://auth.example";
    internal const string ProductionOAuthClientId = "quatalix-launcher";

    /// <summary>The saved session: the tokens and the user of the last sign-in.</summary>
    internal static readonly string SessionPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lannetec", "session.bin");

    private const string SessionPurpose = "session";

    public static ClerkAuthService Instance { get; } = new();

    private readonly OAuthTokenClient _client = new(new OAuthConfig
    {
        Origin = string.IsNullOrEmpty(DevConfig.OAuthOrigin) ? ProductionOAuthOrigin : DevConfig.OAuthOrigin,
        ClientId = string.IsNullOrEmpty(DevConfig.OAuthClientId) ? ProductionOAuthClientId : DevConfig.OAuthClientId,
    });
    private OAuthTokens? _tokens;

    private ClerkAuthService() { }

    public ClerkUser? CurrentUser { get; private set; }
    public bool IsSignedIn => CurrentUser is not null;

    /// <summary>Raised with the user on sign-in and restore, with null on sign-out; may come off the UI thread.</summary>
    public event EventHandler<ClerkUser?>? AuthStateChanged;

    /// <summary>The web app: pricing, download and account pages.</summary>
    public static string GetWebappBaseUrl() => "https://app.example";

    /// <summary>
    /// Signs in through the browser. False on timeout, cancel or any failure, so the caller's
    /// sign-in button is usable again.
    /// </summary>
    public async Task<bool> StartSignInAsync(CancellationToken ct = default)
    {
        OAuthSignInResult? result;
        try
        {
            result = await _client.SignInAsync(ct);
        }
        catch (Exception)
        {
            // Cancellation during the code exchange, or no browser to open.
            return false;
        }

        if (result is null) return false;
        Save(result.Tokens, result.User);
        SetSession(result.Tokens, result.User);
        return true;
    }

    /// <summary>
    /// The saved session comes back without a browser; its access token is refreshed if it expired,
    /// and a session the authority has ended is dropped. Offline, the session is kept.
    /// </summary>
    public async Task TryRestoreSessionAsync()
    {
        SavedSession? saved;
        try
        {
            if (!File.Exists(SessionPath)) return;
            var json = DpapiBlob.UnprotectToString(await File.ReadAllBytesAsync(SessionPath), SessionPurpose);
            saved = JsonSerializer.Deserialize<SavedSession>(json);
        }
        catch (Exception)
        {
            // An unreadable file is no session.
            return;
        }

        if (saved?.Tokens is null || saved.User is null) return;
        SetSession(saved.Tokens, saved.User);
        // The licence signals are read from userinfo, as at sign-in; offline they stay unknown.
        var accessToken = await GetFreshAccessTokenAsync(CancellationToken.None);
        if (accessToken is not null)
            await _client.FetchUserInfoAsync(accessToken, CancellationToken.None);
    }

    /// <summary>
    /// A live access token, refreshed when it is about to expire; null when signed out or when it
    /// can't be had now. A session the authority refuses to refresh signs the user out.
    /// </summary>
    public async Task<string?> GetFreshAccessTokenAsync(CancellationToken ct)
    {
        var tokens = _tokens;
        var user = CurrentUser;
        if (tokens is null || user is null) return null;

        // The rotated pair is saved unless the user signed out meanwhile.
        var result = await _client.GetFreshAccessTokenAsync(tokens, () =>
        {
            if (ReferenceEquals(_tokens, tokens)) Save(tokens, user);
        }, ct);
        if (result.Status == OAuthRefreshStatus.SessionDead && ReferenceEquals(_tokens, tokens))
            SignOut();
        return result.Status == OAuthRefreshStatus.Ok ? result.AccessToken : null;
    }

    /// <summary>Forgets the user and the saved tokens.</summary>
    public void SignOut()
    {
        _tokens = null;
        CurrentUser = null;
        ClaimSignalCache.Clear();
        try { File.Delete(SessionPath); } catch (Exception) { }
        AuthStateChanged?.Invoke(this, null);
    }

    private void SetSession(OAuthTokens tokens, ClerkUser user)
    {
        _tokens = tokens;
        CurrentUser = user;
        AuthStateChanged?.Invoke(this, user);
    }

    private static void Save(OAuthTokens tokens, ClerkUser user)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SessionPath)!);
            var json = JsonSerializer.Serialize(new SavedSession { Tokens = tokens, User = user });
            File.WriteAllBytes(SessionPath, DpapiBlob.ProtectString(json, SessionPurpose));
        }
        catch (Exception) { /* unsaved, the session lasts until the program closes */ }
    }

    private sealed class SavedSession
    {
        public OAuthTokens? Tokens { get; set; }
        public ClerkUser? User { get; set; }
    }
}
