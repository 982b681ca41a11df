using System.Collections.Generic;

namespace QuataLix.Services;

// API response types for the execution plan pipeline.

/// <summary>
/// Execution strategy AI returns (may be modified).
/// </summary>
public class ExecutionPlan
{
    /// <summary>
    /// Defaults to empty rather than null, so callers can enumerate without null checks when the
    /// payload omits it.
    /// </summary>
    public List<ActionInfo> Actions { get; set; } = new();
    public int ActionCount { get; set; }
    public string ProblemDescription { get; set; } = string.Empty;
    public string Analysis { get; set; } = string.Empty;
    /// <summary>
    /// Defaults apply only when the field is missing from the response.
    /// </summary>
    public string Confidence { get; set; } = "medium";
    public ExecutionPlanMetadata Metadata { get; set; } = new();
    public List<string> Recommendations { get; set; } = new();
}

/// <summary>
/// Plan-level rollup of metadata.
/// </summary>
public class ExecutionPlanMetadata
{
    public int TotalActions { get; set; }
    public string OverallRisk { get; set; } = "low";
    public string EstimatedTotalDuration { get; set; } = "seconds";
    public bool RequiresRestart { get; set; }
    public bool AdminRequired { get; set; }
}
