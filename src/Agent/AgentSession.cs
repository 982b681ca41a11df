namespace QuataLix.Agent;

using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using QuataLix.Services;

/// <summary>
/// Represents the payload of an <see cref="MessageRole.ToolCallSummary"/> conversation
/// message. Serialized to the underlying <see cref="ChatMessage.Content"/> string as JSON.
/// </summary>
public class ToolCallSummary
{
    /// <summary>The bare tool name, e.g. "RAM_ListProcesses"</summary>
    public string Name { get; set; } = string.Empty;
    public bool Success { get; set; } = true;
    /// <summary>True when this is a partially-completed stop-marker entry
    /// (the tool was still running or hadn't started when the conversation continued
    /// without it). Ignored for old session files that don't contain this field.</summary>
    public bool Stopped { get; set; }
}

/// <summary>
/// Represents the payload of a choice prompt conversation message. The persisted form stores
/// only select-state so localized copy and buttons are regenerated from the current UI locale.
/// </summary>
public class ChoicePromptSummary
{
    public string Question { get; set; } = string.Empty;
    public List<ChoicePromptOption> Choices { get; set; } = new();
    public List<string> Selected { get; set; } = new();
    public bool AllowMultiple { get; set; }
    public string? TypedAnswer { get; set; }

    /// <summary>
    /// Not persisted, and recomputed from Choices and Selected on every read. Matching is ordinal
    /// on Value, so a Selected entry with no matching choice is silently dropped.
    /// </summary>
    [JsonIgnore]
    public IEnumerable<string> SelectedLabels =>
        Choices.Where(choice => Selected.Contains(choice.Value, StringComparer.Ordinal)).Select(choice => choice.Label);
}

public class ChoicePromptOption
{
    public string Label { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
}

/// <summary>
/// Represents the payload of a <see cref="MessageRole.PostFixFindings"/> conversation message.
/// The persisted form stores only selection state so localized copy is regenerated from the
/// current UI locale on session resume, mirroring <see cref="ChoicePromptSummary"/>.
/// </summary>
public class PostFixFindingsSummary
{
    public List<PostFixFindingItem> Findings { get; set; } = new();
    public bool Resolved { get; set; }
    public List<string> Selected { get; set; } = new();
}

public class PostFixFindingItem
{
    public string CheckId { get; set; } = string.Empty;
    public string ActionId { get; set; } = string.Empty;
    public string Severity { get; set; } = "medium";
    public string Title { get; set; } = string.Empty;
}

/// <summary>
/// Represents the payload of a <see cref="MessageRole.PostFixOutcome"/> conversation message.
/// Persisted as localization keys (never live strings) so the outcome card re-renders
/// in the current UI language when the session resumes -- a session started in English that
/// changes the language afterwards still shows its outcome card fully localized.
/// </summary>
public class PostFixOutcomeSummary
{
    public string TitleKey { get; set; } = string.Empty;
    public string SubtitleKey { get; set; } = string.Empty;
    public string? RatedSubtitleKey { get; set; }
}

/// <summary>
/// Represents the payload of a <see cref="MessageRole.ComputerUse"/> conversation message.
/// A compact per-run summary.
/// </summary>
public class ComputerUseSummary
{
    public string Outcome { get; set; } = "Completed";
    public List<ComputerUseLogEntry> ActionLog { get; set; } = new();
    public List<string> ExecutedActions { get; set; } = new();
}

public class ComputerUseLogEntry
{
    public string Name { get; set; } = string.Empty;
    public bool Success { get; set; } = true;
}

/// <summary>
/// For rich roles, Content holds a JSON payload (see the summary classes) instead of display text.
/// </summary>
public class ChatMessage
{
    public MessageRole Role { get; set; }
    /// <summary>
    /// Derived from Role and excluded from JSON, so only Role needs to round-trip.
    /// </summary>
    [JsonIgnore] public bool IsUser => Role == MessageRole.User;
    [JsonIgnore] public bool IsAgent => Role == MessageRole.Agent;
    public string Content { get; set; } = string.Empty;
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
}

public class SystemObservation
{
    public string Type { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public Dictionary<string, object> Data { get; set; } = new();
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
}

public class ActionAttempt
{
    public string ActionId { get; set; } = string.Empty;
    public string ActionName { get; set; } = string.Empty;
    public bool Success { get; set; }
    public string? Output { get; set; }
    public string? Error { get; set; }
    public DateTime ExecutedAt { get; set; } = DateTime.UtcNow;
    /// <summary>True when the action failed for an unexpected/unknown reason (e.g. file in use).</summary>
    public bool IsUnexpected { get; set; }
    public bool RequiresRestart { get; set; }
    public string? RestartReason { get; set; }
}

/// <summary>
/// Feedback left after a session.
/// </summary>
public class SessionFeedback
{
    public string Id { get; set; } = string.Empty;
    public int? Score { get; set; }
    public string? Text { get; set; }
    public DateTime CreatedAt { get; set; }
    public bool Reviewed { get; set; }
}

/// <summary>
/// Persisted session state. Every Add and Update method also bumps LastActivityAt, so new mutators
/// should do the same to keep activity ordering consistent.
/// </summary>
public class AgentSession
{
    /// <summary>
    /// Version 7 GUIDs are time-ordered, so ids created later sort after earlier ones.
    /// </summary>
    public string SessionId { get; set; } = $"sess_{Guid.CreateVersion7()}";
    public List<ChatMessage> ConversationHistory { get; set; } = new();
    public List<SystemObservation> Observations { get; set; } = new();
    public List<ActionAttempt> Attempts { get; set; } = new();
    /// <summary>
    /// IDs of tool calls that need their final result logged on the next user turn.
    /// </summary>
    public List<string> StoppedToolUseIds { get; set; } = new();
    /// <summary>True once the chat session exists on the server.</summary>
    public bool ServerSessionEstablished { get; set; }
    public AgentState State { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime LastActivityAt { get; set; } = DateTime.UtcNow;
    public string? Title { get; set; }
    public string? OriginalProblem { get; set; }
    // Lifetime spending, micro-USD (1/1,000,000 USD).
    public long SpentMicroUsd { get; set; }

    public bool IsEnded { get; set; }
    public List<SessionFeedback> FeedbackHistory { get; set; } = new();

    // Feedback card fields: server-keyed id, local preview strings, submitted flag.
    // Separate from the FeedbackHistory list above.
    public bool FeedbackSubmitted { get; set; }
    public string? FeedbackId { get; set; }
    public string? FeedbackText { get; set; }
    public int? FeedbackScore { get; set; }
    public DateTime? FeedbackAt { get; set; }
    public bool FeedbackReviewed { get; set; }
    /// <summary>Findings from the session's most recent scan. In-memory only.</summary>
    [JsonIgnore]
    public List<QuataLix.Services.Finding> LatestFindings { get; set; } = new();
    public bool PostFixScanOffered { get; set; }

    /// <summary>
    /// The first non-empty user message becomes OriginalProblem and is never overwritten
    /// afterwards, even though later messages keep being added to the history.
    /// </summary>
    public void AddUserMessage(string content)
    {
        ConversationHistory.Add(new ChatMessage { Role = MessageRole.User, Content = content });
        LastActivityAt = DateTime.UtcNow;

        if (string.IsNullOrEmpty(OriginalProblem))
            OriginalProblem = content;
    }

    public void AddAgentMessage(string content)
    {
        ConversationHistory.Add(new ChatMessage { Role = MessageRole.Agent, Content = content });
        LastActivityAt = DateTime.UtcNow;
    }

    public void AddThinkingMessage(string content)
    {
        ConversationHistory.Add(new ChatMessage { Role = MessageRole.Thinking, Content = content });
        LastActivityAt = DateTime.UtcNow;
    }

    // Rich message payloads (AgentError, ComputerUseSummary, ChoicePromptSummary) round-trip
    // through ChatMessage.Content as JSON.
    private static readonly JsonSerializerOptions _embeddedJsonOptions = new JsonSerializerOptions
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public void AddErrorMarker(QuataLix.Agent.AgentError error)
    {
        ConversationHistory.Add(new ChatMessage
        {
            Role = MessageRole.Error,
            Content = JsonSerializer.Serialize(error, _embeddedJsonOptions),
        });
        LastActivityAt = DateTime.UtcNow;
    }

    public void AddComputerUseSummary(ComputerUseSummary summary)
    {
        ConversationHistory.Add(new ChatMessage
        {
            Role = MessageRole.ComputerUse,
            Content = JsonSerializer.Serialize(summary, _embeddedJsonOptions),
        });
        LastActivityAt = DateTime.UtcNow;
    }

    /// <summary>Adds the agent asking a question the user can tap to answer, persisted as a
    /// ChoicePrompt message. Returns the exact persisted message (identity matters).</summary>
    public ChatMessage AddChoicePrompt(ChoicePromptSummary summary)
    {
        // The same instance is both stored and returned, so a later UpdateChoicePrompt on it
        // changes the entry inside ConversationHistory itself.
        var message = new ChatMessage
        {
            Role = MessageRole.ChoicePrompt,
            Content = JsonSerializer.Serialize(summary, _embeddedJsonOptions),
        };
        ConversationHistory.Add(message);
        LastActivityAt = DateTime.UtcNow;
        return message;
    }

    /// <summary>Rewrites an already-added ChoicePrompt message's persisted selection state.</summary>
    public void UpdateChoicePrompt(ChatMessage message, ChoicePromptSummary summary)
    {
        // Replaces the whole payload. The caller must pass the complete summary, not just the
        // changed selection.
        message.Content = JsonSerializer.Serialize(summary, _embeddedJsonOptions);
        LastActivityAt = DateTime.UtcNow;
    }

    /// <summary>Adds the opt-in post-fix scan choice prompt. Returns the exact persisted message.</summary>
    public ChatMessage AddPostFixScanOffer(ChoicePromptSummary summary)
    {
        var message = new ChatMessage
        {
            Role = MessageRole.PostFixScanOffer,
            Content = JsonSerializer.Serialize(summary, _embeddedJsonOptions),
        };
        ConversationHistory.Add(message);
        LastActivityAt = DateTime.UtcNow;
        return message;
    }

    /// <summary>All messages appended by the post-fix flow: the offer, findings and outcome rows.</summary>
    public List<ChatMessage> PostFixFlowMessages() =>
        ConversationHistory.FindAll(m =>
            m.Role == MessageRole.PostFixScanOffer ||
            m.Role == MessageRole.PostFixFindings ||
            m.Role == MessageRole.PostFixOutcome);

    /// <summary>Adds the post-fix findings card. Returns the exact persisted message.</summary>
    public ChatMessage AddPostFixFindings(PostFixFindingsSummary summary)
    {
        var message = new ChatMessage
        {
            Role = MessageRole.PostFixFindings,
            Content = JsonSerializer.Serialize(summary, _embeddedJsonOptions),
        };
        ConversationHistory.Add(message);
        LastActivityAt = DateTime.UtcNow;
        return message;
    }

    /// <summary>Rewrites an already-added PostFixFindings message's persisted state
    /// (tapped checkbox ids, or Resolved flipped true) so it regenerates correctly on
    /// session resume.</summary>
    public void UpdatePostFixFindings(ChatMessage message, PostFixFindingsSummary summary)
    {
        // Overwrites the entire stored payload in place. The message keeps its position and
        // Timestamp in the history.
        message.Content = JsonSerializer.Serialize(summary, _embeddedJsonOptions);
        LastActivityAt = DateTime.UtcNow;
    }

    /// <summary>Adds the post-fix outcome card.</summary>
    public void AddPostFixOutcome(PostFixOutcomeSummary summary)
    {
        ConversationHistory.Add(new ChatMessage
        {
            Role = MessageRole.PostFixOutcome,
            Content = JsonSerializer.Serialize(summary, _embeddedJsonOptions),
        });
        LastActivityAt = DateTime.UtcNow;
    }

    public void AddRestartMarker(string logText = "")
    {
        ConversationHistory.Add(new ChatMessage
        {
            Role = MessageRole.RestartRequired,
            Content = logText,
        });
        LastActivityAt = DateTime.UtcNow;
    }

    public void AddPostRestartMarker(string logText = "")
    {
        ConversationHistory.Add(new ChatMessage
        {
            Role = MessageRole.PostRestartFeedback,
            Content = logText,
        });
        LastActivityAt = DateTime.UtcNow;
    }

    public void AddObservation(string type, string description, Dictionary<string, object>? data = null)
    {
        Observations.Add(new SystemObservation
        {
            Type = type,
            Description = description,
            Data = data ?? new Dictionary<string, object>()
        });
        LastActivityAt = DateTime.UtcNow;
    }

    public void AddAttempt(string actionId, string actionName, bool success, string? output = null, string? error = null)
    {
        Attempts.Add(new ActionAttempt
        {
            ActionId = actionId,
            ActionName = actionName,
            Success = success,
            Output = output,
            Error = error
        });
        LastActivityAt = DateTime.UtcNow;
    }

    public void AddAttempt(ActionAttempt attempt)
    {
        Attempts.Add(attempt);
        LastActivityAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Builds a plain-text context in a fixed order: problem, observations, attempts, then
    /// conversation. Empty sections are omitted entirely, so an empty session returns an empty
    /// string.
    /// </summary>
    public string BuildContextForLLM()
    {
        var sb = new StringBuilder();

        if (!string.IsNullOrEmpty(OriginalProblem))
        {
            // AppendLine after the embedded trailing newline leaves a blank line before the next
            // section.
            sb.AppendLine($"## Original Problem\n{OriginalProblem}\n");
        }

        if (Observations.Count > 0)
        {
            sb.AppendLine("## System Observations");
            foreach (var obs in Observations)
            {
                sb.AppendLine($"- [{obs.Type}] {obs.Description}");
            }
            sb.AppendLine();
        }

        if (Attempts.Count > 0)
        {
            sb.AppendLine("## Previous Fix Attempts");
            foreach (var attempt in Attempts)
            {
                var status = attempt.Success ? "SUCCESS" : "FAILED";
                sb.AppendLine($"- {attempt.ActionName}: {status}");
                // Only the error is listed. Attempt output is never included in the context.
                if (!string.IsNullOrEmpty(attempt.Error))
                    sb.AppendLine($"  Error: {attempt.Error}");
            }
            sb.AppendLine();
        }

        if (ConversationHistory.Count > 0)
        {
            sb.AppendLine("## Conversation History");
            foreach (var msg in ConversationHistory)
            {
                // Thinking, restart markers and computer-use rows are left out. Every other
                // non-user role, including error, choice and post-fix JSON payloads, is labelled
                // AGENT with its raw Content.
                if (msg.Role != MessageRole.Thinking && msg.Role != MessageRole.RestartRequired &&
                    msg.Role != MessageRole.PostRestartFeedback && msg.Role != MessageRole.ComputerUse)
                {
                    var roleName = msg.Role == MessageRole.User ? "USER" : "AGENT";
                    sb.AppendLine($"{roleName}: {msg.Content}");
                }
            }
        }

        return sb.ToString();
    }
}

public record AgentChoice(
    string Label,
    string Value,
    string? Warning = null);
