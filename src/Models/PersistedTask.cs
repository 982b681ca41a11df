namespace QuataLix.Models;

/// <summary>
/// A fix that needs a reboot, saved before the restart so that the next start can resume it.
/// Status goes from "restart_required" to "post_restart" once the machine has rebooted.
/// </summary>
public class PersistedTask
{
    public string JobId { get; set; } = string.Empty;
    public string ScriptId { get; set; } = string.Empty;
    public string Problem { get; set; } = string.Empty;
    public string? SessionId { get; set; }
    public string Status { get; set; } = string.Empty;
    public string ScriptContent { get; set; } = string.Empty;
    public bool RequiresRestart { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime ExecutedAt { get; set; }
    public DateTime BootTimeAtSave { get; set; }
    public bool ExecutionSuccess { get; set; }
    public string? ExecutionOutput { get; set; }
}

/// <summary>How the program was started, decided by App from its arguments.</summary>
public enum LaunchMode
{
    DirectChat,
    WebHandoff,
    PostRestart,
    Uninstall
}
