/*
 * Rebuilds a chat session from the backend's stored history and merges local and remote session
 * lists. LoadOrFetchSessionAsync reads the local cache and the backend history at the same time.
 * On an authoritative answer it records any parked tool calls and hands the history to
 * BuildSessionFromBackendHistory. That method pairs each tool result with the earlier tool_use of
 * the same id, then turns the pair into a pill, a choice prompt, a restart notice or an autopilot
 * step, using the JSON helpers below to read tool inputs and judge results.
 * BuildSessionSummariesAsync merges the picker's list the same way, with the backend taking
 * precedence.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;
using Windows.Storage;
using Windows.UI;
using Windows.UI.Popups;
using System.Diagnostics.CodeAnalysis;
using WinRT;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.Win32;
using QuataLix.Agent;
using QuataLix.Services;

namespace QuataLix;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Appends a centred status pill for a finished action. Success uses the accent colour, failure
    /// uses the error colour, and stopped uses neutral gray with the secondary text brush.
    /// </summary>
    private void AddSettledActionPill(string actionName, bool success, bool stopped = false)
    {
        // Stopped skips the colour lookup, so both the background and the text fall through to the
        // neutral branch. The neutral branch is also taken if the lookup yields no colour.
        Color? resolved = stopped ? null : ResourceColor(success ? "LannetecAccentTextBrush" : "LannetecErrorForegroundBrush");
        // The background is a faint tint of the text colour, at alpha 30 of 255. For example, a
        // resolved colour with RGB 0,120,212 gives the background ARGB 30,0,120,212.
        var background = resolved is { } solid
            ? Color.FromArgb(30, solid.R, solid.G, solid.B)
            : Color.FromArgb(25, 128, 128, 128);

        // The Z translation of 16 gives the ThemeShadow an elevation to cast from.
        var panel = new Border
        {
            Background = new SolidColorBrush(background),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 8, 12, 8),
            HorizontalAlignment = HorizontalAlignment.Center,
            MinWidth = 220,
            Margin = new Thickness(0, 4, 0, 4),
            Shadow = new ThemeShadow(),
            Translation = new Vector3(0, 0, 16),
            Child = new TextBlock
            {
                Text = string.Format(Loc.Get("Chat_ActionCompletedFormat"), actionName, Loc.Get(stopped ? "Exec_StoppedStatus" : success ? "Exec_CompletedStatus" : "Exec_FailedStatus")),
                FontSize = 12,
                Foreground = resolved is { } color ? new SolidColorBrush(color) : (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center
            }
        };

        // New pills go at the end of the chat, after whatever has already been rendered.
        ChatMessagesPanel.Children.Add(panel);
    }

    /// <summary>
    /// Loads the locally cached conversation, then reconciles it with the backend's
    /// <c>GET /session/{id}/history</c>: an authoritative answer replaces the local conversation
    /// and remembers any still-unanswered tool calls, a "gone" answer deletes the local file, and any
    /// other outcome (offline, error) keeps the local cache exactly as before.
    /// </summary>
    private async Task<AgentSession?> LoadOrFetchSessionAsync(string sessionId)
    {
        // This is cleared first, so the Gone, offline and error paths never leave behind parked
        // calls from an earlier session.
        _lastFetchedParkedToolCalls = null;

        // The local load is started but not awaited, so the disk read and the network request run
        // together.
        var localTask = _sessionStore.LoadSessionAsync(sessionId);
        var (fetchStatus, history) = await _apiService.GetSessionHistoryAsync(sessionId);
        var local = await localTask;

        if (fetchStatus == LannetecApiService.SessionHistoryStatus.Gone)
        {
            // Authoritatively deleted — erase it from the picker and start fresh.
            await _sessionStore.DeleteSessionAsync(sessionId);
            return null;
        }
        // Any non-Ok status, or Ok with no body, keeps the local copy, which may itself be
        // null.
        if (fetchStatus != LannetecApiService.SessionHistoryStatus.Ok || history is null)
        {
            return local; // offline / error — fall back to the local cache
        }

        // This is computed from the same history before the transcript is rebuilt, and kept in the
        // field for the caller to resume from.
        _lastFetchedParkedToolCalls = FindParkedToolCalls(history);
        // The instance method is passed as a delegate because the builder is static, while the
        // consent check depends on the current agent.
        var session = BuildSessionFromBackendHistory(history, local, ConsentQuestionFor);
        // The rebuilt session must become current before the save, because the save persists
        // whatever session is current.
        _sessionStore.SetCurrentSession(session);
        await _sessionStore.SaveCurrentSessionAsync();
        return session;
    }

    /// <summary>
    /// The unanswered <c>tool_use</c> calls of the latest history row that carries any tool calls,
    /// or <c>null</c> when that row's calls all have a matching result.
    /// </summary>
    private static ParkedToolCalls? FindParkedToolCalls(LannetecApiService.BackendSessionHistory history)
    {
        // Answered ids are gathered from every row first, because a result can sit in any later
        // row than its tool_use.
        var answered = new HashSet<string>(StringComparer.Ordinal);
        foreach (var message in history.Messages)
        {
            foreach (var result in message.ToolResults)
            {
                answered.Add(result.ToolUseId);
            }
        }

        // The scan runs backwards, and the first row with tool calls decides the answer. Earlier
        // rows are never looked at. For example, with rows A (x, answered), B (text only) and C (y
        // answered, z not), the result is C's text with [z]. If C's calls were all answered, the
        // result would be null even if A had unanswered calls.
        for (var i = history.Messages.Count - 1; i >= 0; i--)
        {
            var message = history.Messages[i];
            if (message.ToolUse.Count == 0)
            {
                continue;
            }

            var unanswered = message.ToolUse.Where(call => !answered.Contains(call.Id))
                .Select(call => new ChatToolUse(call.Id, call.Name, call.Input)).ToList();
            if (unanswered.Count <= 0)
            {
                return null;
            }
            // The row's own text travels with the calls, so the parked turn can be shown again
            // alongside them.
            return new ParkedToolCalls(message.Text, unanswered);
        }

        return null;
    }

    /// <summary>
    /// Builds a local <see cref="AgentSession"/> whose transcript matches the backend's authoritative
    /// history.
    /// </summary>
    private static AgentSession BuildSessionFromBackendHistory(
        LannetecApiService.BackendSessionHistory history,
        AgentSession? staleCache,
        Func<string, string?> consentQuestionFor)
    {
        // Backend values win wherever the backend has them, and the stale cache fills the gaps.
        // IsEnded and FeedbackSubmitted can only move from false to true here. A closed status or
        // an ended cache marks the session ended.
        var summary = history.Session;
        // The LATEST report record is authoritative.
        var report = summary.Feedback.Count > 0 ? summary.Feedback[^1] : null;
        // State is always reset to WaitingForUser. LastActivityAt starts from the summary's latest
        // timestamp and is raised later by any newer message.
        var session = new AgentSession
        {
            SessionId = summary.SessionId,
            ServerSessionEstablished = true,
            Title = summary.Title,
            SpentMicroUsd = summary.SpentMicroUsd,
            CreatedAt = summary.CreatedAt,
            LastActivityAt = summary.LastMessageAt ?? summary.ClosedAt ?? summary.CreatedAt,
            State = AgentState.WaitingForUser,
            IsEnded = summary.Status == "closed" || (staleCache?.IsEnded ?? false),
            FeedbackSubmitted = report is not null || (staleCache?.FeedbackSubmitted ?? false),
            FeedbackId = report?.Id ?? staleCache?.FeedbackId,
            FeedbackText = report is not null ? report.Text : staleCache?.FeedbackText,
            FeedbackScore = report is not null ? report.Score : staleCache?.FeedbackScore,
            FeedbackAt = report is not null ? report.CreatedAt : staleCache?.FeedbackAt,
            FeedbackReviewed = report?.Reviewed ?? staleCache?.FeedbackReviewed ?? false,
            FeedbackHistory = summary.Feedback.Count > 0
                ? summary.Feedback.Select(f => new SessionFeedback
                {
                    Id = f.Id,
                    Score = f.Score,
                    Text = f.Text,
                    CreatedAt = f.CreatedAt,
                    Reviewed = f.Reviewed,
                }).ToList()
                : staleCache?.FeedbackHistory ?? new List<SessionFeedback>(),
            // Not reconstructed from the transcript — a resumed session keeps the cache's copy.
            Attempts = staleCache?.Attempts ?? new List<ActionAttempt>(),
            StoppedToolUseIds = staleCache?.StoppedToolUseIds ?? new List<string>(),
            PostFixScanOffered = staleCache?.PostFixScanOffered ?? false,
        };

        // `tool_result` carries only the id (never the name), so each row's `tool_use` is remembered by id
        // for the result rows that follow in the same transcript.
        var toolUsesById = new Dictionary<string, LannetecApiService.BackendToolUse>(StringComparer.Ordinal);
        // This set covers the whole transcript. It decides which unanswered calls get a stopped
        // pill and which autopilot calls count as interrupted.
        var answeredToolUseIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var message in history.Messages)
        {
            foreach (var result in message.ToolResults)
            {
                answeredToolUseIds.Add(result.ToolUseId);
            }
        }
        // Stopped ids come only from the cache, because the backend transcript has no record of a
        // user stop.
        var stoppedToolUseIds = new HashSet<string>(staleCache?.StoppedToolUseIds ?? new List<string>(), StringComparer.Ordinal);
        // The pending autopilot run: its log, outcome, and whether a row showed an interrupted
        // step or carried the context-limit notice.
        var autopilot = new AutopilotRunState
        {
            Session = session,
            AnsweredToolUseIds = answeredToolUseIds,
            AutopilotOutcome = ComputerUseOutcome.Completed,
        };
        // Each row is handled in a fixed order: close the autopilot run, set the autopilot flags,
        // render results, then add thinking and text, and finally register the row's tool_use
        // entries.
        foreach (var message in history.Messages)
        {
            var isUser = string.Equals(message.Role, "user", StringComparison.OrdinalIgnoreCase);
            var isAutopilot = string.Equals(message.Runner, "autopilot", StringComparison.OrdinalIgnoreCase);

            if (!isAutopilot)
            {
                // This call comes before the row adds anything, so whatever the flush writes lands
                // ahead of this row's entries.
                autopilot.FlushAutopilotLog();
            }

            if (isAutopilot)
            {
                // A single unanswered call in an autopilot row marks the run as interrupted.
                if (message.ToolUse.Any(call => autopilot.IsUnanswered(call)))
                {
                    autopilot.AutopilotInterrupted = true;
                }
                if (string.Equals(message.Notice, ContextLimitNotice, StringComparison.Ordinal))
                {
                    autopilot.AutopilotContextLimit = true;
                }
            }

            // Only tool_use entries registered by earlier rows can match here, because this row's
            // own calls are registered after this loop.
            foreach (var result in message.ToolResults)
            {
                // Remove both looks up the call and consumes it. A second result with the same id
                // therefore finds nothing and is skipped.
                if (!toolUsesById.Remove(result.ToolUseId, out var call))
                {
                    continue; // an orphan result with no matching earlier use — nothing renderable
                }

                // A handoff result starts a fresh step log. Its outcome is Completed only when the
                // output is neither a denial nor a failure by IsToolResultSuccess. Otherwise the
                // outcome is CrashedOrInterrupted.
                if (string.Equals(call.Name, AutopilotHandoffTool, StringComparison.OrdinalIgnoreCase))
                {
                    // A handoff call ran to its own result: the tagged computer results that follow it
                    // rebuild its step pills.
                    autopilot.AutopilotLog = new List<ComputerUseLogEntry>();
                    autopilot.AutopilotOutcome = !result.Output.StartsWith(LannetecAgent.DeniedToolResult, StringComparison.Ordinal)
                        && IsToolResultSuccess(result.Output)
                            ? ComputerUseOutcome.Completed
                            : ComputerUseOutcome.CrashedOrInterrupted;
                    continue;
                }

                if (string.Equals(call.Name, ComputerTool, StringComparison.OrdinalIgnoreCase))
                {
                    // The log is created on demand, so computer steps with no preceding handoff
                    // result still collect into one run.
                    autopilot.AutopilotLog ??= new List<ComputerUseLogEntry>();
                    autopilot.AutopilotLog.Add(new ComputerUseLogEntry
                    {
                        Name = ComputerUseSession.DescribeAction(ReadComputerAction(call.Input), call.Input),
                        Success = IsToolResultSuccess(result.Output),
                    });
                    continue;
                }

                // When no summary can be built, this call renders nothing at all, not even a
                // fallback pill.
                if (IsChoicePromptTool(call.Name))
                {
                    if (TryBuildChoicePromptSummary(call, result.Output) is { } choicePrompt)
                    {
                        session.ConversationHistory.Add(new ChatMessage
                        {
                            Role = MessageRole.ChoicePrompt,
                            Content = JsonSerializer.Serialize(choicePrompt),
                            Timestamp = message.CreatedAt,
                        });
                    }
                    continue;
                }

                // A restart request becomes a notice carrying its reason, or empty text when the
                // input has no string "reason".
                if (string.Equals(call.Name, "RestartComputer", StringComparison.Ordinal))
                {
                    var restartReason = ReadToolInputString(call.Input, "reason");
                    session.ConversationHistory.Add(new ChatMessage
                    {
                        Role = MessageRole.RestartRequired,
                        Content = restartReason ?? string.Empty,
                        Timestamp = message.CreatedAt,
                    });
                    continue;
                }

                // A stopped result is recognised only by the cancelled-text prefix at the very
                // start of the output.
                var wasStopped = result.Output.StartsWith(LannetecAgent.CancelledToolResultText, StringComparison.Ordinal);

                // A consent-gated action gets its settled consent question shown before its pill; a
                // declined one gets no pill at all.
                var consentQuestion = consentQuestionFor(call.Name);
                // Gated actions always get a consent prompt. A declined one shows the prompt with
                // "decline" selected and no pill. A stopped one shows the prompt with no selection
                // and is followed by a stopped pill.
                if (consentQuestion is not null)
                {
                    var declined = IsUserDeclinedResult(result.Output);
                    session.ConversationHistory.Add(new ChatMessage
                    {
                        Role = MessageRole.ChoicePrompt,
                        Content = JsonSerializer.Serialize(BuildConsentPromptSummary(consentQuestion, declined, wasStopped)),
                        Timestamp = message.CreatedAt,
                    });
                    if (declined)
                    {
                        continue;
                    }
                }

                // A stopped call is never shown as a success, whatever its output says.
                session.ConversationHistory.Add(new ChatMessage
                {
                    Role = MessageRole.ToolCall,
                    Content = JsonSerializer.Serialize(new ToolCallSummary
                    {
                        Name = call.Name,
                        Success = !wasStopped && IsToolResultSuccess(result.Output),
                        Stopped = wasStopped,
                    }),
                    Timestamp = message.CreatedAt,
                });
            }

            // Autopilot rows add no thinking or text entries. Their only contribution is through
            // the step log.
            if (!isAutopilot)
            {
                // Thinking is added before the row's text, so it renders above the reply it
                // belongs to.
                if (!isUser && !string.IsNullOrEmpty(message.Thinking)) // thinking parts render separately as transparent-panel rows.
                {
                    session.ConversationHistory.Add(new ChatMessage
                    {
                        Role = MessageRole.Thinking,
                        Content = message.Thinking,
                        Timestamp = message.CreatedAt,
                    });
                }

                if (!string.IsNullOrEmpty(message.Text))
                {
                    session.ConversationHistory.Add(new ChatMessage
                    {
                        Role = isUser ? MessageRole.User : MessageRole.Agent,
                        Content = message.Text,
                        Timestamp = message.CreatedAt,
                    });

                    // The ORIGINAL problem is the FIRST user turn's text.
                    if (isUser && string.IsNullOrEmpty(session.OriginalProblem))
                    {
                        session.OriginalProblem = message.Text;
                    }
                }
            }

            // A `tool_use` with no result anywhere that the cache recorded as stopped gets a STOPPED pill.
            foreach (var call in message.ToolUse)
            {
                // Registering here makes this call available to result rows that come later. A
                // repeated id overwrites the earlier entry.
                toolUsesById[call.Id] = call;
                // Autopilot calls never get a stopped pill here. Their interruption is reflected
                // in the run's flags instead.
                if (!isAutopilot && !answeredToolUseIds.Contains(call.Id) && stoppedToolUseIds.Contains(call.Id))
                {
                    session.ConversationHistory.Add(new ChatMessage
                    {
                        Role = MessageRole.ToolCall,
                        Content = JsonSerializer.Serialize(new ToolCallSummary { Name = call.Name, Success = false, Stopped = true }),
                        Timestamp = message.CreatedAt,
                    });
                }
            }

            // Any message newer than the summary's timestamp raises LastActivityAt. Older ones
            // leave it as it is.
            if (message.CreatedAt > session.LastActivityAt)
            {
                session.LastActivityAt = message.CreatedAt;
            }
        }
        // This final flush handles an autopilot run that ends the transcript, since no later
        // non-autopilot row will flush it.
        autopilot.FlushAutopilotLog();

        // The cache's post-fix flow rows are spliced back in by timestamp.
        if (staleCache is not null)
        {
            foreach (var local in staleCache.PostFixFlowMessages())
            {
                // Each cached row goes before the first entry that is strictly later. For example,
                // with entries at t=1 and t=3 and a cached row at t=2, it is inserted at index 1.
                // A tie with the last entry's timestamp appends it at the end.
                var index = session.ConversationHistory.FindIndex(m => m.Timestamp > local.Timestamp);
                if (index < 0)
                {
                    session.ConversationHistory.Add(local);
                }
                else
                {
                    session.ConversationHistory.Insert(index, local);
                }
            }
        }

        return session;
    }

    /// <summary>
    /// Both names are matched case-sensitively, unlike the handoff and computer tool checks.
    /// </summary>
    private static bool IsChoicePromptTool(string toolName)
    {
        return string.Equals(toolName, "AskUserQuestion", StringComparison.Ordinal)
            || string.Equals(toolName, "request_confirmation", StringComparison.Ordinal);
    }

    /// <summary>
    /// Null means "render nothing": either the question text is missing or blank, or there are
    /// fewer than two choices.
    /// </summary>
    private static ChoicePromptSummary? TryBuildChoicePromptSummary(LannetecApiService.BackendToolUse call, string resultOutput)
    {
        var isConfirmation = string.Equals(call.Name, "request_confirmation", StringComparison.Ordinal);
        // A confirmation reads its text from "message", while AskUserQuestion reads it from
        // "question".
        var question = ReadToolInputString(call.Input, isConfirmation ? "message" : "question");
        if (string.IsNullOrWhiteSpace(question))
        {
            return null;
        }

        if (isConfirmation)
        {
            var detail = ReadToolInputString(call.Input, "detail");
            if (!string.IsNullOrWhiteSpace(detail))
            {
                // The optional "detail" is appended after a blank line.
                question = question + Environment.NewLine + Environment.NewLine + detail;
            }
        }

        // Multiple selection applies only to AskUserQuestion, and only when "allowMultiple" is the
        // JSON literal true.
        var allowMultiple = !isConfirmation
            && call.Input.ValueKind == JsonValueKind.Object
            && call.Input.TryGetProperty("allowMultiple", out var allowMultipleElement)
            && allowMultipleElement.ValueKind == JsonValueKind.True;

        var prompt = new ChoicePromptSummary
        {
            Question = question,
            AllowMultiple = allowMultiple,
            Choices = isConfirmation
                ? new List<ChoicePromptOption>
                {
                    new ChoicePromptOption { Label = Loc.Get("Choice_Yes"), Value = "confirmed" },
                    new ChoicePromptOption { Label = Loc.Get("Choice_No"), Value = "declined" },
                }
                : ReadChoicePromptOptions(call.Input),
        };
        // Confirmations always have two choices, so in practice this drops only AskUserQuestion
        // prompts with fewer than two usable options.
        if (prompt.Choices.Count < 2)
        {
            return null;
        }

        // A cancelled result leaves the prompt with no recorded answer.
        if (!resultOutput.StartsWith(LannetecAgent.CancelledToolResultText, StringComparison.Ordinal))
        {
            LannetecAgent.ApplyChoiceAnswer(prompt, resultOutput);
        }
        return prompt;
    }

    /// <summary>
    /// Options are returned in input order. A choice is skipped when it is not an object or its
    /// label is blank. A missing or empty value falls back to the label.
    /// </summary>
    private static List<ChoicePromptOption> ReadChoicePromptOptions(JsonElement input)
    {
        var options = new List<ChoicePromptOption>();
        if (input.ValueKind != JsonValueKind.Object
            || !input.TryGetProperty("choices", out var choices)
            || choices.ValueKind != JsonValueKind.Array)
        {
            return options;
        }

        foreach (var choice in choices.EnumerateArray())
        {
            if (choice.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            var label = choice.TryGetProperty("label", out var labelElement) ? labelElement.GetString() : null;
            if (string.IsNullOrWhiteSpace(label))
            {
                continue;
            }

            var value = choice.TryGetProperty("value", out var valueElement) ? valueElement.GetString() : null;
            options.Add(new ChoicePromptOption { Label = label, Value = string.IsNullOrEmpty(value) ? label : value });
        }
        return options;
    }

    /// <summary>
    /// Returns null unless the input is an object whose named property is a JSON string.
    /// </summary>
    private static string? ReadToolInputString(JsonElement input, string property)
    {
        if (input.ValueKind != JsonValueKind.Object
            || !input.TryGetProperty(property, out var value)
            || value.ValueKind != JsonValueKind.String)
        {
            return null;
        }
        return value.GetString();
    }

    /// <summary>
    /// Returns an empty string when the input is not an object or has no "action" property.
    /// </summary>
    private static string ReadComputerAction(JsonElement input)
    {
        if (input.ValueKind != JsonValueKind.Object || !input.TryGetProperty("action", out var action))
        {
            return "";
        }
        return action.GetString() ?? "";
    }

    /// <summary>
    /// Returns null when there is no agent or the action is not gated. Otherwise it formats the
    /// consent body with the action's display name, using the id itself as the fallback name.
    /// </summary>
    private string? ConsentQuestionFor(string actionId)
    {
        if (_agent?.IsConsentGated(actionId) != true)
        {
            return null;
        }
        return string.Format(Loc.Get("RiskConsent_BodyFormat"), _agent.ResolveActionDisplayName(actionId, actionId));
    }

    /// <summary>
    /// With unanswered set, the selection is left empty. Otherwise exactly one of "run" or
    /// "decline" is marked selected.
    /// </summary>
    private static ChoicePromptSummary BuildConsentPromptSummary(string question, bool declined, bool unanswered)
    {
        var prompt = new ChoicePromptSummary
        {
            Question = question,
            Choices = new List<ChoicePromptOption>
            {
                new ChoicePromptOption { Label = Loc.Get("RiskConsent_Allow"), Value = "run" },
                new ChoicePromptOption { Label = Loc.Get("RiskConsent_Cancel"), Value = "decline" },
            },
        };
        prompt.Selected = unanswered
            ? new List<string>()
            : new List<string> { declined ? "decline" : "run" };
        return prompt;
    }

    /// <summary>
    /// Only a JSON object whose "refused" field equals "user-declined" counts as declined. Blank
    /// output and text that is not JSON both return false.
    /// </summary>
    private static bool IsUserDeclinedResult(string output)
    {
        if (string.IsNullOrWhiteSpace(output))
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(output);
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("refused", out var refused)
                && string.Equals(refused.GetString(), "user-declined", StringComparison.Ordinal);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Blank output counts as success. A JSON object with any "refused" field fails. A boolean
    /// "success" field decides the result directly. Everything else, including JSON that fails to
    /// parse, fails only when the trimmed text starts with "Error" in any letter case. For example,
    /// "error: timeout" fails, while "{bad" passes.
    /// </summary>
    private static bool IsToolResultSuccess(string output)
    {
        if (string.IsNullOrWhiteSpace(output))
        {
            return true;
        }

        var trimmed = output.TrimStart();
        if (trimmed.StartsWith("{", StringComparison.Ordinal))
        {
            try
            {
                using var document = JsonDocument.Parse(output);
                var root = document.RootElement;
                if (root.TryGetProperty("refused", out _))
                {
                    return false;
                }
                if (root.TryGetProperty("success", out var success)
                    && (success.ValueKind == JsonValueKind.True || success.ValueKind == JsonValueKind.False))
                {
                    return success.GetBoolean();
                }
            }
            catch (JsonException)
            {
            }
        }

        return !trimmed.StartsWith("Error", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Matches a described step against the localized labels for the screenshot and cursor-position
    /// actions, so it depends on the current UI language.
    /// </summary>
    private static bool IsPassiveAutopilotStep(string describedAction)
    {
        return describedAction == Loc.Get("ComputerUse_Action_Screenshot")
            || describedAction == Loc.Get("ComputerUse_Action_CursorPosition");
    }

    /// <summary>
    /// If the backend list cannot be fetched, the local list is returned unchanged. Otherwise the
    /// backend order is kept. Each entry's title is the backend title, then the cached problem
    /// preview, then the localized "new chat" label. State comes from the cache, defaulting to
    /// WaitingForUser.
    /// </summary>
    private async Task<List<SessionStoreService.SessionSummary>> BuildSessionSummariesAsync()
    {
        var local = await _sessionStore.ListSessionsAsync();
        var remote = await _apiService.GetSessionsAsync();
        if (remote is null)
        {
            return local;
        }

        var localById = new Dictionary<string, SessionStoreService.SessionSummary>();
        foreach (var cachedSummary in local)
        {
            localById[cachedSummary.SessionId] = cachedSummary;
        }

        var merged = new List<SessionStoreService.SessionSummary>(remote.Count + local.Count);
        foreach (var backendSummary in remote)
        {
            // Removing each matched entry leaves only local-only sessions in the dictionary by the
            // end of the loop.
            localById.Remove(backendSummary.SessionId, out var cached);
            merged.Add(new SessionStoreService.SessionSummary(
                backendSummary.SessionId,
                !string.IsNullOrEmpty(backendSummary.Title) ? backendSummary.Title
                    : !string.IsNullOrEmpty(cached?.ProblemPreview) ? cached.ProblemPreview
                    : Loc.Get("Chat_NewChat"),
                backendSummary.LastMessageAt ?? backendSummary.CreatedAt,
                cached?.State ?? AgentState.WaitingForUser,
                backendSummary.Status == "closed" || (cached?.IsEnded ?? false)));
        }

        // Local-only sessions the backend no longer knows are dropped, except the one currently open.
        var currentId = _sessionStore.HasSession ? _sessionStore.CurrentSession.SessionId : null;
        foreach (var localOnly in localById.Values)
        {
            if (localOnly.SessionId == currentId)
            {
                // The open session is kept even though the backend no longer lists it, and it is
                // placed at the top of the list.
                merged.Insert(0, localOnly);
            }
            else
            {
                // Every other local-only session is deleted from the local store, not merely
                // hidden from the list.
                await _sessionStore.DeleteSessionAsync(localOnly.SessionId);
            }
        }
        return merged;
    }
}
