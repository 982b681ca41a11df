using System.Text.Json;
using QuataLix.Agent;

namespace QuataLix.Services;

/// <summary>
/// Keeps every chat as one JSON file per session under the Lannetec folder of local application
/// data (sessions/{id}.json) and holds the session the agent and the window are working on.
/// Nothing is written until the first save, so a chat nobody typed into leaves no file.
/// </summary>
public sealed class SessionStoreService
{
    private static readonly string SessionsDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lannetec", "sessions");

    /// <summary>Sessions with no activity for this long are removed at start.</summary>
    private static readonly TimeSpan MaxSessionAge = TimeSpan.FromDays(30);

    /// <summary>Saves are fired and forgotten as well as awaited; they are written one at a time.</summary>
    private readonly SemaphoreSlim _writeGate = new(1, 1);

    public record SessionSummary(string SessionId, string ProblemPreview, DateTime LastActivity, AgentState State, bool IsEnded);

    public AgentSession CurrentSession { get; set; } = null!;

    public bool HasSession => CurrentSession != null;

    public void SetCurrentSession(AgentSession session) => CurrentSession = session;

    public Task<AgentSession> CreateSessionAsync(string? initialProblem)
    {
        CurrentSession = new AgentSession { OriginalProblem = initialProblem };
        return Task.FromResult(CurrentSession);
    }

    public Task SaveCurrentSessionAsync() =>
        HasSession ? WriteAsync(CurrentSession, null) : Task.CompletedTask;

    /// <summary>A stored session becomes the current one; null when there is no readable file.</summary>
    public async Task<AgentSession?> LoadSessionAsync(string sessionId)
    {
        var session = await ReadAsync(PathFor(sessionId));
        if (session != null) CurrentSession = session;
        return session;
    }

    /// <summary>Removes the file; when it was the current session, there is no current session afterwards.</summary>
    public async Task DeleteSessionAsync(string sessionId)
    {
        if (HasSession && CurrentSession.SessionId == sessionId) CurrentSession = null!;
        await _writeGate.WaitAsync();
        try { File.Delete(PathFor(sessionId)); }
        finally { _writeGate.Release(); }
    }

    /// <summary>Stored sessions, most recent activity first; unreadable files are skipped.</summary>
    public async Task<List<SessionSummary>> ListSessionsAsync()
    {
        var summaries = new List<SessionSummary>();
        foreach (var session in await ReadAllAsync())
        {
            summaries.Add(new SessionSummary(session.SessionId, session.OriginalProblem ?? string.Empty,
                session.LastActivityAt, session.State, session.IsEnded));
        }
        return summaries.OrderByDescending(s => s.LastActivity).ToList();
    }

    public async Task CleanupOldSessionsAsync()
    {
        foreach (var session in await ReadAllAsync())
        {
            if (DateTime.UtcNow - session.LastActivityAt > MaxSessionAge)
                await DeleteSessionAsync(session.SessionId);
        }
    }

    /// <summary>
    /// The backend named the session: the current session takes its id and is established on the
    /// server. Adopting the same id again does nothing; the stored file moves to the new id.
    /// </summary>
    public Task AdoptBackendSessionAsync(string backendSessionId)
    {
        if (!HasSession || (CurrentSession.SessionId == backendSessionId && CurrentSession.ServerSessionEstablished))
            return Task.CompletedTask;

        var oldId = CurrentSession.SessionId;
        CurrentSession.SessionId = backendSessionId;
        CurrentSession.ServerSessionEstablished = true;
        return WriteAsync(CurrentSession, oldId == backendSessionId ? null : PathFor(oldId));
    }

    /// <summary>Records submitted feedback on a stored session (or the current one).</summary>
    public async Task SetFeedbackSubmittedAsync(string sessionId, string? feedbackId, int? score, DateTime? at)
    {
        var session = HasSession && CurrentSession.SessionId == sessionId
            ? CurrentSession
            : await ReadAsync(PathFor(sessionId));
        if (session == null) return;

        session.FeedbackSubmitted = true;
        if (feedbackId != null) session.FeedbackId = feedbackId;
        if (score != null) session.FeedbackScore = score;
        if (at != null) session.FeedbackAt = at;
        await WriteAsync(session, null);
    }

    private static string PathFor(string sessionId) => Path.Combine(SessionsDirectory, sessionId + ".json");

    /// <summary>The session is serialized at call time; the file is written in call order.</summary>
    private async Task WriteAsync(AgentSession session, string? oldPath)
    {
        var json = JsonSerializer.Serialize(session);
        var path = PathFor(session.SessionId);
        await _writeGate.WaitAsync();
        try
        {
            Directory.CreateDirectory(SessionsDirectory);
            await File.WriteAllTextAsync(path, json);
            if (oldPath != null) File.Delete(oldPath);
        }
        finally { _writeGate.Release(); }
    }

    private static async Task<AgentSession?> ReadAsync(string path)
    {
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<AgentSession>(await File.ReadAllTextAsync(path)) : null;
        }
        catch (Exception) { return null; }
    }

    private static async Task<List<AgentSession>> ReadAllAsync()
    {
        var sessions = new List<AgentSession>();
        if (!Directory.Exists(SessionsDirectory)) return sessions;
        foreach (var file in Directory.GetFiles(SessionsDirectory, "*.json"))
        {
            if (await ReadAsync(file) is { } session) sessions.Add(session);
        }
        return sessions;
    }
}
