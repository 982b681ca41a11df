using System.Text.Json;

namespace QuataLix.Services;

public enum AgentState
{
    Idle,
    Observing,
    Diagnosing,
    Reasoning,
    Executing,
    Verifying,
    WaitingForUser,
    Complete,
    Error,
    Stopped
}

public enum MessageRole
{
    User,
    Agent,
    Thinking,
    Error,
    ComputerUse,
    ChoicePrompt,
    PostFixScanOffer,
    PostFixFindings,
    PostFixOutcome,
    RestartRequired,
    PostRestartFeedback,
    ToolCall
}

public enum AgentErrorKind
{
    Network,
    Timeout,
    ContentFilter,
    AuthExpired,
    OutOfCredits,
    RateLimit,
    ServerError,
    Unknown
}

/// <summary>How an autopilot run ended. Completed is the default ("none yet" for the window).</summary>
public enum ComputerUseOutcome
{
    Completed,
    Cancelled,
    Error,
    DeniedByUser,
    CrashedOrInterrupted
}

/// <summary>
/// The user's answer to letting the autopilot drive the screen. "Ask" is the default and the
/// same value as None: the settings page's "Ask" choice and the consent card's "Not now".
/// </summary>
public enum ComputerUseConsent
{
    None = 0,
    Ask = None,
    SessionOnly,
    AlwaysAllow,
    Never
}

public enum ComputerUseCardState
{
    Active,
    Paused
}

public enum UpdateState
{
    Idle,
    Checking,
    UpToDate,
    Downloading,
    Ready,
    Failed
}

public enum OAuthRefreshStatus
{
    Ok,
    SessionDead,
    TransientFailure
}

public enum BackendProbeResult
{
    Ok,
    AuthFailed,
    Unreachable
}

public enum BugReportSendStatus
{
    Sent,
    TransientFailure,
    Permanent
}

/// <summary>One finding of the detection scan: a check that failed, and the action that fixes it.</summary>
public class Finding
{
    public string CheckId { get; set; } = string.Empty;
    public string ActionId { get; set; } = string.Empty;
    public string Severity { get; set; } = "medium";
    public string Title { get; set; } = string.Empty;
    public JsonElement Evidence { get; set; }
}

public class DetectionPartialFailure
{
    public string CheckId { get; set; } = string.Empty;
    public string ActionId { get; set; } = string.Empty;
    public string Error { get; set; } = string.Empty;
}

public class DetectionResult
{
    public string SchemaVersion { get; set; } = string.Empty;
    public int DurationMs { get; set; }
    public DateTime ScannedAt { get; set; }
    public List<Finding> Findings { get; set; } = new();
    public List<DetectionPartialFailure> PartialFailures { get; set; } = new();
}

/// <summary>An action of the signed bundle as the agent and the UI see it.</summary>
public class VettedAction
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string RiskLevel { get; set; } = "low";
    public bool RequiresRestart { get; set; }
    public bool AdminRequired { get; set; }
    public VettedActionDetection? Detection { get; set; }
    public VettedActionDisplay? Display { get; set; }
    public List<VettedActionParameter> Parameters { get; set; } = new();
}

public class VettedActionParameter
{
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public bool Required { get; set; }
    public string Type { get; set; } = "string";
    public List<string> Choices { get; set; } = new();
    public string? DisplayName { get; set; }
    public string? NegativeDisplayName { get; set; }
    public string? Warning { get; set; }
}

public class VettedActionDetection
{
    public string CheckId { get; set; } = string.Empty;
    public string Severity { get; set; } = "medium";
    public string Title { get; set; } = string.Empty;
}

/// <summary>The text and tool calls of a backend turn that still wait for their answers.</summary>
public record ParkedToolCalls(string AssistantText, IReadOnlyList<ChatToolUse> ToolUses);

/// <summary>The script a job runs, with the problem it fixes.</summary>
public class ScriptInfo
{
    public string ScriptId { get; set; } = string.Empty;
    public string Problem { get; set; } = string.Empty;
    public ExecutionPlan? ExecutionPlan { get; set; }
}

/// <summary>One action of an execution plan.</summary>
public class ActionInfo
{
}

/// <summary>A line the PowerShell host wrote, with the stream it came from.</summary>
public record HostLine(string Text, string Kind);

public class BugReportEnvironment
{
    public string LauncherVersion { get; set; } = string.Empty;
    public string OsVersion { get; set; } = string.Empty;
    public string Locale { get; set; } = string.Empty;
}

/// <summary>A downloaded update waiting to be applied, with the signature of its manifest.</summary>
public class PendingUpdate
{
    public string Version { get; set; } = string.Empty;
    public string Sha256 { get; set; } = string.Empty;
    public string Signature { get; set; } = string.Empty;
    public string KeyId { get; set; } = string.Empty;
}

public class ClerkUser
{
    public string UserId { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string? ImageUrl { get; set; }
}

/// <summary>How much the logs write: the settings page's Off / Normal / Verbose.</summary>
public enum LogVerbosity
{
    Off,
    Normal,
    Verbose
}
