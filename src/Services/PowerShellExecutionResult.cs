using System;
using System.Collections.Generic;

namespace QuataLix.Services
{
    /// <summary>
    /// Represents the result of a PowerShell script execution.
    /// </summary>
    public class PowerShellExecutionResult
    {
        public bool Success { get; set; }
        public string Output { get; set; } = string.Empty;
        public List<string> Errors { get; set; } = new();
        public List<string> Warnings { get; set; } = new();
        public TimeSpan ExecutionTime { get; set; }
        /// <summary>
        /// Set when a run was stopped before completion; Success and Output then describe only the
        /// portion that ran.
        /// </summary>
        public bool WasCancelled { get; set; }
    }
}
