namespace QuataLix.Services;

/// <summary>
/// Screenshot scaling information
/// </summary>
public sealed record AutopilotCapture(int Width, int Height);

/// <summary>
/// Screen metrics for the autonomous agent
/// </summary>
public sealed record AutopilotScreen(
	int Width, 
	int Height, 
	int DisplayNumber, 
	int Scaling,
	AutopilotCapture? Capture = null);

/// <summary>
/// Screenshot data for the autonomous agent
/// </summary>
public sealed class AutopilotScreenshot
{
	/// <summary>
	/// Starts empty rather than null, so a screenshot created without data still has a string to
	/// read.
	/// </summary>
	public string Base64Screenshot { get; init; } = string.Empty;
}

/// <summary>
/// Tool execution result for the autonomous agent
/// </summary>
public sealed class AutopilotToolResult
{
	/// <summary>
	/// Defaults to empty instead of null when the creator sets no id.
	/// </summary>
	public string ToolUseId { get; init; } = string.Empty;
	
	public bool IsError { get; init; }
	
	public string Output { get; init; } = string.Empty;
	
	/// <summary>
	/// Null when the step produced no screenshot.
	/// </summary>
	public AutopilotScreenshot? Screenshot { get; init; }
}
