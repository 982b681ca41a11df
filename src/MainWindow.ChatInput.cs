/*
 * Handles the chat composer and the window-level flows that hinge on whether a task is running. A
 * message comes in from the send button or from Enter, passes through SendChatMessageAsync into
 * ProcessAgentResponseAsync, and runs on the agent under a fresh _chatCts token. Voice typing, new
 * chats, context-limit handoffs and the close handler all read the same flags: _isChatProcessing,
 * _cuCard, _conversationHasContent and IsTaskActive. Focus helpers keep the chat input focused
 * without pulling focus out of popups or away from the user. The update code then chooses between
 * a badge and a blocking wall, and the wall either restarts onto a newer launcher or staged
 * bundle, runs the unpackaged updater script, restarts a packaged build, or opens the download
 * page.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using QuataLix.Services;
using QuataLix.Agent;

namespace QuataLix
{
    public sealed partial class MainWindow : Microsoft.UI.Xaml.Window
    {
        #region state for cancelling an active task

        /// <summary>
        /// Writes the one-line outcome note for a stopped action at the spot its
        /// action pill would otherwise have been.
        /// </summary>
        private void SettleRunningActionPillAsStopped()
        {
            // The glow is stopped before the _actionRunning check, so it goes away even when no
            // action is recorded as running.
            StopComposerGlow();
            if (!_actionRunning)
            {
                return;
            }

            // Clearing the flag first makes any later call stop at the guard above, so at most one
            // outcome note is written for each running action.
            _actionRunning = false;
            ClearComposerProgress();
            // When no pill name was recorded there is nothing to label, so the progress is cleared
            // but no outcome note is written.
            if (string.IsNullOrEmpty(_currentActionPillName))
            {
                return;
            }

            // The pill name fills the first slot of the completed-format string and the localized
            // "stopped" status fills the second.
            string outcome = string.Format(Loc.Get("Chat_ActionCompletedFormat"),
                _currentActionPillName,
                Loc.Get("Exec_StoppedStatus"));
            // Neutral styling marks a stop as neither success nor failure: secondary text brush on
            // mid grey (128,128,128) at alpha 25 of 255, about 10% opacity.
            WriteActionOutcomePill(_currentActionPillName, outcome,
                "TextFillColorSecondaryBrush", Windows.UI.Color.FromArgb(25, 128, 128, 128));
        }
        #endregion state for cancelling an active task

        #region closing the app

        /// <summary>
        /// Asks the user — with the wording the caller wants, which differs for
        /// "starting a new chat" versus "closing the app" — and reports whether they
        /// confirmed.
        /// </summary>
        private async Task<bool> ConfirmStopTaskAsync(string action)
        {
            // One prompt at a time (ShowAsync throws while another dialog is open): a second ask,
            // such as a second click on close, is answered "keep".
            if (_stopTaskPromptOpen) return false;
            // The caller's action text is lowercased with the invariant culture so it reads
            // mid-sentence inside the body format. "Keep" is the default button, so pressing Enter
            // leaves the task running.
            var dialog = new ContentDialog
            {
                Title = Loc.Get("Dialog_StopTask_Title"),
                Content = new TextBlock
                {
                    Text = string.Format(Loc.Get("Dialog_StopTask_Body"), action.ToLowerInvariant()),
                    TextWrapping = TextWrapping.Wrap
                },
                PrimaryButtonText = Loc.Get("Dialog_StopTask_Stop"),
                SecondaryButtonText = Loc.Get("Dialog_StopTask_Keep"),
                DefaultButton = ContentDialogButton.Secondary,
                XamlRoot = Content.XamlRoot
            };
            // The flag is raised only after the early-return guard and is lowered in finally, so a
            // ShowAsync that throws still frees later prompts.
            _stopTaskPromptOpen = true;
            try
            {
                var choice = await dialog.ShowAsync();
                // Only the primary "stop" button confirms. Secondary, or a dismissal that yields
                // None, returns false.
                return choice == ContentDialogResult.Primary;
            }
            finally
            {
                _stopTaskPromptOpen = false;
            }
        }
        #endregion closing the app

        #region window handler (closing)
        /// <summary>
        /// The checks run in a fixed order: an unresolved pending restart closes without asking, an
        /// idle window closes normally, and an active task asks first.
        /// </summary>
        private async void OnAppWindowClosing(AppWindow sender, AppWindowClosingEventArgs args)
        {
            // The tour overlay is cancelled on every close attempt, including attempts that end
            // with the window kept open.
            TourOverlay.Cancel();

            // A restart task is still pending and unresolved, so the window exits on the app's own
            // terms after the persisted task is cleared.
            if (App.PendingRestartTask != null && !_postRestartResolved)
            {
                // Set before the first await, because the platform reads Cancel once the async
                // handler yields. From here the exit is made explicitly.
                args.Cancel = true;
                // A failure to clear the stored task is swallowed so that the exit still goes
                // ahead.
                try { await _persistenceService.ClearTaskAsync(); } catch (Exception) { }
                // Unsubscribing before Hide and Exit means this handler does not intercept any
                // further Closing on this window.
                sender.Closing -= OnAppWindowClosing;
                sender.Hide();
                // Each exit path in this handler restores the event-log policy before the process
                // leaves.
                ProtectedEventLoggingPolicy.DisableIfOwned();
                Microsoft.UI.Xaml.Application.Current.Exit();
                return;
            }

            // Args.Cancel stays false here, so the platform finishes the close itself.
            if (!IsTaskActive)
            {
                // Closing with no live turn loses nothing — switch the protected
                // event log back to its Windows default instead of leaking ours.
                ProtectedEventLoggingPolicy.DisableIfOwned();
                return;
            }

            // Cancel must be set before awaiting the dialog. If the user then confirms, the app
            // exits explicitly below.
            args.Cancel = true;
            // When the user chooses "keep" or the prompt is already open, shouldClose is false and
            // the window simply stays open.
            bool shouldClose = await ConfirmStopTaskAsync(Loc.Get("Dialog_ClosingApp"));

            if (shouldClose)
            {
                // The running task is aborted before the window hides, so nothing keeps working
                // behind an exiting app.
                AbortActiveTaskForTransition();
                sender.Closing -= OnAppWindowClosing;
                sender.Hide();
                ProtectedEventLoggingPolicy.DisableIfOwned();
                Microsoft.UI.Xaml.Application.Current.Exit();
            }
        }
        /// <summary>
        /// The send button also works as stop: while the autopilot card is shown or a turn is
        /// processing, a click stops it instead of sending.
        /// </summary>
        private async void OnChatSendClick(object sender, RoutedEventArgs e)
        {
            if (_cuCard != null || _isChatProcessing)
            {
                StopAutopilotNow();
            }
            else
            {
                await SendChatMessageAsync();
            }
        }
        #endregion window handler (closing)

        #region Enter key to send
        /// <summary>
        /// Plain Enter sends. Shift+Enter is left unhandled so the text box deals with it itself.
        /// </summary>
        private async void OnChatInputKeyDown(object sender, KeyRoutedEventArgs e)
        {
            if (e.Key != Windows.System.VirtualKey.Enter) return;

            // The Shift state is read for the current thread at the moment Enter arrives.
            var shiftState = Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(
                Windows.System.VirtualKey.Shift);
            if (shiftState.HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down)) return;

            // Enter is marked handled even while a turn is processing, so during a turn it neither
            // sends nor reaches the text box.
            e.Handled = true;
            // A second Enter while a turn runs is swallowed instead of queueing another send.
            if (!_isChatProcessing)
                await SendChatMessageAsync();
        }
        #endregion Enter key to send

        #region Input field character limit

        /// <summary>
        /// Shows the limit note once the text reaches MaxLength. With MaxLength 500, for example,
        /// 500 characters shows it and deleting one hides it again.
        /// </summary>
        private void OnChatInputTextChanged(object sender, TextChangedEventArgs e)
        {
            ChatInputLimitText.Visibility = ChatInputTextBox.Text.Length
                >= ChatInputTextBox.MaxLength ? Visibility.Visible : Visibility.Collapsed;
        }
        #endregion Input field character limit

        #region SendChatMessageAsync
        /// <summary>
        /// Sends the composer text as a new user turn: clears the input and chips, adds the bubble,
        /// updates the sidebar, runs the agent, then refreshes the session list.
        /// </summary>
        private async Task SendChatMessageAsync()
        {
            // Trimmed first. A null Text gives null, which the empty check below treats like an
            // empty box.
            string userInput = ChatInputTextBox.Text?.Trim();
            // Whitespace-only input, or a send while a turn is processing, returns with the box
            // left untouched.
            if (string.IsNullOrEmpty(userInput) || _isChatProcessing) return;

            // The user kept chatting past a pending restart: resolve it without
            // restarting.
            if (!_postRestartResolved && App.PendingRestartTask != null)
            {
                // This call is not awaited, so sending continues at once while the pending restart
                // is resolved.
                ResolvePostRestartAsync(didFix: false);
            }

            // The box is cleared before the agent runs, so the user can start typing the next
            // message during the turn.
            ChatInputTextBox.Text = string.Empty;

            // The suggestion chips are hidden and the field is set to null, so later sends skip
            // this block.
            if (_suggestionChipsContainer != null)
            {
                _suggestionChipsContainer.Visibility = Visibility.Collapsed;
                _suggestionChipsContainer = null;
            }

            HideChatHint();

            // The user's bubble is added before the agent call, so it appears ahead of any reply.
            AddChatMessage(userInput, isUser: true);

            // The raw input is passed to the sidebar as the active chat's entry text.
            ShowActiveChatInSidebar(userInput);

            // Awaited, so the session list below refreshes only after the turn has finished or
            // failed.
            await ProcessAgentResponseAsync(userInput);

            // Discarded on purpose: the refresh runs in the background and its result is not
            // awaited.
            _ = PopulateSessionListAsync();
        }
        #endregion SendChatMessageAsync

        #region microphone / speech recognition
        /// <summary>
        /// Availability is checked first. Only when it is Available does the handler focus the chat
        /// input and launch voice typing.
        /// </summary>
        private async void OnChatMicClick(object sender, RoutedEventArgs e)
        {
            var availability = VoiceTypingService.CheckAvailability();
            if (availability != VoiceTypingAvailability.Available)
            {
                await HandleVoiceTypingUnavailableAsync(availability);
                return;
            }

            // Dictation types into the focused control, so the chat input must hold focus before
            // voice typing starts.
            bool focused = await TryFocusChatInputForDictationAsync();
            // Short-circuit evaluation: TryLaunch is not attempted when focus could not be
            // obtained, and either failure shows the same launch-failed hint.
            if (!focused || !VoiceTypingService.TryLaunch())
            {
                await ShowVoiceTypingMessageAsync(Loc.Get("Speech_Hint_LaunchFailed"));
            }
        }

        /// <summary>
        /// Falls back to the "unknown language" text when the service returns null or empty.
        /// Otherwise the language name fills the note's format slot.
        /// </summary>
        private static string BuildInputLanguageNote()
        {
            string current = VoiceTypingService.GetCurrentInputLanguageName();
            return string.IsNullOrEmpty(current)
                ? Loc.Get("Speech_InputLanguageUnknown")
                : string.Format(Loc.Get("Speech_InputLanguageNote"), current);
        }

        /// <summary>
        /// Rebuilt on every hover and focus, so the tooltip shows the input language in effect at
        /// that moment and not the one at startup.
        /// </summary>
        private void RefreshMicTooltip()
        {
            ToolTipService.SetToolTip(ChatMicButton,
                Loc.Get("Speech_DictateButton") + "\n" + BuildInputLanguageNote());
        }

        private void OnChatMicPointerEntered(object sender, PointerRoutedEventArgs e) => RefreshMicTooltip();
        private void OnChatMicGotFocus(object sender, RoutedEventArgs e) => RefreshMicTooltip();

        /// <summary>
        /// A single-button information dialog. Its one button only dismisses it.
        /// </summary>
        private async Task ShowVoiceTypingMessageAsync(string message)
        {
            var dialog = new ContentDialog
            {
                Title = Loc.Get("Speech_Title"),
                Content = new TextBlock
                {
                    Text = message,
                    TextWrapping = TextWrapping.Wrap
                },
                PrimaryButtonText = Loc.Get("Speech_Hint_Button"),
                XamlRoot = Content.XamlRoot
            };
            await dialog.ShowAsync();
        }

        /// <summary>
        /// Up to 5 claim-and-check rounds, with a 200 ms wait after each failed check. A complete
        /// failure therefore waits about 1 second (5 × 200 ms) before returning false.
        /// </summary>
        private async Task<bool> TryFocusChatInputForDictationAsync()
        {
            for (int attempt = 0; attempt < 5; attempt++)
            {
                await ClaimChatInputFocusAsync();
                if (IsChatInputFocused())
                    return true;
                await Task.Delay(200);
            }
            return false;
        }

        /// <summary>
        /// Maps each unavailability reason to its response. Only disabled online speech gets an
        /// offer to fix it; the rest get an explanatory hint.
        /// </summary>
        private async Task HandleVoiceTypingUnavailableAsync(VoiceTypingAvailability availability)
        {
            switch (availability)
            {
                case VoiceTypingAvailability.OnlineSpeechDisabled:
                    await OfferToEnableOnlineSpeechAsync();
                    break;

                case VoiceTypingAvailability.BlockedByPolicy:
                    await ShowVoiceTypingMessageAsync(Loc.Get("Speech_Hint_BlockedByPolicy"));
                    break;

                default:
                    await ShowVoiceTypingMessageAsync(Loc.Get("Speech_Hint_LaunchFailed"));
                    break;
            }
        }

        /// <summary>
        /// Offers to turn online speech recognition on. It tries the direct switch first, then
        /// opens the speech privacy settings page either way.
        /// </summary>
        private async Task OfferToEnableOnlineSpeechAsync()
        {
            var dialog = new ContentDialog
            {
                Title = Loc.Get("Speech_OnlineDisabled_Title"),
                Content = new TextBlock
                {
                    Text = Loc.Get("Speech_OnlineDisabled_Body"),
                    TextWrapping = TextWrapping.Wrap
                },
                PrimaryButtonText = Loc.Get("Speech_OnlineDisabled_OpenSettings"),
                CloseButtonText = Loc.Get("Speech_OnlineDisabled_Cancel"),
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = Content.XamlRoot
            };

            var choice = await dialog.ShowAsync();
            // "Cancel" or a dismissal leaves the setting untouched.
            if (choice != ContentDialogResult.Primary) return;

            try
            {
                // A direct enable that throws is only logged; the Settings page still opens below
                // so the user can change it by hand.
                VoiceTypingService.SetOnlineSpeechRecognitionEnabled(true);
            }
            catch (Exception ex)
            {
                VersionLog.Warning($"[MainWindow] Enabling online speech recognition failed: {ex.Message} — opening Settings instead.");
            }

            // Settings opens whether or not the direct enable succeeded.
            await OpenSpeechPrivacySettingsAsync();

            // Checked again once the launch call returns. That call completes when Settings is
            // launched, so the confirmation appears only if availability has already changed, such
            // as after a direct enable that worked.
            if (VoiceTypingService.CheckAvailability() == VoiceTypingAvailability.Available)
            {
                await ShowVoiceTypingMessageAsync(Loc.Get("Speech_OnlineDisabled_NowEnabled"));
            }
        }

        /// <summary>
        /// Opens the speech page through the ms-settings URI scheme. A failure is logged and never
        /// reaches the caller.
        /// </summary>
        private async Task OpenSpeechPrivacySettingsAsync()
        {
            try
            {
                await Windows.System.Launcher.LaunchUriAsync(new Uri("ms-settings:privacy-speech"));
            }
            catch (Exception ex)
            {
                VersionLog.Warning($"[MainWindow] Could not open Settings for speech recognition: {ex.Message}");
            }
        }

        /// <summary>
        /// Shows or hides the microphone button for the whole session.
        /// </summary>
        private void ApplyVoiceTypingAvailability()
        {
            // Hides the button only for a permanent lack of voice typing. Transient causes keep it
            // visible and are explained when it is clicked.
            ChatMicButton.Visibility = VoiceTypingService.IsPermanentlyUnavailable()
                ? Visibility.Collapsed
                : Visibility.Visible;
        }

        /// <summary>
        /// The mic is usable only when the chat has not ended, no turn is processing, no autopilot
        /// card is up and the input is enabled. It must be called again whenever any of these
        /// changes.
        /// </summary>
        private void UpdateMicAvailability()
        {
            ChatMicButton.IsEnabled = !_chatEnded
                && !_isChatProcessing
                && _cuCard == null
                && ChatInputTextBox.IsEnabled;
        }
        #endregion microphone / speech recognition

        #region ProcessAgentResponseAsync

        /// <summary>
        /// Runs one agent turn. Plain input starts a turn, text while a tool waits becomes that
        /// tool's answer, and a question answer runs its display text as the input.
        /// </summary>
        private async Task ProcessAgentResponseAsync(string input = null, bool isAnsweringQuestion = false, string answerDisplayText = null)
        {
            // Without an agent there is nothing to run, so no token is created and nothing is
            // shown.
            if (_agent == null) return;

            // While the autopilot card is up it owns the turn; nothing new
            // starts until it is done.
            if (_cuCard != null)
            {
                return;
            }

            // A tool is waiting — the user's text is its answer, and the turn
            // it resumes carries on; cancelling what is in flight would kill it.
            if (!string.IsNullOrEmpty(input) && _agent.TrySubmitToolAnswer(input))
            {
                // The live choice prompt is retired because its question has just been answered
                // through the tool.
                RetireLiveChoicePrompt();
                return;
            }

            // For a question answer the display text replaces the input, so the agent processes
            // the same words the user sees.
            if (isAnsweringQuestion && answerDisplayText != null)
            {
                RetireLiveChoicePrompt();
                input = answerDisplayText;
            }

            // A new message cancels the previous turn. An answer to a question leaves that turn's
            // token uncancelled, because the answer continues it.
            if (!isAnsweringQuestion)
            {
                _chatCts?.Cancel();
            }
            // _chatCts always points at the newest turn's source, so later cancellations reach
            // only that turn.
            _chatCts = new CancellationTokenSource();
            var ct = _chatCts.Token;

            try
            {
                // Empty input still replaces the token but starts no turn and shows no processing
                // indicator.
                if (!string.IsNullOrEmpty(input))
                {
                    ShowChatProcessingIndicator();
                    await _agent.ProcessUserInputAsync(input, ct);
                }
            }
            catch (OperationCanceledException)
            {
                // User cancelled — must not reach the generic catch below,
                // which would record an error.
            }
            catch (Exception ex)
            {
                // The input is passed along with the exception, so the error is classified with
                // the turn that failed.
                var error = AgentErrorClassifier.Classify(ex, input);

                // With a session open, the error is recorded as a marker and saved. A failed save
                // is swallowed so that the error bubble still appears.
                if (_sessionStore.HasSession)
                {
                    _sessionStore.CurrentSession.AddErrorMarker(error);
                    try { await _sessionStore.SaveCurrentSessionAsync(); } catch { }
                }

                AddAgentErrorBubble(error);
            }
        }

        #endregion ProcessAgentResponseAsync

        #region chat history navigation bar

        /// <summary>
        /// Starts a fresh chat. If a task is active the user must confirm first; declining leaves
        /// the current chat untouched.
        /// </summary>
        private async void OnNewChatClick(object sender, RoutedEventArgs e)
        {
            if (IsTaskActive)
            {
                bool proceed = await ConfirmStopTaskAsync(Loc.Get("Dialog_StartingNewChat"));
                if (!proceed)
                {
                    return;
                }
            }

            // Runs even when no task was active, so any leftover task state is cleared before the
            // panel is wiped.
            AbortActiveTaskForTransition();

            // The panel fades out and is cleared before the new session starts, so no old bubble
            // stays visible in the new chat.
            await AnimateNewChatTransition();
            if (_agent != null)
            {
                await _agent.StartNewSessionAsync(null, false, "new-chat-button");
            }
            // The chat-ended lock is lifted so the new chat accepts input.
            ApplyChatEndedLock(false);
            // With an empty chat and the task aborted, this is a safe boundary for an update wall
            // that was deferred earlier.
            TryShowPendingUpdateWall();
            FocusChatInput();
        }

        /// <summary>
        /// Moves an over-limit conversation into a new session and lets the agent continue there,
        /// keeping the sidebar title unchanged.
        /// </summary>
        private async Task HandleContextLimitHandoffAsync(string notice)
        {
            if (_agent == null) return;

            // Give the notice bubble a readable beat before the wipe
            await Task.Delay(TimeSpan.FromSeconds(2.5));

            // The title is read before StartNewSessionAsync replaces the current session.
            string previousTitle = _sessionStore.HasSession
                ? _sessionStore.CurrentSession.Title
                : null;

            // Same fade-and-clear as a new chat, followed by unlocking the input.
            await AnimateNewChatTransition();
            ApplyChatEndedLock(false);

            try
            {
                await _agent.StartNewSessionAsync(null, true, "context-limit-handoff");

                // Keep the title the user already sees in the sidebar.
                ShowActiveChatInSidebar(previousTitle ?? string.Empty);
                _ = PopulateSessionListAsync();

                // The agent resumes in the fresh session from the notice, so the work goes on
                // without the user typing anything.
                await _agent.ContinueFromContextLimitAsync(notice);
            }
            catch (OperationCanceledException)
            {
                // The transition that cancelled this task owns the cleanup.
            }
            catch (Exception ex)
            {
                // A null input is passed because no user text caused this failure.
                var error = AgentErrorClassifier.Classify(ex, null);
                if (_sessionStore.HasSession)
                {
                    _sessionStore.CurrentSession.AddErrorMarker(error);
                    try { await _sessionStore.SaveCurrentSessionAsync(); } catch { }
                }
                AddAgentErrorBubble(error);
            }

            // Focus returns to the input after success and after failure alike. It is skipped only
            // when this method exits before the try.
            FocusChatInput();
        }

        /// <summary>
        /// Tracks activation and decides whether activation should pull focus into the chat input.
        /// </summary>
        private void OnWindowActivated(object sender, WindowActivatedEventArgs args)
        {
            // Any state other than Deactivated, whether code or pointer activation, counts as
            // active.
            _windowActivated = args.WindowActivationState != WindowActivationState.Deactivated;

            if (!_windowActivated)
            {
                return;
            }

            // A focus request deferred by CanFocusChatInput while the window was inactive is
            // honoured first, then cleared.
            if (_focusChatInputWhenActivated)
            {
                _focusChatInputWhenActivated = false;
                FocusChatInput();
                return;
            }

            // Otherwise focus is taken only when nothing in the window holds it, so reactivation
            // never steals focus from another control.
            var xamlRoot = Content?.XamlRoot;
            if (xamlRoot != null &&
                FocusManager.GetFocusedElement(xamlRoot) == null &&
                CanFocusChatInput())
            {
                FocusChatInput();
            }
        }

        // Claims focus for the chat input, and claims it again once the given
        // settling task has completed.
        private void FocusChatInput(Task settling = null) => _ = FocusChatInputAsync(settling);

        /// <summary>
        /// Claims focus now and, when a settling task is given, claims it again after that task
        /// ends. This takes back focus lost while the UI was still changing.
        /// </summary>
        private async Task FocusChatInputAsync(Task settling)
        {
            await ClaimChatInputFocusAsync();
            if (settling == null)
                return;

            // A failing settling task is ignored, so the second claim still happens.
            try { await settling; }
            catch { }
            await ClaimChatInputFocusAsync();
        }

        /// <summary>
        /// Defends the input's focus during a hold window. Only programmatic moves to a target
        /// outside a popup are cancelled.
        /// </summary>
        private void OnChatInputLosingFocus(UIElement sender, LosingFocusEventArgs args)
        {
            // Once the time stored in _chatInputFocusHeldUntil has passed, focus moves freely.
            if (DateTime.UtcNow > _chatInputFocusHeldUntil)
                return;

            // A move caused by a real input device means the user chose to move; the flag records
            // that the claim was given up and focus is released.
            if (args.InputDevice != FocusInputDeviceKind.None)
            {
                _chatInputClaimSurrendered = true;
                return;
            }

            var newFocusedElement = args.NewFocusedElement;
            // With no new target there is nothing to cancel.
            if (newFocusedElement == null)
                return;

            // Focus moving into a popup (a picker or a flyout) is let go:
            // pulling it back would close the popup.
            if (IsInsidePopup(newFocusedElement))
                return;

            // TryCancel can fail. Handled is set only when the cancel succeeded.
            if (args.TryCancel())
                args.Handled = true;
        }

        /// <summary>
        /// Walks the visual parents from the element upward. True as soon as a Popup is met, false
        /// once the walk passes the root.
        /// </summary>
        private static bool IsInsidePopup(DependencyObject element)
        {
            var parent = element;
            while (parent != null)
            {
                if (parent is Microsoft.UI.Xaml.Controls.Primitives.Popup)
                    return true;
                parent = VisualTreeHelper.GetParent(parent);
            }
            return false;
        }

        /// <summary>
        /// Besides answering, this records a deferred request when the window is inactive, so
        /// OnWindowActivated can focus the input later.
        /// </summary>
        private bool CanFocusChatInput()
        {
            var xamlRoot = Content?.XamlRoot;
            if (xamlRoot == null)
                return false;

            if (!_windowActivated)
            {
                _focusChatInputWhenActivated = true;
                return false;
            }

            // Focus is inside a popup: taking it away would close the popup.
            if (FocusManager.GetFocusedElement(xamlRoot) is DependencyObject focused
                && IsInsidePopup(focused))
            {
                return false;
            }

            // Focus goes to the input only when settings is closed, the history bar and chat panel
            // are visible, and the input is enabled.
            return !_isSettingsOpen
                && ChatHistoryNavBorder.Visibility == Visibility.Visible
                && ChatPanel.Visibility == Visibility.Visible
                && ChatInputTextBox.IsEnabled;
        }

        /// <summary>
        /// True only when the window has a XamlRoot and its focused element is the chat input
        /// itself.
        /// </summary>
        private bool IsChatInputFocused()
        {
            var xamlRoot = Content?.XamlRoot;
            return xamlRoot != null &&
                   FocusManager.GetFocusedElement(xamlRoot) == ChatInputTextBox;
        }

        /// <summary>
        /// Completes once a Low-priority dispatcher item runs, which is after higher-priority work
        /// already queued. If the enqueue fails, the task completes at once so awaiting it never
        /// hangs.
        /// </summary>
        private Task NextLayoutPassAsync()
        {
            var completed = new TaskCompletionSource();
            bool queued = DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
            {
                completed.TrySetResult();
            });
            if (!queued)
                completed.TrySetResult();
            return completed.Task;
        }

        // Fade out the current chat, discard every bubble and any streaming
        // state, then fade and slide the emptied panel back in.
        private async Task AnimateNewChatTransition()
        {
            // The 150 ms ease-in fade uses the panel's Opacity directly.
            var fadeOut = new DoubleAnimation
            {
                From = 1,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(150),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };
            var storyboard = new Storyboard();
            Storyboard.SetTarget(fadeOut, ChatMessagesPanel);
            Storyboard.SetTargetProperty(fadeOut, "Opacity");
            storyboard.Children.Add(fadeOut);
            // The Completed event is bridged to a task, so the bubbles are cleared only once the
            // panel is fully transparent.
            var tcs = new TaskCompletionSource<bool>();
            storyboard.Completed += (s, e) => tcs.TrySetResult(true);
            storyboard.Begin();
            await tcs.Task;

            // Streaming UI is discarded before the children are removed, so no live update writes
            // into the cleared panel.
            DiscardStreamingUi();
            // The retire callback is dropped because the prompt it refers to is about to be
            // removed with the other bubbles.
            _retireLiveChoicePrompt = null;
            ChatMessagesPanel.Children.Clear();
            // Marks the empty chat, so with no task running AtSafeInterruptionPoint becomes true
            // again.
            _conversationHasContent = false;
            ChatInputTextBox.Text = string.Empty;

            // A new transform starting 20 pixels lower replaces any earlier one. The slide
            // animation targets this instance, so it must be assigned before SetTarget below.
            ChatMessagesPanel.RenderTransform = new TranslateTransform { Y = 20 };
            var fadeIn = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromMilliseconds(200),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            var slideUp = new DoubleAnimation
            {
                From = 20,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(200),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            // The reveal is not awaited. The method returns as soon as the 200 ms fade-in and
            // slide-up start.
            var reveal = new Storyboard();
            Storyboard.SetTarget(fadeIn, ChatMessagesPanel);
            Storyboard.SetTargetProperty(fadeIn, "Opacity");
            reveal.Children.Add(fadeIn);
            Storyboard.SetTarget(slideUp, ChatMessagesPanel.RenderTransform);
            Storyboard.SetTargetProperty(slideUp, "Y");
            reveal.Children.Add(slideUp);
            reveal.Begin();
        }
        #endregion chat history navigation bar

        #region update checking

        /// <summary>
        /// Update events are marshalled onto the UI dispatcher before they touch the badge. Ready
        /// shows it, UpToDate hides it only when the channel is not behind the latest version, and
        /// other states leave it as it is.
        /// </summary>
        private void OnUpdateStateChanged(object sender, UpdateState state)
        {
            DispatcherQueue.TryEnqueue(() =>
            {
                if (state == UpdateState.Ready)
                {
                    ShowUpdateBadge();
                }
                else if (state == UpdateState.UpToDate && !VersionChannel.IsBehindLatest)
                {
                    HideUpdateBadge();
                }
            });
        }

        /// <summary>
        /// Re-applies the version channel's current verdict.
        /// </summary>
        private void ApplyVersionChannelState()
        {
            // The badge and wall decision lives in TryShowPendingUpdateWall; this wrapper only
            // runs it again.
            TryShowPendingUpdateWall();
        }

        /// <summary>
        /// True when no task is active and nothing has been said in the current chat.
        /// </summary>
        private bool AtSafeInterruptionPoint
        {
            // Update walls may interrupt only here, so a running task or a chat with content is
            // never cut off.
            get { return !IsTaskActive && !_conversationHasContent; }
        }

        /// <summary>
        /// Marks the current chat as holding a real conversation, which defers the
        /// update walls until the next boundary. Ignored while history is restored.
        /// </summary>
        private void MarkConversationEngaged(string source)
        {
            // A one-shot per chat: after the first engagement, later calls do nothing until a
            // transition clears _conversationHasContent. Restoring history never counts.
            if (_restoringHistory || _conversationHasContent)
            {
                return;
            }
            _conversationHasContent = true;
            VersionLog.Info(
                $"[Prompt] Conversation engaged ({source}) — walls defer until the next boundary.");
        }

        /// <summary>
        /// Turns the version channel's decision into a badge and possibly the blocking wall. The
        /// wall is deferred until a safe interruption point.
        /// </summary>
        private void TryShowPendingUpdateWall()
        {
            // Once the wall has been shown, every later call returns here without re-evaluating.
            if (_updateRequiredPromptShown)
            {
                return;
            }

            bool bundleInService = _bundleService.Current != null;
            // The decision combines the signed bundle floor, whether a bundle is in service, and
            // whether the bundle service has settled.
            var decision = VersionChannel.Decide(_bundleFloor, bundleInService, _bundleService.HasSettled);

            // The badge is shown regardless of whether the wall is deferred below.
            if (decision.ShowBadge)
            {
                ShowUpdateBadge();
            }

            // Logged only when the reason changes, so repeated evaluations with the same verdict
            // do not flood the log.
            if (decision.Reason != _lastLoggedVersionDecision)
            {
                _lastLoggedVersionDecision = decision.Reason;
                VersionLog.Info(
                    $"[Prompt] {decision.Prompt} (launcher {AppVersion.DisplayString}, " +
                    $"latest {VersionChannel.Latest?.ToString() ?? "unknown"}, " +
                    $"minSupported {VersionChannel.MinSupported?.ToString() ?? "unknown"}, " +
                    $"bundleFloor {_bundleFloor?.ToString() ?? "none"}, bundleInService {bundleInService}, " +
                    $"settled {_bundleService.HasSettled}): {decision.Reason}");
            }

            if (!decision.ShowWall)
            {
                return;
            }

            // A deferred wall is not queued. It appears at a later call, such as the one made
            // after a new chat.
            if (!AtSafeInterruptionPoint)
            {
                VersionLog.Info(
                    "[Prompt] Wall warranted but not at a safe interruption point — deferring " +
                    $"(taskActive {IsTaskActive}, chatProcessing {_isChatProcessing}, " +
                    $"autopilotCard {_cuCard != null}, " +
                    $"conversationContent {_conversationHasContent}).");
                return;
            }

            // The flag is set before the dialog starts. The dialog is not awaited, so calls made
            // while it is open return at the guard above.
            _updateRequiredPromptShown = true;
            VersionLog.Warning("[Prompt] Showing the blocking update wall.");
            _ = ShowUpdateRequiredDialogAsync();
        }

        /// <summary>
        /// Records the launcher version a signed bundle requires and re-evaluates
        /// the update wall.
        /// </summary>
        private void NoteBundleRequiresNewerLauncher(Version required)
        {
            VersionLog.Info(
                $"[Prompt] Signed bundle floor is {required}; " +
                $"bundle in service: {_bundleService.Current != null}.");
            // The floor is stored before re-evaluating, so the decision below already sees it.
            _bundleFloor = required;
            TryShowPendingUpdateWall();
        }

        // Restart wall: a newer launcher is already installed.
        private async Task ShowRestartToUpdateDialogAsync(Version required)
        {
            // The restart runs only on confirmation. Program-only means the script bundle is not
            // refreshed first.
            if (await ConfirmRestartForUpdateAsync(Loc.Get("Update_RestartChatbot")))
            {
                await OfferRestartOnNewVersionAsync(shouldOfferProgramOnly: true);
            }
        }

        /// <summary>
        /// The restart prompt of the update walls; true when the user chose
        /// <paramref name="primaryButtonText"/>.
        /// </summary>
        private async Task<bool> ConfirmRestartForUpdateAsync(string primaryButtonText)
        {
            var header = new TextBlock
            {
                Text = Loc.Get("Lannetec_Restart_Heading"),
                TextWrapping = TextWrapping.Wrap,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold
            };

            var body = new TextBlock
            {
                Text = Loc.Get("Lannetec_Restart_Body"),
                TextWrapping = TextWrapping.Wrap
            };

            var dialog = new ContentDialog
            {
                Title = Loc.Get("Update_PromptTitle"),
                Content = new StackPanel { Spacing = 12, Children = { header, body } },
                PrimaryButtonText = primaryButtonText,
                SecondaryButtonText = Loc.Get("Update_Cancel"),
                DefaultButton = ContentDialogButton.Primary,
                CornerRadius = new Microsoft.UI.Xaml.CornerRadius(18),
                XamlRoot = Content.XamlRoot
            };

            // Only the primary button counts as consent; cancel or a dismissal returns false.
            return await dialog.ShowAsync() == ContentDialogResult.Primary;
        }

        /// <summary>
        /// Restarts onto the newer launcher: at once when the installed copy is already newer than
        /// this one, otherwise through the restart-to-update dialog, which stages the release and
        /// restarts into it, or opens the download page when that fails. A program-only restart
        /// does not refresh the script bundle first.
        /// </summary>
        private async Task OfferRestartOnNewVersionAsync(bool shouldOfferProgramOnly)
        {
            // A re-entrancy guard: a second offer while one is open returns at once, and finally
            // releases the flag on every exit path.
            if (_restartToUpdatePromptOpen)
            {
                return;
            }
            _restartToUpdatePromptOpen = true;
            try
            {
                // An installed copy newer than this process means restarting onto it is enough,
                // with no dialog. The bundle is seeded unless the restart is program-only.
                if (InstalledLauncher.Exists && InstalledLauncher.Version > AppVersion.Current)
                {
                    await RestartCoreAsync(new AgentUpdateContext("restart-installed", InstalledLauncher.Version),
                        seedUpdatedBundle: !shouldOfferProgramOnly);
                    return;
                }

                var statusText = new TextBlock
                {
                    Text = string.Format(Loc.Get("RestartToUpdate_Body"), VersionChannel.Latest?.ToString() ?? string.Empty),
                    TextWrapping = TextWrapping.Wrap
                };
                // A Maximum of 1 means its Value reads as a fraction; 0.5, for example, fills half
                // the bar.
                var progressBar = new ProgressBar { Maximum = 1, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 12, 0, 0) };
                var dialog = new ContentDialog
                {
                    Title = Loc.Get("RestartToUpdate_Title"),
                    Content = new StackPanel { Children = { statusText, progressBar } },
                    PrimaryButtonText = Loc.Get("RestartToUpdate_Button"),
                    DefaultButton = ContentDialogButton.Primary,
                    XamlRoot = Content.XamlRoot
                };
                // The state object receives the dialog's Closing and primary-click events and
                // holds the controls it updates, including any OutcomeMessage read after the
                // dialog closes.
                var state = new UpdateRestartDialogState
                {
                    Owner = this,
                    ProgressBar = progressBar,
                    StatusText = statusText,
                    Dialog = dialog
                };
                dialog.Closing += state.OnClosing;
                dialog.PrimaryButtonClick += state.OnPrimaryButtonClick;
                await dialog.ShowAsync();

                // Posted once the dialog has closed, so a failed update stays visible in the chat.
                if (state.OutcomeMessage != null)
                {
                    AddChatSystemMessage(state.OutcomeMessage);
                }
            }
            finally
            {
                _restartToUpdatePromptOpen = false;
            }
        }

        // Update wall: a newer launcher version exists somewhere.
        private async Task ShowUpdateRequiredDialogAsync()
        {
            // The bundle floor is the version the signed bundle requires. It may be null when no
            // bundle set one.
            Version required = _bundleFloor;

            // A newer launcher is already installed: restarting onto it is enough. Without a
            // bundle floor (the backend's minimum-version wall) there is nothing to compare it to.
            bool offerRestart = required != null
                && InstalledLauncher.IsEstablished
                && InstalledLauncher.Exists
                && InstalledLauncher.Version >= required;
            // The restart dialog appears only when a floor exists and an established installed
            // launcher meets it. With a floor of 2.3 and an installed 2.4, for example, restarting
            // is enough.
            if (offerRestart)
            {
                await ShowRestartToUpdateDialogAsync(required);
                return;
            }

            // A signed instruction bundle is staged that this launcher can run:
            // offer it first.
            if (!InstalledLauncher.Exists
                || InstalledLauncher.Version < required)
            {
                // The staged bundle is offered only when it names a minimum program version, is
                // not bundle-only, and that minimum is at or below this launcher's version.
                var bundle = _bundleService.StagedBundle;
                if (bundle?.Manifest.MinProgramVersion != null
                    && bundle.Manifest.RequiresProgram != ProgramScope.BundleOnly
                    && bundle.Manifest.MinProgramVersion <= AppVersion.Current)
                {
                    var choice = await ShowBundleUpdateDialogAsync(bundle);
                    // Either choice ends the wall here: "Later" returns without falling through to
                    // the download or updater paths.
                    if (choice == BundleUpdateChoice.UpdateNow)
                    {
                        await RestartCoreAsync(
                            new AgentUpdateContext("update-older-bundle", bundle.Manifest.Version));
                    }
                    return;
                }
            }

            // ArtifactCachingEntitled is compared to false explicitly, so only an explicit false
            // picks the entitlement fallback. Otherwise the first non-null of the available
            // launcher's link, the channel's URL and the base URL plus "/download" is used.
            string downloadUrl = ClaimSignalCache.ArtifactCachingEntitled == false
                ? WebappUrls.DownloadEntitlementFallback
                : (AvailableLauncher.Current?.Download
                   ?? VersionChannel.DownloadUrl
                   ?? ClerkAuthService.GetWebappBaseUrl() + "/download");

            // Server-voiced limitation wins over every fallback; absent that, the
            // licence entitlement note outranks the bundle's recorded floor.
            string limitation = VersionChannel.KnownLimitation
                ?? (ClaimSignalCache.ArtifactCachingEntitled == false
                    ? Loc.Get("Update_KnownLimitation_Entitlement")
                    : null)
                ?? (required != null
                    ? string.Format(Loc.Get("Update_KnownLimitation_Bundle"), required)
                    : null);
            // Decides whether the setup and packaged dialogs name the WingetInstallDetector route
            // in their header.
            bool viaWinget = WingetInstallDetector.LooksLikeWingetInstall();

            // The script path is taken only when the unpackaged updater exists and can run its
            // script.
            bool updatable = UnpackagedUpdater.Exists && UnpackagedUpdater.CanRunScript;

            var trayHint = new TextBlock
            {
                Text = Loc.Get("Settings_Updates_TrayNote"),
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12,
                Opacity = 0.75
            };

            // Unpackaged updater path: run the script and exit. If starting it throws, the
            // download page opens instead and the app stays running.
            if (updatable)
            {
                var updateDialog = new ContentDialog
                {
                    Title = Loc.Get("Update_PromptTitle"),
                    Content = new StackPanel { Spacing = 12, Children = { CreateUpdatePromptBody(limitation), trayHint } },
                    PrimaryButtonText = Loc.Get("Update_Now"),
                    SecondaryButtonText = Loc.Get("Update_Cancel"),
                    DefaultButton = ContentDialogButton.Primary,
                    CornerRadius = new Microsoft.UI.Xaml.CornerRadius(18),
                    XamlRoot = Content.XamlRoot
                };

                var result = await updateDialog.ShowAsync();
                if (result == ContentDialogResult.Primary)
                {
                    try
                    {
                        UnpackagedUpdater.RunScript(quickMode: false);
                        // Exit is reached only when RunScript returned without throwing.
                        Microsoft.UI.Xaml.Application.Current.Exit();
                    }
                    catch (Exception ex)
                    {
                        VersionLog.Warning($"[Update] Could not start the manual update: {ex.Message} — opening the download page instead.");
                        OpenDownloadPageFallback();
                    }
                }
                return;
            }

            // Packaged builds update in place.
            if (AppVersion.IsPackaged)
            {
                var header = new TextBlock
                {
                    Text = viaWinget
                        ? Loc.Get("Update_Prompt_ViaWinget")
                        : Loc.Get("Update_Prompt_ViaStoreBody"),
                    TextWrapping = TextWrapping.Wrap,
                    FontWeight = Microsoft.UI.Text.FontWeights.SemiBold
                };

                var storeDialog = new ContentDialog
                {
                    Title = Loc.Get("Update_PromptTitle"),
                    Content = new StackPanel { Spacing = 12, Children = { header, CreateUpdatePromptBody(limitation), trayHint } },
                    PrimaryButtonText = Loc.Get("Update_Now"),
                    SecondaryButtonText = Loc.Get("Update_Cancel"),
                    DefaultButton = ContentDialogButton.Primary,
                    CornerRadius = new Microsoft.UI.Xaml.CornerRadius(18),
                    XamlRoot = Content.XamlRoot
                };

                var result = await storeDialog.ShowAsync();
                if (result == ContentDialogResult.Primary)
                {
                    await RestartCoreAsync(new AgentUpdateContext("update-msix", required), seedUpdatedBundle: true);
                }
                return;
            }

            // The last route is a download-and-close dialog, with the winget header added only
            // when that install route was detected.
            var children = new List<UIElement>();
            if (viaWinget)
            {
                children.Add(new TextBlock
                {
                    Text = Loc.Get("Update_Prompt_ViaWinget"),
                    TextWrapping = TextWrapping.Wrap,
                    FontWeight = Microsoft.UI.Text.FontWeights.SemiBold
                });
            }
            children.Add(CreateUpdatePromptBody(limitation));
            children.Add(trayHint);

            var setupPanel = new StackPanel { Spacing = 12 };
            foreach (var child in children)
            {
                setupPanel.Children.Add(child);
            }

            var setupDialog = new ContentDialog
            {
                Title = Loc.Get("Update_PromptTitle"),
                Content = setupPanel,
                PrimaryButtonText = Loc.Get("Update_DownloadAndClose"),
                SecondaryButtonText = Loc.Get("Update_Cancel"),
                DefaultButton = ContentDialogButton.Primary,
                CornerRadius = new Microsoft.UI.Xaml.CornerRadius(18),
                XamlRoot = Content.XamlRoot
            };
            var setupResult = await setupDialog.ShowAsync();
            if (setupResult != ContentDialogResult.Primary)
            {
                return;
            }

            try
            {
                // The page opens through the shell; a failure is only logged.
                Process.Start(new ProcessStartInfo(downloadUrl) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                VersionLog.Warning($"[Update] Could not open the download page: {ex.Message}.");
            }
            // The process exits whether or not the page opened.
            Environment.Exit(0);
        }

        /// <summary>
        /// Offers to restart onto a staged bundle that this launcher can run.
        /// </summary>
        private async Task<BundleUpdateChoice> ShowBundleUpdateDialogAsync(StagedBundle bundle)
        {
            // Logged before the prompt, so the offer is recorded even when the user declines.
            VersionLog.Info($"[Prompt] Offering staged bundle v{bundle.Manifest.Version}.");
            return await ConfirmRestartForUpdateAsync(Loc.Get("Update_Now"))
                ? BundleUpdateChoice.UpdateNow
                : BundleUpdateChoice.Later;
        }

        /// <summary>
        /// Ends this process and starts the launcher again for an update: the installed copy when
        /// there is one, else this exe; a packaged build restarts through its app instance.
        /// <paramref name="seedUpdatedBundle"/> refreshes the script bundle first, so the restarted
        /// launcher starts from the newest verified bundle this device has on disk.
        /// </summary>
        private async Task RestartCoreAsync(AgentUpdateContext context, bool seedUpdatedBundle = false)
        {
            VersionLog.Info($"[Update] Restarting for {context.Reason} (target {context.Target ?? "unknown"}).");
            // A failed refresh is logged and the restart goes ahead anyway.
            if (seedUpdatedBundle)
            {
                try
                {
                    await _bundleService.RefreshAsync();
                }
                catch (Exception ex)
                {
                    VersionLog.Warning($"[Update] Bundle refresh before the restart failed: {ex.Message}.");
                }
            }

            try
            {
                if (AppVersion.IsPackaged)
                {
                    // Returns only when the restart could not be made.
                    var failure = Microsoft.Windows.AppLifecycle.AppInstance.Restart(string.Empty);
                    // Reaching this line means the packaged restart did not happen; the failure
                    // reason is logged and the app keeps running.
                    VersionLog.Warning($"[Update] Restart failed: {failure}.");
                    return;
                }

                // The instance key is released first, so the new process is not redirected back
                // to this exiting one.
                Microsoft.Windows.AppLifecycle.AppInstance.GetCurrent().UnregisterKey();
                // Prefers the installed copy's exe; otherwise it relaunches the running process's
                // own exe.
                string exe = InstalledLauncher.Exists ? InstallationService.InstalledExePath : Environment.ProcessPath;
                Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
                // Exits only after Process.Start returned; a throw lands in the catch below and
                // the app keeps running.
                Environment.Exit(0);
            }
            catch (Exception ex)
            {
                VersionLog.Warning($"[Update] Restart failed: {ex.Message}.");
            }
        }

        /// <summary>
        /// The update wall's body: that this version must be updated, and the known limitation
        /// behind it when there is one.
        /// </summary>
        private static UIElement CreateUpdatePromptBody(string limitation)
        {
            // The fixed "must update" text comes first, followed by the limitation only when it is
            // non-empty.
            var body = new StackPanel { Spacing = 8 };
            body.Children.Add(new TextBlock { Text = Loc.Get("UpdateRequired_Body"), TextWrapping = TextWrapping.Wrap });
            if (!string.IsNullOrEmpty(limitation))
            {
                body.Children.Add(new TextBlock { Text = limitation, TextWrapping = TextWrapping.Wrap, Opacity = 0.85 });
            }
            return body;
        }

        /// <summary>
        /// A last resort after a failed updater start. Any exception is swallowed, so the caller
        /// never sees a failure from here.
        /// </summary>
        private static void OpenDownloadPageFallback()
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = ClerkAuthService.GetWebappBaseUrl() + "/download",
                    UseShellExecute = true
                });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Shows the badge with its tooltip and starts an attention pulse.
        /// </summary>
        private void ShowUpdateBadge()
        {
            // Already showing — re-setting the tooltip would only restart its
            // show delay.
            if (SettingsUpdateBadge.Visibility == Visibility.Visible)
            {
                return;
            }
            SettingsUpdateBadge.Visibility = Visibility.Visible;
            ToolTipService.SetToolTip(SettingsNavItem, Loc.Get("Updates_BadgeTooltip"));
            // The pulse handle is kept so HideUpdateBadge can stop it.
            _updateBadgePulse = Motion.BadgeAttention(SettingsUpdateBadge, 2200);
        }

        /// <summary>
        /// The early return makes hiding idempotent; otherwise it stops the pulse, collapses the
        /// badge and clears the tooltip.
        /// </summary>
        private void HideUpdateBadge()
        {
            if (SettingsUpdateBadge.Visibility == Visibility.Collapsed)
            {
                return;
            }
            _updateBadgePulse?.Stop();
            _updateBadgePulse = null;
            SettingsUpdateBadge.Visibility = Visibility.Collapsed;
            ToolTipService.SetToolTip(SettingsNavItem, null);
        }
        #endregion update checking

        #region settings panel
        /// <summary>
        /// The settings item toggles: a tap opens the page when it is closed and closes it when it
        /// is open.
        /// </summary>
        private void OnSettingsNavItemTapped(object sender, TappedRoutedEventArgs e)
        {
            if (_isSettingsOpen) CloseSettingsPage();
            else OpenSettingsPage();
        }

        #endregion settings panel
    }
}
