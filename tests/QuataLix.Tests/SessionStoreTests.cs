/*
 * Drives SessionStoreService through a session's file life: create, save, adopt a backend id,
 * list, load in a second store, delete, and age-based cleanup. Files live under
 * TestHome.DataFolder/sessions, named by session id, which SessionFile mirrors so the tests can
 * check them directly. Loading and cleanup run through separate store instances, so the results
 * come through the files and not the first store's current session.
 */
using QuataLix.Agent;
using QuataLix.Services;
using Xunit;

namespace QuataLix.Tests;

public class SessionStoreTests
{
    private static string SessionFile(string id) => Path.Combine(TestHome.DataFolder, "sessions", id + ".json");

    [Fact]
    public async Task A_chat_is_created_saved_renamed_to_the_backend_id_listed_loaded_and_deleted()
    {
        var store = new SessionStoreService();
        var session = await store.CreateSessionAsync(null);
        session.AddUserMessage("The printer says offline");
        session.AddAgentMessage("Restarting the print spooler.");
        session.AddAttempt("spooler_restart", "Restart print spooler", success: true);
        session.AddObservation("service", "Spooler stopped", new() { ["name"] = "Spooler" });
        session.State = AgentState.WaitingForUser;
        await store.SaveCurrentSessionAsync();
        var localId = session.SessionId;
        // Before adoption, the file is named by the local id.
        Assert.True(File.Exists(SessionFile(localId)));

        // message_start and the finished turn both adopt the id.
        await store.AdoptBackendSessionAsync("sess_backend_life");
        await store.AdoptBackendSessionAsync("sess_backend_life");
        Assert.True(session.ServerSessionEstablished);
        // Adoption moves the file: the local-id file is gone, and listing finds the session only
        // under the backend id.
        Assert.False(File.Exists(SessionFile(localId)));

        var listed = await store.ListSessionsAsync();
        Assert.DoesNotContain(listed, s => s.SessionId == localId);
        var summary = Assert.Single(listed, s => s.SessionId == "sess_backend_life");
        Assert.Equal("The printer says offline", summary.ProblemPreview);
        Assert.Equal(AgentState.WaitingForUser, summary.State);
        Assert.False(summary.IsEnded);

        var other = new SessionStoreService();
        var loaded = await other.LoadSessionAsync("sess_backend_life");
        // LoadSessionAsync also makes the loaded session that store's current one.
        Assert.Same(loaded, other.CurrentSession);
        Assert.True(loaded!.ServerSessionEstablished);
        Assert.Equal(new[] { MessageRole.User, MessageRole.Agent }, loaded.ConversationHistory.Select(m => m.Role));
        Assert.Equal("Restart print spooler", Assert.Single(loaded.Attempts).ActionName);
        // Compared through ToString, which works whatever type the loaded dictionary holds for the
        // value.
        Assert.Equal("Spooler", Assert.Single(loaded.Observations).Data["name"].ToString());

        await store.DeleteSessionAsync("sess_backend_life");
        Assert.False(store.HasSession);
        // Deleting clears the deleting store's current session and removes the file, so another
        // store's load returns null.
        Assert.Null(await other.LoadSessionAsync("sess_backend_life"));
    }

    [Fact]
    public async Task Cleanup_at_start_drops_sessions_idle_for_over_thirty_days_and_keeps_recent_ones()
    {
        var store = new SessionStoreService();
        var old = await store.CreateSessionAsync("old problem");
        // 31 and 29 days lie on either side of the thirty-day limit.
        old.LastActivityAt = DateTime.UtcNow.AddDays(-31);
        await store.SaveCurrentSessionAsync();
        var recent = await store.CreateSessionAsync("recent problem");
        recent.LastActivityAt = DateTime.UtcNow.AddDays(-29);
        await store.SaveCurrentSessionAsync();

        // A fresh store runs the cleanup, as the program does at start.
        await new SessionStoreService().CleanupOldSessionsAsync();

        Assert.False(File.Exists(SessionFile(old.SessionId)));
        Assert.True(File.Exists(SessionFile(recent.SessionId)));
        // Removes the kept session so it does not linger in the shared data folder.
        await store.DeleteSessionAsync(recent.SessionId);
    }
}
