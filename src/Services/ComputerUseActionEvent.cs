/*
 * Reports one action's name, success and detail, plus an optional screenshot and wait time.
 */
namespace QuataLix.Services;

public record ComputerUseActionEvent(
    string ActionName,
    bool Success,
    string Detail,
    byte[]? ScreenshotBytes,
    bool IsCursorAction = false,
    double? WaitSeconds = null);
