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

        ClerkAuthService.Instance.SignOut();
        Assert.Equal(BackendProbeResult.AuthFailed, await api.ProbeBackendAsync());

        await standIn.SignInAsync();
        Assert.Equal(BackendProbeResult.Ok, await api.ProbeBackendAsync());
    }

    [Fact]
    public async Task A_chat_turn_streams_its_text_and_opens_a_session()
    {
        await standIn.SignInAsync();
        var streamed = "";
        string? started = null;

        var turn = await new LannetecApiService().SendChatTurnAsync(null, "My printer is offline",
            stream: new TurnStreamHandlers { OnTextDelta = d => streamed += d, OnMessageStart = id => started = id });

        Assert.StartsWith("sess_", turn.SessionId);
        Assert.Equal(turn.SessionId, started);
        Assert.Contains("My printer is offline", turn.AssistantText);
        Assert.Equal(turn.AssistantText, streamed);
        Assert.False(turn.SessionClosed);
    }
}
