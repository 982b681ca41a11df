using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Composition;
using Microsoft.UI.Composition.Interactions;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Windowing;
using Microsoft.UI.Dispatching;
using Windows.Graphics;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media.Imaging;
using WinRT.Interop;
using System.Runtime.InteropServices;
using QuataLix.Services;
using QuataLix.Models;
using static QuataLix.Services.BugReportQueueService;
using QuataLix.Agent;

namespace QuataLix;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Builds the agent and wires the UI event handlers to it.
    /// </summary>
    private void CreateAndWireAgent()
    {
        // The argument passed as null is left to the agent. The DispatcherQueue is passed so the
        // agent can reach the UI thread.
        _agent = new LannetecAgent(
            _sessionStore,
            _powerShellService,
            _apiService,
            _bundleService,
            null,
            this.DispatcherQueue);
        // The handlers wired directly, without TryEnqueue, are expected to marshal to the UI
        // thread themselves. The lambdas below enqueue because the agent may raise events from
        // background threads.
        _agent.OnAgentMessage += OnAgentMessage;
        _agent.OnStateChanged += OnAgentStateChanged;
        _agent.OnActionExecuting += OnAgentActionExecuting;
        _agent.OnActionCompleted += OnAgentActionCompleted;
        _agent.OnAssistantTextDelta += (s, delta) =>
            DispatcherQueue.TryEnqueue(() => HandleAssistantTextDelta(delta));
        _agent.OnThinkingDelta += (s, delta) =>
            DispatcherQueue.TryEnqueue(() => HandleThinkingDelta(delta));
        _agent.OnMessageBreak += (s, e) =>
            DispatcherQueue.TryEnqueue(() => HandleMessageBreak());
        _agent.OnTurnReset += (s, e) =>
            DispatcherQueue.TryEnqueue(() => HandleTurnReset());
        _agent.OnError += (s, err) =>
            DispatcherQueue.TryEnqueue(() => AddAgentErrorBubble(err));
        _agent.OnChoicePrompt += (s, prompt) =>
            DispatcherQueue.TryEnqueue(() =>
            {
                // Buffered narration is flushed first so the choice card appears after the text
                // that led to it.
                FlushBufferedAgentNarration();
                AddChoicePromptMessage(prompt);
            });
        _agent.OnSessionTitleChanged += (s, title) =>
            DispatcherQueue.TryEnqueue(() =>
            {
                ApplyChatHeader();
                UpdateActiveChatNavTitle(title);
            });
        _agent.OnBackendSessionStarted += (s, sid) =>
            DispatcherQueue.TryEnqueue(() => OnBackendSessionStarted(sid));
        _agent.OnContextLimitHandoff += (s, notice) =>
            DispatcherQueue.TryEnqueue(() => HandleContextLimitHandoffAsync(notice));
        _agent.OnPostFixFindings += (s, evt) =>
            DispatcherQueue.TryEnqueue(() => AddPostFixFindingsMessage(evt));
        // Show the post-fix scan consent card right here in the chat.
        _agent.OnPostFixScanPrompt += (s, evt) =>
            DispatcherQueue.TryEnqueue(() => AddPostFixScanConsentPrompt());
        // This only writes to the log, so it runs on whatever thread raises the event and touches
        // no UI.
        _agent.OnActionVerified += (s, evt) =>
        {
            PostFixScanLog.Write($"UI: OnActionVerified actionId={evt.ActionId} outcome={evt.Outcome}");
        };
        _agent.OnRestartRequired += (s, attempt) =>
            DispatcherQueue.TryEnqueue(() => OnAgentRestartRequired(attempt));
        // Raised when the server announced a newer launcher than this copy — offer
        // the "restart to update" dialog.
        _agent.OnLauncherRestartRequired += (s, required) =>
            DispatcherQueue.TryEnqueue(() => ShowRestartToUpdateDialogAsync(required));
        _agent.OnRiskConsentRequired += OnAgentRiskConsentRequired;
        _agent.OnConsentRequired += OnAgentConsentRequired;

        // Computer Use — the agent's desktop-automation tool. The card for the session
        // is created when the session starts, not alongside the per-tool tiles.
        _agent.OnComputerUseSessionStarting += (s, e) =>
            DispatcherQueue.TryEnqueue(CreateComputerUseCard);
        // The AI picked its next action: show it on the card.
        _agent.OnComputerUseActionStarting += (s, ev) =>
            DispatcherQueue.TryEnqueue(() =>
            {
                _cuCard?.SetActionDescription(ev.ActionName, ev.WaitSeconds);
            });
        _agent.OnComputerUseAction += OnAgentComputerUseAction;
        _agent.OnComputerUseSessionEnded += (s, outcome) =>
            DispatcherQueue.TryEnqueue(() => _cuLastOutcome = outcome);
        _agent.OnComputerUsePaused += (s, e) =>
            DispatcherQueue.TryEnqueue(OnComputerUsePaused);
        _agent.OnComputerUseResumed += (s, e) =>
            DispatcherQueue.TryEnqueue(OnComputerUseResumed);
        _agent.OnComputerUseLongRunning += (s, e) =>
            DispatcherQueue.TryEnqueue(OnComputerUseLongRunning);
    }

    /// <summary>
    /// Complete a chat started from the web app's handoff link. Without a session id this
    /// just starts a chat; otherwise the chat starts without a welcome and the handed-off
    /// session is resumed.
    /// </summary>
    private async Task ResumeWebHandoffAsync()
    {
        // With no session id, the pending handoff is still taken so it cannot be replayed later,
        // and a normal chat with a welcome starts.
        if (string.IsNullOrEmpty(App.LaunchSessionId))
        {
            App.TakeWebHandoff();
            await InitializeChatModeAsync(null);
            return;
        }

        // The welcome is suppressed because the handed-off session replaces it. If initialization
        // fails, the error panel is already showing and no resume is tried.
        if (!await InitializeChatModeAsync(null, suppressWelcome: true))
        {
            return;
        }

        await ResumeWebHandoffOnLiveChatAsync();
    }

    /// <summary>
    /// A handoff URI arriving while the chat is already up. Does nothing before the agent
    /// exists or when no session id was handed over; the startup path owns that case.
    /// </summary>
    internal async Task HandleWebHandoffActivationAsync()
    {
        // Before the agent exists, startup owns the handoff through ResumeWebHandoffAsync, so this
        // leaves App's pending values for that path to take.
        if (_agent == null || string.IsNullOrEmpty(App.LaunchSessionId))
        {
            return;
        }

        try
        {
            await ResumeWebHandoffOnLiveChatAsync();
        }
        catch (Exception)
        {
            // A live-chat activation failing here just leaves the user where they are.
        }
    }

    /// <summary>
    /// Shared tail for ResumeWebHandoffAsync and HandleWebHandoffActivationAsync: loads the
    /// handed-off session, then resumes its parked tool calls only if the token's
    /// tool_use_id is among them.
    /// </summary>
    private async Task ResumeWebHandoffOnLiveChatAsync()
    {
        (string? sessionId, string? toolUseId) = App.TakeWebHandoff();
        if (string.IsNullOrEmpty(sessionId))
        {
            return;
        }

        // Load the session before attempting any resume: loading the history is what
        // fills _lastFetchedParkedToolCalls.
        _lastFetchedParkedToolCalls = null;
        // LoadOrFetchSessionAsync (through OpenSessionFromHistoryAsync) is what sets
        // _lastFetchedParkedToolCalls, so it was cleared just above; a stale value from an earlier
        // load could otherwise resume tool calls that belong to a different session.
        await OpenSessionFromHistoryAsync(sessionId);

        // The resume only runs against the exact session that was handed over. If the load failed
        // or left another session current, the parked calls must not be run in it.
        if (!_sessionStore.HasSession || _sessionStore.CurrentSession.SessionId != sessionId)
        {
            // Loading the session failed or landed somewhere else — nothing to resume against.
            return;
        }

        ParkedToolCalls? parked = _lastFetchedParkedToolCalls;
        // This needs a tool_use_id from the token, parked calls on the session, and that id among
        // them. If any is missing, the session stays loaded but nothing runs.
        if (string.IsNullOrEmpty(toolUseId) || parked == null
            || !parked.ToolUses.Any(t => t.Id == toolUseId))
        {
            return;
        }

        // Claim once per process.
        if (!ClaimHandoffToolCalls(parked.ToolUses))
        {
            return;
        }

        new AuditLogService()
            .LogAppEventAsync("web-handoff-resume", "info", 0, null, new Dictionary<string, string>
            {
                ["tools"] = string.Join(",", parked.ToolUses.Select(t => t.Name)),
            });
        try
        {
            // The resume needs a live token. A source that is missing or already cancelled is
            // replaced so that an earlier Stop does not cancel this resume at once.
            _chatCts ??= new CancellationTokenSource();
            if (_chatCts.IsCancellationRequested)
            {
                _chatCts = new CancellationTokenSource();
            }
            // Cancellation and other failures are swallowed so the chat stays usable. The sidebar
            // refresh below still runs either way.
            await _agent!.ResumeParkedToolCallsAsync(
                parked.ToolUses, parked.AssistantText, _chatCts.Token);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
        }
        // Refresh the session list in the sidebar — the resume may have appended to this session.
        _ = PopulateSessionListAsync();
    }

    /// <summary>
    /// Process-wide claim for handed-off tool calls. Returns true only if none of the
    /// given ids has been dispatched before.
    /// </summary>
    private bool ClaimHandoffToolCalls(IReadOnlyList<ChatToolUse> toolUses)
    {
        // Any overlap with an already-claimed id counts as a duplicate.
        if (toolUses.Any(t => _dispatchedHandoffToolUseIds.Contains(t.Id)))
        {
            return false;
        }
        foreach (ChatToolUse tool in toolUses)
        {
            _dispatchedHandoffToolUseIds.Add(tool.Id);
        }
        return true;
    }

    /// <summary>
    /// Initializes the app in chat mode.
    /// </summary>
    private async Task<bool> InitializeChatModeAsync(string? initialProblem, bool suppressWelcome = false)
    {
        try
        {
            // Show only the chat column
            LoadingPanel.Visibility = Visibility.Collapsed;
            ContentPanel.Visibility = Visibility.Collapsed;
            ErrorPanel.Visibility = Visibility.Collapsed;
            // Show the nav pane (hamburger + title) over the chat.
            ChatHistoryNavBorder.Visibility = Visibility.Visible;

            // Set initial header before a thread is selected.
            SetChatHeader(Loc.Get("Loading_Initializing"), Loc.Get("Loading_SettingUpAssistant"));
            // Keep status indicator blue
            ChatStatusIndicator.CoreColor = Windows.UI.Color.FromArgb(255, 59, 130, 246);
            ChatSendButton.IsEnabled = false;
            ChatInputTextBox.IsEnabled = false;
            UpdateMicAvailability();

            // Create and wire the API-backed agent.
            CreateAndWireAgent();

            // The agent must be initialized before a session starts. An exception here or below is
            // caught and shown on the error panel, and the method returns false.
            await _agent!.InitializeAsync();

            // Start a new backend session. A launch with a problem description starts clean (no welcome card).
            await _agent.StartNewSessionAsync(
                initialProblem: null,
                suppressWelcome: suppressWelcome || !string.IsNullOrEmpty(initialProblem),
                reason: "startup");
            // A new session starts unlocked, clearing any ended-chat lock left from an earlier
            // session.
            ApplyChatEndedLock(false);

            // Load session history — not awaited so it renders in parallel.
            Task historyTask = PopulateSessionListAsync();

            // Show launch message if any.
            if (!string.IsNullOrEmpty(initialProblem))
            {
                // User already described the problem — bypass chip selection and go straight to agent
                AddChatMessage(initialProblem, isUser: true);
                ShowActiveChatInSidebar(initialProblem);
                // The first problem is sent before the session list is fetched again, so the
                // sidebar gets the title that the first turn produces.
                await ProcessAgentResponseAsync(initialProblem);

                // Re-fetch the session list so the pane and header pick up the session title.
                FocusChatInput(PopulateSessionListAsync());
            }
            else if (!suppressWelcome)
            {
                // Defer suggested-question chips until the transcript has rendered.
                _pendingSuggestionChips = true;
                // Input focus waits on the history load so that rendering the list does not take
                // focus away.
                FocusChatInput(historyTask);

                // One-time inline hint under the chips (welcome screen only).
                ShowChatHint();

                // Tour highlights the welcome screen's examples, so it only runs here.
                MaybeStartFirstRunTourAsync();
            }
            return true;
        }
        catch (Exception ex)
        {
            ShowError("Failed to initialize",
                string.Format(Loc.Get("Error_CouldNotStartAssistantFormat"), ex.Message));
            return false;
        }
    }

    private void ShowLoading(string text, string subtext)
    {
        LoadingText.Text = text;
        LoadingSubtext.Text = subtext;
        LoadingPanel.Visibility = Visibility.Visible;
        ContentPanel.Visibility = Visibility.Collapsed;
        ErrorPanel.Visibility = Visibility.Collapsed;
    }

    private void ShowError(string title, string message)
    {
        // Remember for the "Send a bug report" button.
        _currentErrorTitle = title;
        _currentErrorMessage = message;

        // Record the error to the audit log
        new AuditLogService().LogAppEventAsync("error-shown", "failure", 0, title);

        ErrorTitle.Text = title;
        ErrorMessage.Text = message;
        // Reset the per-error send button label from any earlier, unrelated failure.
        SendBugReportButton.Content = Loc.Get("BugReport_SendButton");

        LoadingPanel.Visibility = Visibility.Collapsed;
        ContentPanel.Visibility = Visibility.Collapsed;
        // Hide the nav border so the error panel appears centered on screen
        ChatHistoryNavBorder.Visibility = Visibility.Collapsed;
        ErrorPanel.Visibility = Visibility.Visible;
        Motion.EnterPanel(ErrorPanel);
        if (ErrorContentStack != null)
        {
            Motion.StaggerChildren(ErrorContentStack, stepMs: 120);
        }
    }

    /// <summary>
    /// Blocking gate shown when the backend is unreachable at launch. Delegates to
    /// ShowError — the error panel is the gate, making the app non-operable until
    /// connectivity returns.
    /// </summary>
    private void ShowConnectivityGate()
    {
        _connectivityGateActive = true;
        ShowError(Loc.Get("Connectivity_Title"), Loc.Get("Connectivity_Detail"));
        AutoRetryConnectivityAsync();
    }

    /// <summary>
    /// While the connectivity gate is showing, re-run the connectivity probe every 10 s so
    /// the app recovers on its own once the backend is reachable. Stops when the gate
    /// clears.
    /// </summary>
    private async Task AutoRetryConnectivityAsync()
    {
        // The guard lets only one retry loop run at a time, so repeated gate calls do not stack up
        // probes.
        if (_connectivityRetryLoopRunning)
        {
            return;
        }
        _connectivityRetryLoopRunning = true;

        try
        {
            while (_connectivityGateActive)
            {
                await Task.Delay(TimeSpan.FromSeconds(10));
                // The gate may clear during the delay or the probe, for example through a manual
                // retry. These checks stop the loop from starting InitializeAsync a second time.
                if (!_connectivityGateActive)
                {
                    return;
                }

                var result = await _apiService.ProbeBackendAsync(default);
                if (!_connectivityGateActive)
                {
                    return;
                }

                // Any result other than Unreachable counts as recovered. The flag is cleared
                // before InitializeAsync runs, so a gate that initialization shows again starts a
                // fresh loop.
                if (result != BackendProbeResult.Unreachable)
                {
                    _connectivityGateActive = false;
                    // The gate IS the error panel — hide it, then run the normal launch.
                    ErrorPanel.Visibility = Visibility.Collapsed;
                    _ = InitializeAsync();
                    return;
                }
            }
        }
        finally
        {
            // Resetting the flag in finally lets a later ShowConnectivityGate start a new loop,
            // even if a probe threw.
            _connectivityRetryLoopRunning = false;
        }
    }

    private void ShowSignInPanel()
    {
        TourOverlay.Cancel();
        LoadingPanel.Visibility = Visibility.Collapsed;
        ContentPanel.Visibility = Visibility.Collapsed;
        SignInPanel.Visibility = Visibility.Visible;
        SignInIdlePanel.Visibility = Visibility.Visible;
        SignInWaitingPanel.Visibility = Visibility.Collapsed;
        SignInWallButton.IsEnabled = true;
        Motion.EnterPanel(SignInPanel);
        if (SignInContentStack != null)
        {
            Motion.StaggerChildren(SignInContentStack, stepMs: 100);
        }
    }

    private async void OnSignInWallClick(object sender, RoutedEventArgs e)
    {
        // Swap to the waiting state — the browser is open and we're waiting on it to
        // call back. No spinner: waiting copy + a Cancel is all there is to do.
        SignInIdlePanel.Visibility = Visibility.Collapsed;
        SignInWaitingPanel.Visibility = Visibility.Visible;
        SignInWallButton.IsEnabled = false;

        _signInCts = new CancellationTokenSource();
        // Returns false on timeout or cancel. OnSignInCancelClick cancels through _signInCts,
        // which is cleared afterwards so a late Cancel does nothing.
        bool signedIn = await ClerkAuthService.Instance.StartSignInAsync(_signInCts.Token);

        if (signedIn)
        {
            // Bring the app forward so the user notices sign-in completed.
            WindowActivation.BringToFront(this);
            SignInPanel.Visibility = Visibility.Collapsed;
            await InitializeAsync();
        }
        else
        {
            // Timed out or cancelled — back to the idle state so the button is usable again.
            _signInCts = null;
            SignInWaitingPanel.Visibility = Visibility.Collapsed;
            SignInIdlePanel.Visibility = Visibility.Visible;
            SignInWallButton.IsEnabled = true;
        }
    }

    private void OnSignInCancelClick(object sender, RoutedEventArgs e)
    {
        _signInCts?.Cancel();
    }

    private async void OnSendBugReportClick(object sender, RoutedEventArgs e)
    {
        await ShowDiagnosticReportDialogAsync(_currentErrorTitle, _currentErrorMessage);
    }

    private async void OnExecReportLinkClick(object sender, RoutedEventArgs e)
    {
        ExecReportLink.IsEnabled = false;
        await ShowDiagnosticReportDialogAsync(_currentErrorTitle, _currentErrorMessage);
        ExecReportLink.IsEnabled = true;
    }

    /// <summary>Runs updateUi on the UI thread once the bug report queue reports the
    /// given ticket as delivered.</summary>
    private void OnQueuedReportDelivered(string ticket, Action updateUi)
    {
        // Each call adds a watch matched by ticket, which unsubscribes itself on its delivery.
        var watch = new QueuedReportWatch { Ticket = ticket, Owner = this, UpdateUi = updateUi };
        BugReportQueueService.Instance.QueuedReportDelivered += watch.OnQueuedReportDelivered;
    }

    /// <summary>
    /// Automatically sends a bug report silently without showing a dialog.
    /// Used for RunOnce restart failures to ensure telemetry is captured without blocking the user.
    /// </summary>
    private async Task SendBugReportSilentlyAsync(string errorTitle, string errorMessage)
    {
        try
        {
            // Get audit log entries
            var auditService = new AuditLogService();
            var allEntries = await auditService.GetBugReportEntriesAsync();

            // Build payload with default customer note
            var payload = DiagnosticReportDialog.BuildPayload(errorTitle, errorMessage, allEntries, null);

            // Submit diagnostic payload silently
            await BugReportQueueService.Instance.SubmitAsync(payload);
        }
        catch (Exception)
        {
        }
    }

    private async void OnExecuteClick(object sender, RoutedEventArgs e)
    {
        // _isExecuting blocks re-entry while the awaited script is running. With no script loaded,
        // a click does nothing.
        if (_isExecuting || string.IsNullOrEmpty(_currentScript))
        {
            return;
        }

        _isExecuting = true;

        try
        {
            // Keep the title-bar "Send a bug report" link hidden while a fix is running.
            ExecReportLink.Visibility = Visibility.Collapsed;

            // Update UI state
            ExecuteButton.IsEnabled = false;
            ExecuteButtonText.Text = Loc.Get("Exec_Executing");
            ExecuteIcon.Glyph = "\uE768"; // Loading icon
            StatusIndicator.Background = new SolidColorBrush(Colors.Orange);
            StatusText.Text = Loc.Get("Exec_ExecutingScript");

            // Show progress bar
            Motion.RevealPanel(ProgressBarPanel);
            ExecutionProgressBar.IsIndeterminate = true;
            ProgressPercentText.Text = "";
            // Realtime feedback next to the bar, even though the output log is collapsed by default.
            ProgressStatusText.Text = Loc.Get("FixCard_Running");


            // Clear previous output
            OutputContent.Blocks.Clear();

            // Show a "taking longer than expected" message if the fix runs long
            StartLongRunningTimer(ProgressStatusText, ProgressStatusTextTranslate, ProgressStatusReminder, ProgressStatusReminderTranslate);

            // Execute the script using the new service
            PowerShellExecutionResult result = await _powerShellService.ExecuteScriptAsync(_currentScript, CancellationToken.None, false, null);

            // Stop the long-running timer before showing results
            StopLongRunningTimer();

            // Showing results (completed or failed)
            Motion.FadeOutCollapse(ProgressBarPanel);

            // Keep output visible for review
            OutputExpander.Visibility = Visibility.Visible;

            // Update UI based on result
            if (result.Success)
            {
                StatusIndicator.Background = new SolidColorBrush(Colors.Green);
                StatusText.Text = string.Format(Loc.Get("Exec_CompletedFormat"), result.ExecutionTime.TotalSeconds);
                ExecuteButtonText.Text = Loc.Get("Exec_ExecutedSuccessfully");
                ExecuteIcon.Glyph = "\uE73E"; // Checkmark
            }
            else
            {
                StatusIndicator.Background = new SolidColorBrush(Colors.Red);
                StatusText.Text = Loc.Get("Exec_CompletedWithErrors");
                ExecuteButtonText.Text = Loc.Get("Exec_ExecutionFailed");
                ExecuteIcon.Glyph = "\uE783"; // Error icon
            }

            // Auto-disable EXEC button AFTER execution (success or failure)
            // This ensures user sees completion/error result before button locks
            ExecuteButton.IsEnabled = false;

            // If this fix required a restart, save the restart state first, then offer
            // the restart in a dialog. No feedback panel in that case.
            if (result.Success && _currentScriptInfo?.ExecutionPlan?.Metadata?.RequiresRestart == true)
            {
                await SaveTaskForRestartAsync(result);
                if (await ConfirmRestartNowAsync())
                {
                    InitiateSystemRestart();
                    return;
                }
                return;
            }

            // NOW show feedback panel (after fix completes)
            // Small delay so user can read the final output
            await Task.Delay(1500);
            ShowFeedbackPanel();
        }
        catch (Exception ex)
        {
            // Handle execution error
            StopLongRunningTimer();
            ProgressBarPanel.Visibility = Visibility.Collapsed;
            StatusIndicator.Background = new SolidColorBrush(Colors.Red);
            StatusText.Text = Loc.Get("Exec_ExecutionError");

            // Show error in output
            OutputExpander.Visibility = Visibility.Visible;
            Paragraph paragraph = new Paragraph();
            Run run = new Run
            {
                Text = string.Format(Loc.Get("Exec_ErrorFormat"), ex.Message),
                Foreground = new SolidColorBrush(Colors.Red)
            };
            paragraph.Inlines.Add(run);
            OutputContent.Blocks.Add(paragraph);

            // Re-enable the EXEC button so the user can retry
            ExecuteButton.IsEnabled = true;

            // Reset button text to show retry option
            ExecuteButtonText.Text = Loc.Get("Exec_RetryExecution");

            // Keep a manual "Send a bug report" route in the header (hidden while executing above).
            _currentErrorTitle = Loc.Get("Exec_ExecutionError");
            _currentErrorMessage = ex.Message;
            ExecReportLinkText.Text = Loc.Get("BugReport_SendButton");
            ExecReportLink.Visibility = Visibility.Visible;
        }
        finally
        {
            _isExecuting = false;
        }
    }

    private async Task SaveTaskForRestartAsync(PowerShellExecutionResult result)
    {
        // Nothing is saved without a job id and script info, so in that case no resume happens
        // after reboot.
        if (string.IsNullOrEmpty(_currentJobId) || _currentScriptInfo == null)
        {
            return;
        }

        var task = new PersistedTask
        {
            JobId = _currentJobId,
            ScriptId = _currentScriptInfo.ScriptId,
            Problem = _currentScriptInfo.Problem,
            Status = "restart_required",
            ScriptContent = _currentScript ?? string.Empty,
            RequiresRestart = true,
            CreatedAt = DateTime.UtcNow,
            ExecutedAt = DateTime.UtcNow,
            BootTimeAtSave = TaskPersistenceService.GetSystemBootTimeUtc(),
            ExecutionSuccess = result.Success,
            ExecutionOutput = result.Output
        };

        await _persistenceService.SaveTaskAsync(task);
        // The task is saved before startup registration, so the next launch finds the task it is
        // registered to resume.
        _persistenceService.RegisterForStartup();
    }

    private void OnPowerShellOutput(object? sender, string output)
    {
        // This can be called from a background thread, so marshal to UI thread
        DispatcherQueue.TryEnqueue(() =>
        {
            Paragraph paragraph = new Paragraph();
            Run run = new Run
            {
                Text = output
            };

            // Highlight WARNING/ERROR/SUCCESS lines
            if (output.Contains("ERROR", StringComparison.OrdinalIgnoreCase))
            {
                run.Foreground = new SolidColorBrush(Colors.Red);
            }
            else if (output.Contains("WARNING", StringComparison.OrdinalIgnoreCase))
            {
                run.Foreground = new SolidColorBrush(Colors.Orange);
            }
            else if (output.Contains("SUCCESS", StringComparison.OrdinalIgnoreCase))
            {
                run.Foreground = new SolidColorBrush(Colors.Green);
            }

            paragraph.Inlines.Add(run);
            OutputContent.Blocks.Add(paragraph);

            // Auto-scroll to bottom
            OutputScrollViewer.UpdateLayout();
            OutputScrollViewer.ChangeView(null, OutputScrollViewer.ScrollableHeight, null);
        });
    }
}
