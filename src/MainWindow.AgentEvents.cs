/*
 * Reacts to events raised by the agent on the main window, and builds the collapsible cards that
 * show finished reasoning. Each event handler moves its work onto the UI dispatcher and then
 * updates the chat transcript, the live streaming reply, the action pills, composer progress and
 * the status bar. A final agent message is checked against the text already streamed. If the two
 * match, the streamed layout is kept; if not, it is replaced by the authoritative text. The
 * executing and completed handlers share the current pill name and attempt count, so repeated runs
 * of the same action count as retries. Entering a terminal state tears down live streaming UI and
 * resets that per-turn tracking.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using QuataLix.Agent;
using QuataLix.Components;
using QuataLix.Models;
using QuataLix.Services;

using Windows.UI;
using Windows.Foundation;
using Windows.ApplicationModel.DataTransfer;
using WinRT.Interop;
using System.Linq;
using Microsoft.UI.Dispatching;

namespace QuataLix;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Builds a finished-thinking card from a header row, a hidden body and an optional divider.
    /// The header row holds an icon, a title, a language info icon and a chevron. The body is a
    /// scroller with the markdown text and stays collapsed until the card is expanded. The strip's
    /// Tag holds an Action that collapses the card, and CollapseAllThinkingCards calls it.
    /// </summary>
    private FrameworkElement BuildSettledThinkingStrip(string text, bool withDivider)
    {
        var leadingIcon = new Microsoft.UI.Xaml.Controls.FontIcon
        {
            Glyph = "\uE73E",
            FontSize = 12,
            Foreground = (Brush)Application.Current.Resources["LannetecAccentTextBrush"],
            VerticalAlignment = VerticalAlignment.Center
        };

        var header = new TextBlock
        {
            Text = Loc.Get("Chat_ThinkingDoneHeader"),
            FontSize = 13,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = (Brush)Application.Current.Resources["TextFillColorPrimaryBrush"],
            VerticalAlignment = VerticalAlignment.Center
        };

        var chevronIcon = new FontIcon
        {
            Glyph = "\uE70D",
            FontSize = 10,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new RotateTransform { Angle = 0 }
        };
        var chevronButton = new Button
        {
            Content = chevronIcon,
            Padding = new Thickness(4, 2, 4, 2),
            Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
            BorderThickness = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center
        };
        AutomationProperties.SetName(chevronButton, Loc.Get("Error_Action_ShowDetails"));
        ToolTipService.SetToolTip(chevronButton, Loc.Get("Error_Action_ShowDetails"));

        var languageInfoIcon = BuildThinkingLanguageInfoIcon();

        // The icon and the trailing controls size to their content while the title takes the
        // remaining width, which keeps the chevron at the right edge.
        var headerRow = new Grid { ColumnSpacing = ThinkingTextGap };
        headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(leadingIcon, 0);
        Grid.SetColumn(header, 1);
        Grid.SetColumn(languageInfoIcon, 2);
        Grid.SetColumn(chevronButton, 3);
        headerRow.Children.Add(leadingIcon);
        headerRow.Children.Add(header);
        headerRow.Children.Add(languageInfoIcon);
        headerRow.Children.Add(chevronButton);

        var rtb = new RichTextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
            IsTextSelectionEnabled = true,
            ContextFlyout = BuildChatContextMenu()
        };
        rtb.SelectionChanged += OnChatBubbleSelectionChanged;
        // The markdown is parsed only once, when the card is built; expanding and collapsing just
        // toggle visibility and never re-render the text.
        ParseMarkdownToRichText(text, rtb, (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"], isUser: false);

        var scroller = new ScrollViewer
        {
            Padding = new Thickness(0, 8, 0, 0),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = rtb,
            Visibility = Visibility.Collapsed
        };

        var divider = new Microsoft.UI.Xaml.Shapes.Rectangle
        {
            Height = 1,
            Fill = (Brush)Application.Current.Resources["DividerStrokeColorDefaultBrush"],
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 8, 0, 0),
            Visibility = withDivider ? Visibility.Visible : Visibility.Collapsed
        };

        var strip = new StackPanel { Spacing = 0 };
        strip.Children.Add(headerRow);
        strip.Children.Add(scroller);
        strip.Children.Add(divider);
        AutomationProperties.SetName(strip, Loc.Get("Chat_ThinkingDoneHeader"));

        // This flag is captured by the closures below, so each strip has its own state, shared by
        // the chevron click, the header tap and the Tag action.
        bool expanded = false;

        void ApplyExpanded()
        {
            scroller.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
            // The direction is shown by swapping between two glyphs; the RotateTransform set up
            // earlier stays at angle 0.
            chevronIcon.Glyph = expanded ? "\uE70E" : "\uE70D";
        }

        chevronButton.Click += (_, _) =>
        {
            expanded = !expanded;
            ApplyExpanded();
        };

        headerRow.Tapped += (_, _) =>
        {
            expanded = !expanded;
            ApplyExpanded();
        };

        // The Tag action forces the card collapsed instead of toggling it, so calling it on a card
        // that is already collapsed has no visible effect.
        strip.Tag = (Action)(() =>
        {
            expanded = false;
            ApplyExpanded();
        });

        return strip;
    }

    /// <summary>
    /// Visits every top-level chat element and all of its StackPanel descendants. Any StackPanel
    /// whose Tag is an Action gets that Action invoked, not only thinking strips.
    /// </summary>
    private void CollapseAllThinkingCards()
    {
        var panel = ChatMessagesPanel;
        foreach (var child in panel.Children)
        {
            foreach (var sp in FindDescendants<StackPanel>(child))
            {
                if (sp.Tag is Action collapse)
                    collapse();
            }
        }
    }

    /// <summary>
    /// Climbs the visual parent chain starting at node. It returns true when root is reached,
    /// including when node is root itself, and false for a null node.
    /// </summary>
    private static bool IsInSubtree(DependencyObject? node, DependencyObject root)
    {
        while (node != null)
        {
            if (ReferenceEquals(node, root)) return true;
            node = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(node);
        }
        return false;
    }

    /// <summary>
    /// Joins the broken-bubble texts, the closed segment texts and the live buffer, in that order,
    /// and compares the result with the final message after removing all whitespace. For example,
    /// "Hello\n" plus "world" matches "Hello world", because both squash to "Helloworld".
    /// </summary>
    private bool StreamedSegmentsMatch(string message)
    {
        static string Squash(string s) => Regex.Replace(s, @"\s+", string.Empty);
        var streamed = string.Concat(_brokenStreamBubbles.Select(b => b.Text))
                     + string.Concat(_streamingClosedTexts)
                     + _streamingText?.ToString();
        return Squash(streamed) == Squash(message);
    }

    /// <summary>
    /// Stops any pending render, clears the text buffer and drops every reference to the live
    /// bubble. With keepBubble true, the rendered bubble stays in the transcript as a finished
    /// reply. With false, the live text block and the closed segments are removed, and the bubble
    /// itself is removed only if its column has nothing else left.
    /// </summary>
    private void ResetStreamingState(bool keepBubble)
    {
        _streamingRenderTimer?.Stop();
        _streamingRenderDirty = false;
        _streamingText.Clear();
        if (!keepBubble && _streamingBubble != null)
        {
            if (_streamingRtb != null)
                _streamingColumn?.Children.Remove(_streamingRtb);
            foreach (var seg in _streamingClosedSegments)
                _streamingColumn?.Children.Remove(seg);
            // This pattern matches both a null column and an empty one.
            if (_streamingColumn?.Children is not { Count: > 0 })
            {
                var bubble = _streamingBubble;
                if (Motion.Enabled)
                {
                    Motion.FadeOutCollapse(bubble, 160);
                    // Removal runs in the animation's completion callback, so the bubble stays in
                    // the panel until the collapse finishes. It is captured in a local because the
                    // field is cleared below.
                    Motion.AnimateHeight(bubble, bubble.ActualHeight, 0, 180, () => ChatMessagesPanel.Children.Remove(bubble));
                }
                else
                {
                    ChatMessagesPanel.Children.Remove(bubble);
                }
            }
        }
        // These are cleared whatever keepBubble is, so the next streamed reply always starts a new
        // bubble.
        _streamingBubble = null;
        _streamingColumn = null;
        _streamingRtb = null;
        _streamingClosedSegments.Clear();
        _streamingClosedTexts.Clear();
    }

    /// <summary>
    /// For each broken bubble, removes only the reply elements recorded for it. The bubble itself
    /// leaves the panel only when its column ends up empty.
    /// </summary>
    private void RemoveBrokenStreamReplies()
    {
        foreach (var broken in _brokenStreamBubbles)
        {
            foreach (var reply in broken.Replies)
                broken.Column.Children.Remove(reply);
            if (broken.Column.Children.Count == 0)
                ChatMessagesPanel.Children.Remove(broken.Bubble);
        }
        _brokenStreamBubbles.Clear();
    }

    private void DiscardStreamingUi()
    {
        RemoveChatProcessingIndicator();
        RemoveThinkingBubble();
        ResetStreamingState(keepBubble: false);
        RemoveBrokenStreamReplies();
    }

    /// <summary>
    /// The final message either confirms what was streamed or replaces it.
    /// </summary>
    private void OnAgentMessage(object sender, string message)
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            FinalizeThinkingBubble();

            // While narration is suppressed, the streamed UI is dropped and the message is
            // buffered. Only the last buffered message is shown later, by
            // FlushBufferedAgentNarration.
            if (SuppressLiveNarration)
            {
                ResetStreamingState(keepBubble: false);
                _bufferedAgentMessages.Add(message);
                return;
            }

            // True when the reply was streamed as several closed segments or across several
            // bubbles.
            bool splitStream = _streamingClosedSegments.Count > 0 || _brokenStreamBubbles.Count > 0;

            if (_streamingBubble != null)
            {
                // On a match, the split layout stays as it is: any remaining live text is rendered
                // and the bubble is frozen.
                if (splitStream && StreamedSegmentsMatch(message))
                {
                    if (_streamingRtb != null)
                        RenderStreamingText();
                    ResetStreamingState(keepBubble: true);
                }
                else
                {
                    // On a mismatch, or for a single-segment stream even when it matches, all
                    // pieces are folded back into the live bubble and it is rewritten with the
                    // message text.
                    foreach (var seg in _streamingClosedSegments)
                        _streamingColumn?.Children.Remove(seg);
                    _streamingClosedSegments.Clear();
                    _streamingClosedTexts.Clear();
                    RemoveBrokenStreamReplies();
                    EnsureReplyText();
                    _streamingText.Clear();
                    _streamingText.Append(message);
                    RenderStreamingText();
                    ResetStreamingState(keepBubble: true);
                }
            }
            else if (!splitStream || !StreamedSegmentsMatch(message))
            {
                RemoveBrokenStreamReplies();
                AddChatMessage(message, false);
            }
            // The list is cleared without touching the UI, so any broken bubbles kept above stay
            // in the transcript for good.
            _brokenStreamBubbles.Clear();
            // Suggestion chips wait until the final message is placed, so they appear after it.
            if (_pendingSuggestionChips)
            {
                _pendingSuggestionChips = false;
                AddSuggestionChips();
            }
        });
    }

    /// <summary>
    /// Shows only the last buffered message and discards the earlier ones. An empty buffer returns
    /// early, which also skips any pending suggestion chips.
    /// </summary>
    private void FlushBufferedAgentNarration()
    {
        if (_bufferedAgentMessages.Count == 0) return;
        string final = _bufferedAgentMessages[^1];
        _bufferedAgentMessages.Clear();
        AddChatMessage(final, false);
        if (_pendingSuggestionChips)
        {
            _pendingSuggestionChips = false;
            AddSuggestionChips();
        }
    }

    private void OnAgentStateChanged(object sender, AgentState state)
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            if (_cuCard != null && (state == AgentState.WaitingForUser ||
                                     state == AgentState.Stopped ||
                                     state == AgentState.Complete ||
                                     state == AgentState.Error))
            {
                FinalizeComputerUseSession();
            }
            // If reasoning starts while a reply is streaming, the partial reply bubble is thrown
            // away.
            if (state == AgentState.Reasoning && _streamingBubble != null)
                ResetStreamingState(keepBubble: false);

            if (state == AgentState.WaitingForUser ||
                state == AgentState.Stopped ||
                state == AgentState.Complete ||
                state == AgentState.Error)
            {
                DiscardStreamingUi();
                FlushBufferedAgentNarration();
                // Resetting the per-turn action tracking makes the next action start a fresh pill
                // at attempt 1.
                _actionRanThisTurn = false;
                _currentActionPillText = null;
                _currentActionPillName = null;
                _currentActionPillAttempt = 0;
                StopLongRunningTimer();
                // This runs before _currentActionPill is cleared at the end of this block.
                SettleRunningActionPillAsStopped();
                ClearComposerProgress();
                StopComposerGlow();
                _currentActionPill = null;
            }

            // These refreshes run for every state, not only terminal ones.
            UpdateChatStatusUI(state);
            UpdateChatTokensText();
            UpdateRateChatUI();
        });
    }

    /// <summary>
    /// Spending is tracked in micro-USD. When there is no agent, no session or nothing spent, the
    /// info button is hidden and the value text is left unchanged.
    /// </summary>
    private void UpdateChatTokensText()
    {
        long spent = _agent?.Session?.SpentMicroUsd ?? 0;
        if (spent > 0)
        {
            ChatTokensValueText.Text = Money.FormatCredits(spent);
            ChatTokensInfoButton.Visibility = Visibility.Visible;
        }
        else
        {
            ChatTokensInfoButton.Visibility = Visibility.Collapsed;
        }
    }

    private void OnAgentActionExecuting(object sender, string actionName)
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            _actionRanThisTurn = true;

            // A repeat of the same action name, compared by ordinal, counts as another attempt on
            // the same pill. A different name clears the pill fields and starts again at attempt
            // 1.
            if (string.Equals(_currentActionPillName, actionName, StringComparison.Ordinal))
            {
                _currentActionPillAttempt++;
            }
            else
            {
                _currentActionPillText = null;
                _currentActionPill = null;
                _currentActionPillName = actionName;
                _currentActionPillAttempt = 1;
            }

            _actionRunning = true;
            ShowComposerProgress(actionName);
            StartComposerGlow();
            StartLongRunningTimer(ChatStatusSubtext, ChatStatusSubtextTranslate, ChatStatusSubtextReminder, ChatStatusSubtextReminderTranslate);
            // In compact mode with a computer-use card, the card switches to script mode and the
            // taskbar shows indeterminate progress. OnAgentActionCompleted undoes both.
            if (_inCompactMode && _cuCard != null)
            {
                _cuCard.EnterScriptMode(actionName);
                TaskbarProgress.SetIndeterminate(WindowNative.GetWindowHandle(this));
            }
        });
    }

    private void OnAgentActionCompleted(object sender, ActionAttempt attempt)
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            StopLongRunningTimer();
            if (_inCompactMode && _cuCard != null)
            {
                _cuCard.ExitScriptMode(attempt.Success);
                TaskbarProgress.Clear(WindowNative.GetWindowHandle(this));
            }

            var outcome = attempt.Success
                ? Loc.Get("Exec_CompletedStatus")
                : Loc.Get("Exec_FailedStatus");
            var msg = string.Format(Loc.Get("Chat_ActionCompletedFormat"), attempt.ActionName, outcome);

            _actionRunning = false;
            FlourishComposerGlow(attempt.Success);
            var outcomeKey = attempt.Success ? "LannetecAccentTextBrush" : "LannetecErrorForegroundBrush";
            HideComposerProgress(ResourceColor(outcomeKey));
            WriteActionOutcomePill(attempt.ActionName, msg, outcomeKey);

            // Only success clears the pill tracking. After a failure the name and attempt count
            // are kept, so a retry of the same action increments them on the same pill.
            if (attempt.Success)
            {
                _currentActionPillText = null;
                _currentActionPillName = null;
                _currentActionPillAttempt = 0;
                _currentActionPill = null;
            }

            // Only unexpected failures add an error card; expected failures show up only in the
            // pill. The silent report is fired without awaiting, and only when diagnostics are
            // enabled.
            if (!attempt.Success && attempt.IsUnexpected)
            {
                var error = string.IsNullOrEmpty(attempt.Error)
                    ? Loc.Get("Exec_FailedStatus")
                    : attempt.Error;
                AddChatErrorWithReportButton(attempt.ActionName, error);
                if (SettingsStore.GetDiagnosticsEnabled())
                    SendBugReportSilentlyAsync(attempt.ActionName, error);
            }
        });
    }

    private void OnAgentRestartRequired(ActionAttempt attempt)
    {
        var reason = string.IsNullOrWhiteSpace(attempt.RestartReason)
            ? Loc.Get("Chat_RestartCard_Body")
            : attempt.RestartReason;

        // Persistence starts without being awaited and is kept in _restartPersistTask, while the
        // restart card appears at once.
        _restartPersistTask = PersistAgentRestartTaskAsync(attempt);
        AddRestartRequiredCard(true, reason);

        if (_sessionStore.HasSession)
        {
            _sessionStore.CurrentSession.AddRestartMarker(reason);
            // The session save is fire-and-forget, so this handler returns without waiting on
            // disk.
            _ = _sessionStore.SaveCurrentSessionAsync();
        }
    }

    private async Task PersistAgentRestartTaskAsync(ActionAttempt attempt)
    {
        // Swallows every exception, so a failed save never faults the stored task.
        try { await SaveAgentTaskForRestartAsync(attempt); }
        catch (Exception) { }
    }

    private async Task SaveAgentTaskForRestartAsync(ActionAttempt attempt)
    {
        // Without an agent or session, this falls back to a new GUID as the job id and uses the
        // action name as the problem text.
        var jobId = _agent?.CurrentJobId ?? Guid.NewGuid().ToString();
        var problem = _agent?.Session?.OriginalProblem ?? attempt.ActionName;
        var sessionId = _agent?.Session?.SessionId;

        // A failed session save is ignored so that the restart task is still persisted.
        try { await _sessionStore.SaveCurrentSessionAsync(); }
        catch { }

        var task = new PersistedTask
        {
            JobId = jobId,
            ScriptId = attempt.ActionId,
            Problem = problem,
            SessionId = sessionId,
            Status = "restart_required",
            ScriptContent = string.Empty,
            RequiresRestart = true,
            CreatedAt = DateTime.UtcNow,
            ExecutedAt = DateTime.UtcNow,
            BootTimeAtSave = TaskPersistenceService.GetSystemBootTimeUtc(),
            ExecutionSuccess = attempt.Success,
            ExecutionOutput = attempt.Output,
        };

        // Set before the awaited save, so it already points at this job while the write is in
        // flight.
        _currentJobId = jobId;
        await _persistenceService.SaveTaskAsync(task);
        // This runs only after the save succeeds; if SaveTaskAsync throws, startup registration is
        // skipped and the wrapper swallows the error.
        _persistenceService.RegisterForStartup();
    }

    /// <summary>
    /// Restarts the timer from zero. Every 10 seconds it bumps the tick count, writes the elapsed
    /// time into the reminder line and flips which line is shown. Odd ticks show the reminder and
    /// even ticks return to the primary line: tick 1 (10s) shows the reminder, tick 2 (20s) shows
    /// the primary, tick 3 (30s) shows the reminder again.
    /// </summary>
    private void StartLongRunningTimer(TextBlock primaryText, Microsoft.UI.Xaml.Media.TranslateTransform primaryTranslate, TextBlock reminderText, Microsoft.UI.Xaml.Media.TranslateTransform reminderTranslate)
    {
        StopLongRunningTimer();

        _longRunningTickCount = 0;
        // At the start, the primary line is visible at 0.7 opacity and the reminder is transparent
        // and shifted 18 units down, ready to slide in.
        primaryText.Opacity = 0.7;
        primaryTranslate.Y = 0;
        reminderText.Opacity = 0.0;
        reminderTranslate.Y = 18;

        _longRunningTimer = new Microsoft.UI.Xaml.DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        _longRunningTimer.Tick += (_, _) =>
        {
            _longRunningTickCount++;
            int seconds = _longRunningTickCount * 10;

            bool goingToReminder = _longRunningTickCount % 2 == 1;

            // The reminder text is refreshed on every tick, including ticks that flip back to the
            // primary line.
            reminderText.Text = string.Format(Loc.Get("Exec_StillRunningFormat"), FormatElapsed(seconds));

            AnimateProgressStatusFlip(
                primaryText,
                primaryTranslate,
                reminderText,
                reminderTranslate,
                goingToReminder);
        };
        _longRunningTimer.Start();
    }

    /// <summary>
    /// For example, 45 gives "45s", 120 gives "2m" and 130 gives "2m 10s". The timer passes
    /// multiples of 10, so the seconds part is always 0 or a multiple of 10.
    /// </summary>
    private static string FormatElapsed(int totalSeconds)
    {
        if (totalSeconds < 60) return $"{totalSeconds}s";
        int m = totalSeconds / 60;
        int s = totalSeconds % 60;
        return s == 0 ? $"{m}m" : $"{m}m {s}s";
    }
}
