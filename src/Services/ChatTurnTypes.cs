using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Windows.Storage;

namespace QuataLix.Services;

/// <summary>
/// One tool_use block a turn emitted. <see cref="Id"/> is the tool_use_id a
/// <see cref="ChatToolResult"/> answers; Input is the tool's own args object, kept as JSON.
/// </summary>
public sealed record ChatToolUse(string Id, string Name, JsonElement Input);

/// <summary>
/// The result of running a ToolUse locally, answering the tool_use.
/// </summary>
public sealed record ChatToolResult(string ToolUseId, string Output, bool IsError = false);

/// <summary>
/// One completed chat turn; every entry in ToolUses must be answered locally before the
/// conversation continues.
/// </summary>
public sealed class ChatTurnResult
{
    public string SessionId { get; init; } = string.Empty;
    public string AssistantText { get; init; } = string.Empty;
    /// <summary>Tools the turn emitted; each is answered with a ChatToolResult.</summary>
    public IReadOnlyList<ChatToolUse> ToolUses { get; init; } = Array.Empty<ChatToolUse>();
    /// <summary>Token balance in µ$ (1 token = 1 µ$).</summary>
    public long NewBalance { get; init; }   // balance is int64 (micro-dollars) on the wire — long avoids silent truncation
    public bool GraceGranted { get; init; }
    /// <summary>Context-limit notice for this turn, if any.</summary>
    public string? ContextLimitNotice { get; init; }
    /// <summary>µ$ charged against the token balance for THIS turn.</summary>
    public long TurnChargeMicroUsd { get; init; }
    /// <summary>True when the session was closed.</summary>
    public bool SessionClosed { get; init; }
}

/// <summary>Display number and target dimensions for screen capture.</summary>
public sealed record AutopilotCaptureConfig(int DisplayNumber, int Width, int Height);

/// <summary>
/// Every callback is optional; unset handlers are simply not invoked during streaming.
/// </summary>
public sealed class TurnStreamHandlers
{
    public Action<string>? OnMessageStart { get; init; }
    /// <summary>Fires for streamed text chunks.</summary>
    public Action<string>? OnTextDelta { get; init; }
    /// <summary>Extended-thinking deltas, kept apart from the answer text.</summary>
    public Action<string>? OnThinkingDelta { get; init; }
    public Action? OnMessageBreak { get; init; }
    public Action? OnTurnReset { get; init; }
    public Action<string>? OnSessionTitle { get; init; }
    /// <summary>Receives the screen-capture configuration.</summary>
    public Action<AutopilotCaptureConfig>? OnCaptureConfig { get; init; }
}
