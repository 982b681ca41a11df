using QuataLix.Services;
using Xunit;

namespace QuataLix.Tests;

[Collection(StandInCollection.Name)]
public class BackendTests(StandInFixture standIn)
{
    [Fact]
    public async Task The_backend_probe_reports_a_missing_sign_in_as_an_auth_failure()
    {
        var api = new LannetecApiService();

        // SignOut on the shared instance removes the token, so the probe's request is refused by
        // the server's 401 filter.
        ClerkAuthService.Instance.SignOut();
        Assert.Equal(BackendProbeResult.AuthFailed, await api.ProbeBackendAsync());

        await standIn.SignInAsync();
        Assert.Equal(BackendProbeResult.Ok, await api.ProbeBackendAsync());
    }

    /// <summary>As the window lists past chats (BuildSessionSummariesAsync), opens one
    /// (LoadOrFetchSessionAsync) and deletes one (ConfirmDeleteSessionAsync).</summary>
    [Fact]
    public async Task Past_chats_are_listed_newest_first_with_their_spend_opened_and_deleted_at_the_backend()
    {
        await standIn.SignInAsync();
        standIn.Server.Balance = StandInFixture.Credit;
        var api = new LannetecApiService();
        // A null session id starts a new backend session, so the two turns make two sessions, the
        // second one newer.
        var older = await api.SendChatTurnAsync(null, "My printer is offline");
        var newer = await api.SendChatTurnAsync(null, "No sound after the update");

        var listed = await api.GetSessionsAsync();
        // Only the first two are compared, because earlier tests leave their own sessions on the
        // shared server.
        Assert.Equal([newer.SessionId, older.SessionId], listed!.Take(2).Select(s => s.SessionId));
        // The older session had one turn, so its spend equals that turn's charge.
        Assert.Equal(older.TurnChargeMicroUsd, listed[1].SpentMicroUsd);
        var (status, history) = await api.GetSessionHistoryAsync(older.SessionId);
        Assert.Equal(LannetecApiService.SessionHistoryStatus.Ok, status);
        Assert.Equal("My printer is offline", history!.Messages[0].Text);

        Assert.True(await api.DeleteSessionAsync(older.SessionId));
        // A deleted session's history reports Gone.
        Assert.Equal(LannetecApiService.SessionHistoryStatus.Gone, (await api.GetSessionHistoryAsync(older.SessionId)).Status);
        Assert.DoesNotContain(await api.GetSessionsAsync(), s => s.SessionId == older.SessionId);
    }
}
