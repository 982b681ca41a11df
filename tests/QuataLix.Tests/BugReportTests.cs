using QuataLix.Services;
using Xunit;
using static QuataLix.Services.BugReportQueueService;
using static QuataLix.Services.LannetecApiService;

namespace QuataLix.Tests;

[Collection(StandInCollection.Name)]
public class BugReportTests(StandInFixture standIn)
{
    [Fact]
    public async Task A_bug_report_is_sent_and_one_made_while_the_backend_is_down_is_queued_and_delivered_once_it_is_back()
    {
        await standIn.SignInAsync();
        var title = "Action failed " + Guid.NewGuid().ToString("N");
        // DiagnosticReportDialog.BuildPayload asks WinRT for the package version, which crashes the test host here.
        var payload = new BugReportPayload { Text = title, ErrorTrace = "exit code 1" };
        var queue = Instance;
        int Stored() => standIn.Server.StoredBugReports.Values.Count(r => r.GetProperty("text").GetString() == title);

        var (outcome, _, id) = await queue.SubmitAsync(payload);
        Assert.Equal(SubmitOutcome.Sent, outcome);
        Assert.Equal(title, standIn.Server.StoredBugReports[id!].GetProperty("text").GetString());

        var delivered = new List<string>();
        queue.QueuedReportDelivered += delivered.Add;
        try
        {
            standIn.Server.Unavailable = true;
            string? ticket;
            try
            {
                (outcome, _, ticket) = await queue.SubmitAsync(payload);
                await queue.FlushAsync();
            }
            finally { standIn.Server.Unavailable = false; }
            Assert.Equal(SubmitOutcome.Queued, outcome);
            Assert.Empty(delivered);
            Assert.Equal(1, Stored());

            await queue.FlushAsync();
            Assert.Equal(ticket, Assert.Single(delivered));
            Assert.Equal(2, Stored());
        }
        finally { queue.QueuedReportDelivered -= delivered.Add; }
    }

    [Fact]
    public async Task A_chat_rating_and_its_comment_reach_the_backend_and_are_recorded_on_the_stored_session()
    {
        await standIn.SignInAsync();
        var api = new LannetecApiService();
        var store = new SessionStoreService();
        await store.CreateSessionAsync("Wi-Fi drops every hour");
        var turn = await api.SendChatTurnAsync(null, "Wi-Fi drops every hour");
        await store.AdoptBackendSessionAsync(turn.SessionId);

        var (status, created) = await api.CreateFeedbackAsync(4, null, turn.SessionId);
        Assert.Equal(FeedbackApiStatus.Ok, status);
        (status, var updated) = await api.UpdateFeedbackTextAsync(created!.Id, "Fixed after the driver reset");
        Assert.Equal(FeedbackApiStatus.Ok, status);
        // The rating came from the session hub: the session is not the window's current one.
        await new SessionStoreService().SetFeedbackSubmittedAsync(turn.SessionId, updated!.Id, updated.Score, updated.CreatedAt);

        var atBackend = Assert.Single(standIn.Server.StoredFeedback, f => f.SessionId == turn.SessionId);
        Assert.Equal((created.Id, 4, "Fixed after the driver reset"), (atBackend.Id, atBackend.Score, atBackend.Text));
        var session = await new SessionStoreService().LoadSessionAsync(turn.SessionId);
        Assert.True(session!.FeedbackSubmitted);
        Assert.Equal((created.Id, 4), (session.FeedbackId, session.FeedbackScore));
    }
}
