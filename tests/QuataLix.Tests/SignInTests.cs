/*
 * Tests ClerkAuthService and OAuthTokenClient: browser sign-in, restoring the saved session in a
 * fresh instance, sign-out, a refresh that times out, and refreshing an expired saved token.
 * NextStart builds a new instance through the non-public constructor to act as the next program
 * start. ReadSavedSession decrypts the session file with DpapiBlob and the same "session" argument
 * used when a test writes it back.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json.Nodes;
using QuataLix.Services;
using QuataLix.StandIn;
using Xunit;

namespace QuataLix.Tests;

[Collection(StandInCollection.Name)]
public class SignInTests(StandInFixture standIn)
{
    /// <summary>The service as the next start of the program creates it.</summary>
    private static ClerkAuthService NextStart() => (ClerkAuthService)Activator.CreateInstance(typeof(ClerkAuthService), nonPublic: true)!;

    private static JsonObject ReadSavedSession() =>
        JsonNode.Parse(DpapiBlob.UnprotectToString(File.ReadAllBytes(ClerkAuthService.SessionPath), "session"))!.AsObject();

    [Fact]
    public async Task Signing_in_in_the_browser_keeps_the_user_and_the_entitlement_for_the_next_start_until_sign_out()
    {
        var auth = ClerkAuthService.Instance;
        // Signing out first makes StartSignInAsync run a full browser sign-in and raise
        // AuthStateChanged from a signed-out state.
        auth.SignOut();
        ClerkUser? announced = null;
        EventHandler<ClerkUser?> onChange = (_, user) => announced = user;
        auth.AuthStateChanged += onChange;
        try
        {
            Assert.True(await auth.StartSignInAsync());
        }
        finally
        {
            auth.AuthStateChanged -= onChange;
        }

        Assert.Equal(StandInServer.UserId, auth.CurrentUser?.UserId);
        Assert.Equal(StandInServer.UserEmail, announced?.Email);

        // False while the server reports no entitlement.
        Assert.False(ClaimSignalCache.ArtifactCachingEntitled);

        // The next start: a fresh service restores the saved session without a browser, and takes
        // the entitlement that the user's service states now.
        standIn.Server.ArtifactCachingEntitled = true;
        // The server flag is reset in finally so other tests see the default.
        var next = NextStart();
        try
        {
            await next.TryRestoreSessionAsync();
        }
        finally
        {
            standIn.Server.ArtifactCachingEntitled = false;
        }
        Assert.True(next.IsSignedIn);
        Assert.Equal(StandInServer.UserEmail, next.CurrentUser?.Email);
        Assert.True(ClaimSignalCache.ArtifactCachingEntitled);
        // Both instances hand out the same access token, so the restored session holds the tokens
        // saved by the first.
        Assert.Equal(await auth.GetFreshAccessTokenAsync(default), await next.GetFreshAccessTokenAsync(default));

        next.SignOut();
        Assert.False(next.IsSignedIn);
        // Sign-out deletes the session file and clears the entitlement cache.
        Assert.False(File.Exists(ClerkAuthService.SessionPath));
        Assert.False(ClaimSignalCache.ArtifactCachingEntitled);
    }

    [Fact]
    public async Task A_token_endpoint_that_does_not_answer_in_time_is_a_transient_failure_of_the_refresh()
    {
        // Takes connections and never answers.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        // Port 0 lets the system pick a free port, read back from LocalEndpoint.
        silent.Start();
        using var client = new OAuthTokenClient(new OAuthConfig { Origin = "http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port });
        // The client's own timeout, cut from 30 s.
        ((HttpClient)typeof(OAuthTokenClient).GetField("_http", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(client)!)
            .Timeout = TimeSpan.FromSeconds(1);
        // Expired five minutes ago, so the client must call the token endpoint rather than return
        // the stored token.
        var expired = new OAuthTokens { AccessToken = "a", RefreshToken = "r", AccessTokenExpiresAtUtc = DateTimeOffset.UtcNow.AddMinutes(-5) };

        try
        {
            // The timed-out request comes back as a TransientFailure status rather than an
            // exception.
            Assert.Equal(OAuthRefreshStatus.TransientFailure, (await client.GetFreshAccessTokenAsync(expired, () => { })).Status);
        }
        finally
        {
            // Stopped in finally so the port is released even if the assertion fails.
            silent.Stop();
        }
    }

    [Fact]
    public async Task An_expired_saved_access_token_is_refreshed_at_the_next_start_and_saved_again()
    {
        await standIn.SignInAsync();
        var saved = ReadSavedSession();
        var tokens = saved["Tokens"]!.AsObject();
        var expiredToken = tokens["AccessToken"]!.GetValue<string>();
        // Only the expiry changes; the token stays, so the refresh is triggered by the date alone.
        tokens["AccessTokenExpiresAtUtc"] = DateTimeOffset.UtcNow.AddMinutes(-5);
        // Re-encrypted the same way, so the next start reads it as its own saved session.
        File.WriteAllBytes(ClerkAuthService.SessionPath, DpapiBlob.ProtectString(saved.ToJsonString(), "session"));

        var next = NextStart();
        await next.TryRestoreSessionAsync();
        var fresh = await next.GetFreshAccessTokenAsync(default);

        Assert.False(string.IsNullOrEmpty(fresh));
        Assert.NotEqual(expiredToken, fresh);
        // The refreshed token is written back to the session file.
        Assert.Equal(fresh, ReadSavedSession()["Tokens"]!["AccessToken"]!.GetValue<string>());
        using var http = new HttpClient();
        using var request = new HttpRequestMessage(HttpMethod.Get, standIn.BaseUrl + "/api/v1/info/balance");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", fresh);
        // The balance endpoint accepting the new token shows it is valid at the server.
        Assert.True((await http.SendAsync(request)).IsSuccessStatusCode);
    }
}
