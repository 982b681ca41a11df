/*
 * Records carrying scan findings with partial detection failures; ScannerUnavailable defaults to
 * false.
 */
using System.Collections.Generic;
using QuataLix.Services;

namespace QuataLix.Agent;

public record PostFixFindingsEvent(
    IReadOnlyList<Finding> Findings,
    IReadOnlyList<DetectionPartialFailure> PartialFailures,
    bool ScannerUnavailable = false);

/// <summary>
/// Carries no data; its type alone is the signal.
/// </summary>
public record PostFixScanPromptEvent();
