/*
 * Checks the bug-report queue and chat feedback against the fixture's server. The first test
 * submits one payload twice: once while the server is up, expecting Sent and a stored record, then
 * with Unavailable set, expecting Queued, after which it starts the queue and waits for
 * QueuedReportDelivered. The second test creates a rating, adds its text, and records it on the
 * locally stored session through a fresh store. It then compares the backend record with the local
 * one. Both tests sign in first and share the server's state, so any flag they change is restored
 * in a finally block.
 */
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
        // The Guid suffix makes the title unique, so Stored() counts only this test's reports even
        // though the server keeps reports from other tests.
        var title = "Action failed " + Guid.NewGuid().ToString("N");
        // As the report dialog builds it (ShowDiagnosticReportDialogAsync).
        var payload = DiagnosticReportDialog.BuildPayload(title, "exit code 1", []);
        // Instance is a shared queue brought in by the using static, so the event handler added
        // below is removed in finally and does not outlive the test.
        var queue = Instance;
        // A local function, so each call re-reads the server's current count of records whose
        // "text" equals the title.
        int Stored() => standIn.Server.StoredBugReports.Values.Count(r => r.GetProperty("text").GetString() == title);

        // On Sent, the third element is the key under which the server stored the report, read
        // directly on the next lines.
        var (outcome, _, id) = await queue.SubmitAsync(payload);
        Assert.Equal(SubmitOutcome.Sent, outcome);
        var stored = standIn.Server.StoredBugReports[id!];
        Assert.Contains("exit code 1", stored.GetProperty("errorTrace").GetString());
        Assert.Equal(AppVersion.DisplayString, stored.GetProperty("environment").GetProperty("launcherVersion").GetString());

        // Lets the test await the event; TrySetResult ignores a second delivery instead of
        // throwing.
        var delivered = new TaskCompletionSource<string>();
        Action<string> onDelivered = ticket => delivered.TrySetResult(ticket);
        queue.QueuedReportDelivered += onDelivered;
        try
        {
            // Reset in the inner finally, so a throwing SubmitAsync cannot leave the shared server
            // down for later tests.
            standIn.Server.Unavailable = true;
            string? ticket;
            try
            {
                (outcome, _, ticket) = await queue.SubmitAsync(payload);
            }
            finally { standIn.Server.Unavailable = false; }
            Assert.Equal(SubmitOutcome.Queued, outcome);
            // Still one: the queued copy has not reached the server yet.
            Assert.Equal(1, Stored());

            // As App.OnLaunched starts the queue: what waits is sent at once.
            queue.Start();
            Assert.Equal(ticket, await delivered.Task.WaitAsync(TimeSpan.FromSeconds(30)));
            // Two after delivery: the first send plus the queued one, both carrying the same
            // title.
            Assert.Equal(2, Stored());
        }
        finally { queue.QueuedReportDelivered -= onDelivered; }
    }

    [Fact]
    public async Task A_chat_rating_and_its_comment_reach_the_backend_and_are_recorded_on_the_stored_session()
    {
        await standIn.SignInAsync();
        // A chat turn needs credit, and the server starts with none.
        standIn.Server.Balance = StandInFixture.Credit;
        var api = new LannetecApiService();
        var store = new SessionStoreService();
        await store.CreateSessionAsync("Wi-Fi drops every hour");
        var turn = await api.SendChatTurnAsync(null, "Wi-Fi drops every hour");
        // Gives the local session the backend's session id, so the feedback calls and the later
        // LoadSessionAsync use one id.
        await store.AdoptBackendSessionAsync(turn.SessionId);

        // The score is 4 and the second argument is null; the comment text is set afterwards
        // through UpdateFeedbackTextAsync on the returned Id.
        var (status, created) = await api.CreateFeedbackAsync(4, null, turn.SessionId);
        Assert.Equal(FeedbackApiStatus.Ok, status);
        (status, var updated) = await api.UpdateFeedbackTextAsync(created!.Id, "Fixed after the driver reset");
        Assert.Equal(FeedbackApiStatus.Ok, status);
        // The rating came from the session hub: the session is not the window's current one.
        await new SessionStoreService().SetFeedbackSubmittedAsync(turn.SessionId, updated!.Id, updated.Score, updated.CreatedAt);

        // Fails if the backend holds zero feedback records for this session, or more than one.
        var atBackend = Assert.Single(standIn.Server.StoredFeedback, f => f.SessionId == turn.SessionId);
        Assert.Equal((created.Id, 4, "Fixed after the driver reset"), (atBackend.Id, atBackend.Score, atBackend.Text));
        var session = await new SessionStoreService().LoadSessionAsync(turn.SessionId);
        Assert.True(session!.FeedbackSubmitted);
        Assert.Equal((created.Id, 4), (session.FeedbackId, session.FeedbackScore));
    }
}
