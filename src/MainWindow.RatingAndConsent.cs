/*
 * Handles a chat's rating, the composer lock after a chat ends, native window plumbing and the
 * inline consent cards. A rating or comment is sent through _apiService. ApplySessionFeedback
 * merges the server's answer into the open session, or hands it to the session store for any other
 * session, and UpdateRateChatUI then redraws the rating hub button. A window subclass procedure
 * enforces a DPI-scaled minimum size and turns the Shift+Esc global hotkey into a hard stop. Agent
 * consent events come in off the UI thread, are moved onto it through DispatcherQueue, and are
 * shown as cards. Each card disables chat input until its request.Completion task is settled by a
 * button, by retiring the prompt, or with a refusal when building the card throws.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using QuataLix.Agent;
using QuataLix.Services;
using Windows.Graphics;
using WinRT.Interop;

namespace QuataLix;

public sealed partial class MainWindow : Window
{
    private async void OnRateFlyoutSendClick(object sender, RoutedEventArgs e)
    {
        // The send button is disabled before anything is awaited, and this handler does not turn
        // it back on. The session is read before the flyout hides, and text that is empty after
        // trimming ends the handler without any request.
        RateFlyoutSendButton.IsEnabled = false;
        var session = _sessionStore.HasSession ? _sessionStore.CurrentSession : null;
        var text = RateFlyoutCommentsBox.Text.Trim();
        RateChatFlyout.Hide();
        if (session == null || text.Length == 0) return;

        // A session that already has a server feedback record gets its text edited rather than a
        // second record. Text identical to the stored FeedbackText makes no call at all.
        if (session.FeedbackId != null)
        {
            if (text == session.FeedbackText) return;
            var (status, feedback) = await _apiService.UpdateFeedbackTextAsync(session.FeedbackId, text);
            if (status == LannetecApiService.FeedbackApiStatus.Ok && feedback != null)
                ApplySessionFeedback(session.SessionId, feedback);
            return;
        }

        // A new record is created with a null score, so only the comment is sent. On LimitReached
        // the session id joins _feedbackLimitedSessions and the hub is redrawn; any other failure
        // is dropped without a trace.
        if (!CanRateSession(session)) return;
        var (createStatus, created) = await _apiService.CreateFeedbackAsync(null, text, session.SessionId);
        if (createStatus == LannetecApiService.FeedbackApiStatus.Ok && created != null)
        {
            ApplySessionFeedback(session.SessionId, created);
        }
        else if (createStatus == LannetecApiService.FeedbackApiStatus.LimitReached)
        {
            _feedbackLimitedSessions.Add(session.SessionId);
            UpdateRateChatUI();
        }
    }

    /// <summary>
    /// Returns null, without calling the API, when neither the agent's current job nor the open
    /// session gives an id. Otherwise the status is returned whatever it is.
    /// </summary>
    private async Task<LannetecApiService.FeedbackApiStatus?> SubmitChatRatingAsync(int rating)
    {
        var jobId = _agent?.CurrentJobId ?? (_sessionStore.HasSession ? _sessionStore.CurrentSession.SessionId : null);
        if (string.IsNullOrEmpty(jobId)) return null;
        // The rating is marked locally before the request. For the open session the hub shows it
        // at once: rating 4 sets FeedbackScore to 4, so the hub text reads "4". A failed request
        // other than LimitReached leaves this local mark in place.
        MarkSessionFeedbackSubmitted(jobId, rating, DateTime.UtcNow);

        var (status, created) = await _apiService.CreateFeedbackAsync(rating, null, jobId);
        if (status == LannetecApiService.FeedbackApiStatus.Ok && created != null)
        {
            ApplySessionFeedback(jobId, created);
        }
        else if (status == LannetecApiService.FeedbackApiStatus.LimitReached)
        {
            _feedbackLimitedSessions.Add(jobId);
            UpdateRateChatUI();
        }
        return status;
    }

    /// <summary>
    /// Either updates the open session in memory or, for any other session id, forwards the mark to
    /// the store with a null feedback id. For the open session a save happens only if something
    /// changed. For example, a session already submitted with score 4, called again with 4 and the
    /// same time, skips the save but still redraws the hub.
    /// </summary>
    private void MarkSessionFeedbackSubmitted(string sessionId, int? score = null, DateTime? at = null)
    {
        if (string.IsNullOrEmpty(sessionId)) return;
        if (_sessionStore.HasSession && _sessionStore.CurrentSession.SessionId == sessionId)
        {
            var session = _sessionStore.CurrentSession;
            bool scoreChanged = score != null && session.FeedbackScore != score;
            bool shouldSave = !session.FeedbackSubmitted || scoreChanged ||
                (at != null && session.FeedbackAt != at);
            session.FeedbackSubmitted = true;
            if (score != null) session.FeedbackScore = score;
            if (at != null) session.FeedbackAt = at;
            // A new score (say 4 changed to 2) clears FeedbackReviewed, because the reviewed flag
            // belonged to the old score.
            if (scoreChanged) session.FeedbackReviewed = false;
            if (shouldSave) _sessionStore.SaveCurrentSessionAsync();
            UpdateRateChatUI();
            return;
        }
        _sessionStore.SetFeedbackSubmittedAsync(sessionId, null, score, at);
    }

    private void ApplySessionFeedback(string sessionId, LannetecApiService.FeedbackDetails feedback)
    {
        // A null id falls back to the one carried in the server record; with neither, nothing is
        // applied.
        sessionId ??= feedback.SessionId;
        if (string.IsNullOrEmpty(sessionId)) return;

        if (!_sessionStore.HasSession || _sessionStore.CurrentSession.SessionId != sessionId)
        {
            _sessionStore.SetFeedbackSubmittedAsync(sessionId, feedback.Id, feedback.Score, feedback.CreatedAt);
            return;
        }

        // The server record overwrites every local feedback field, including any optimistic score
        // set by MarkSessionFeedbackSubmitted.
        var session = _sessionStore.CurrentSession;
        session.FeedbackSubmitted = true;
        session.FeedbackId = feedback.Id;
        session.FeedbackScore = feedback.Score;
        session.FeedbackText = feedback.Text;
        session.FeedbackAt = feedback.CreatedAt;
        session.FeedbackReviewed = feedback.Reviewed;

        // History is upserted by feedback Id, so repeated text edits of one record update a single
        // entry instead of adding duplicates.
        var history = session.FeedbackHistory.FirstOrDefault(f => f.Id == feedback.Id);
        if (history == null)
        {
            history = new SessionFeedback { Id = feedback.Id };
            session.FeedbackHistory.Add(history);
        }
        history.Score = feedback.Score;
        history.Text = feedback.Text;
        history.CreatedAt = feedback.CreatedAt;
        history.Reviewed = feedback.Reviewed;

        _sessionStore.SaveCurrentSessionAsync();
        UpdateRateChatUI();
    }

    private void UpdateRateChatUI()
    {
        var session = _sessionStore.HasSession ? _sessionStore.CurrentSession : null;
        // The hub button is hidden until the server session is established. While it is hidden,
        // the glyph, text and tooltip below are left as they were.
        bool visible = session != null && session.ServerSessionEstablished;
        RateChatHubButton.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        if (!visible) return;

        // Only scores 1 to 5 count as rated. A submitted session with a null or 0 score still
        // shows the "Button_RateChat" label.
        bool rated = session!.FeedbackSubmitted &&
                     session.FeedbackScore is >= 1 and <= 5;
        RateHubIcon.Glyph = rated ? "\uE735" : "\uE734";
        RateHubText.Text = rated ? session.FeedbackScore!.Value.ToString() : Loc.Get("Button_RateChat");
        RateHubReviewedIcon.Visibility = session.FeedbackReviewed ? Visibility.Visible : Visibility.Collapsed;
        ToolTipService.SetToolTip(RateChatHubButton,
            Loc.Get(session.FeedbackReviewed ? "Feedback_ReadByTeam" : "Tooltip_RateChat"));
    }

    // Locks the chat composer when the server session has ended: no typing, sending or mic.
    private void ApplyChatEndedLock(bool ended)
    {
        // _chatEnded is also read by the consent-card code, which uses it so that it does not
        // re-enable input in an ended chat.
        _chatEnded = ended;
        ChatInputTextBox.IsEnabled = !ended;
        // Read-only state and opacity are only restored on unlock; locking leaves them as they are
        // and relies on IsEnabled.
        if (!ended)
        {
            ChatInputTextBox.IsReadOnly = false;
            ChatInputTextBox.Opacity = 1.0;
        }
        _chatInputBusyGeneration++;
        ChatSendButton.IsEnabled = !ended;
        UpdateMicAvailability();
        ChatInputTextBox.PlaceholderText = Loc.Get(ended ? "Chat_InputPlaceholder_ChatEnded" : "Chat_InputPlaceholder");
        // The send button swaps between the disabled fill brushes and the accent gradient brushes
        // from application resources.
        if (ended)
        {
            ChatSendButton.Background = (Brush)Application.Current.Resources["ControlFillColorDisabledBrush"];
            SendIcon.Foreground = (Brush)Application.Current.Resources["TextFillColorDisabledBrush"];
        }
        else
        {
            ChatSendButton.Background = (Brush)Application.Current.Resources["LannetecGradientBrush"];
            SendIcon.Foreground = (Brush)Application.Current.Resources["LannetecOnAccentBrush"];
        }
        UpdateRateChatUI();
    }

    private static bool TryParseColor(string hex, out Windows.UI.Color color)
    {
        color = default;
        // Only "#RRGGBB" parses. A string without a leading '#', any other length (such as "#FFF"
        // or an eight-digit form), or bad hex digits returns false with color left at default.
        if (string.IsNullOrEmpty(hex) || !hex.StartsWith("#"))
            return false;

        try
        {
            // TrimStart removes every leading '#', so "##FF8000" also parses. "#FF8000" gives
            // alpha 255, red 255, green 128 and blue 0.
            hex = hex.TrimStart('#');
            if (hex.Length == 6)
            {
                color = Windows.UI.Color.FromArgb(
                    255,
                    Convert.ToByte(hex.Substring(0, 2), 16),
                    Convert.ToByte(hex.Substring(2, 2), 16),
                    Convert.ToByte(hex.Substring(4, 2), 16));
                return true;
            }
        }
        catch { }

        return false;
    }

    private static void SetWindowCornerPreference(IntPtr hwnd, int preference)
    {
        int value = preference;
        // The value goes to DwmSetWindowAttribute by reference with its byte size. Any exception
        // from the call is swallowed, so callers never see a failure.
        try { DwmSetWindowAttribute(hwnd, DWMWA_WINDOW_CORNER_PREFERENCE, ref value, sizeof(int)); } catch { }
    }

    private void SetMinimumWindowSize(IntPtr hwnd)
    {
        // Keep a held reference on the MainWindow so the delegate isn't collected
        // while the subclass is still installed.
        _subclassProc = (hWnd, uMsg, wParam, lParam, uIdSubclass, dwRefData) =>
        {
            // The stop hotkey is handled here and not passed on. The hard stop is queued on the
            // dispatcher rather than run inside message handling.
            if (uMsg == WM_HOTKEY && (int)wParam == AutopilotStopHotkeyId)
            {
                DispatcherQueue.TryEnqueue(TriggerAutopilotHardStop);
                return IntPtr.Zero;
            }

            if (uMsg == WM_GETMINMAXINFO)
            {
                // Minimum sizes are in 96-DPI units and scaled to physical pixels. At 144 DPI the
                // scale is 1.5, so a base width of 800 becomes 1200.
                var scale = GetDpiForWindow(hWnd) / 96.0;
                var minInfo = Marshal.PtrToStructure<MINMAXINFO>(lParam);
                // Compact mode has its own, separate pair of base sizes.
                var baseW = _compactWindowMode ? CompactWindowWidth : MinWindowWidth;
                var baseH = _compactWindowMode ? CompactWindowHeight : MinWindowHeight;
                int minW = (int)(baseW * scale);
                int minH = (int)(baseH * scale);

                // Clamp to the monitor's work area so the window can always be resized
                // (and its native buttons reached) even on short/low-resolution screens.
                var monitor = MonitorFromWindow(hWnd, MONITOR_DEFAULTTONEAREST);
                var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
                if (monitor != IntPtr.Zero && GetMonitorInfo(monitor, ref info))
                {
                    // Work-area clamp example: a minimum height of 900 on a work area 728 pixels
                    // tall becomes 728.
                    minW = Math.Min(minW, info.rcWork.right - info.rcWork.left);
                    minH = Math.Min(minH, info.rcWork.bottom - info.rcWork.top);
                }

                minInfo.ptMinTrackSize = new POINT { x = minW, y = minH };
                // The edited structure is written back into the buffer lParam points to, because
                // Windows reads the minimum track size from there.
                Marshal.StructureToPtr(minInfo, lParam, true);
            }
            // Every message, including an adjusted WM_GETMINMAXINFO, still goes on to the default
            // subclass procedure.
            return DefSubclassProc(hWnd, uMsg, wParam, lParam);
        };

        // Installed with subclass id zero and no reference data; the delegate stays in
        // _subclassProc for as long as the subclass is installed.
        SetWindowSubclass(hwnd, _subclassProc, IntPtr.Zero, IntPtr.Zero);
    }

    private void RegisterAutopilotStopHotkey()
    {
        // The flag stops a second registration of the same id. A failed or throwing registration
        // leaves it false, so a later call tries again.
        if (_autopilotStopHotkeyRegistered)
            return;

        try
        {
            // The hotkey is Shift+Esc. MOD_NOREPEAT stops a held key from producing repeated
            // WM_HOTKEY messages.
            if (RegisterHotKey(WindowNative.GetWindowHandle(this), AutopilotStopHotkeyId, MOD_NOREPEAT | MOD_SHIFT, VK_ESCAPE))
                _autopilotStopHotkeyRegistered = true;
        }
        catch (Exception)
        {
        }
    }

    private void UnregisterAutopilotStopHotkey()
    {
        if (!_autopilotStopHotkeyRegistered)
            return;

        try
        {
            UnregisterHotKey(WindowNative.GetWindowHandle(this), AutopilotStopHotkeyId);
        }
        catch (Exception)
        {
        }
        finally
        {
            // Cleared in finally, so even a throwing unregister lets a later
            // RegisterAutopilotStopHotkey try again.
            _autopilotStopHotkeyRegistered = false;
        }
    }

    private void TriggerAutopilotHardStop()
    {
        // The hotkey does nothing unless a computer-use card exists or a chat turn is being
        // processed.
        if (_cuCard == null && !_isChatProcessing)
            return;

        StopAutopilotNow();
    }

    private void StopAutopilotNow()
    {
        // The agent's turn is stopped first, then the chat UI is forced idle, and only then is the
        // status set to waiting for the user.
        _agent?.StopCurrentTurnNow();
        ForceChatIdleNow();
        UpdateChatStatusUI(AgentState.WaitingForUser);
    }

    // Raised when the agent asks to confirm a risky action. Hops to the UI thread and
    // shows the confirmation card inline, or in its own window in compact mode.
    private void OnAgentRiskConsentRequired(object? sender, RiskConsentRequest request)
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            try
            {
                WindowActivation.BringToFront(this);
                Window? host = null;
                // host is captured by the closure and only assigned in compact mode. There,
                // answering closes the separate window; inline, the callback does nothing.
                var card = BuildRiskConsentCard(request, () => host?.Close());
                if (_inCompactMode)
                {
                    // The compact path returns before chat input is disabled, since the card lives
                    // in its own window.
                    host = Components.RiskConsentWindow.Show(this, card, request.Completion);
                    return;
                }
                ChatMessagesPanel.Children.Add(WrapChoicePromptCard(card));
                Motion.PopIn(card, 0, 0.96);
                ScrollChatToBottom();
                // Typing stays off until the request is settled: answered on the card, or answered
                // false by Stop or the agent's timeout. It comes back where the chat can still
                // accept it (not compact, not ended).
                ChatInputTextBox.IsEnabled = false;
                request.Completion.Task.ContinueWith(_ => DispatcherQueue.TryEnqueue(() =>
                {
                    if (!_inCompactMode && !_chatEnded)
                        ChatInputTextBox.IsEnabled = true;
                }));
            }
            catch (Exception)
            {
                // Any failure while showing the card answers false, so the agent is not left
                // waiting on an open request.
                request.Completion.TrySetResult(false);
            }
        });
    }

    private Border BuildRiskConsentCard(RiskConsentRequest request, Action onAnswered)
    {
        var card = BuildChoicePromptCard(
            string.Format(Loc.Get("RiskConsent_BodyFormat"), request.ActionName),
            out var stack,
            DecisionCardQuestionGlyph);

        // The extra context text is shown only in the compact window.
        if (_inCompactMode && !string.IsNullOrWhiteSpace(request.Context))
        {
            stack.Children.Add(new TextBlock
            {
                Text = request.Context,
                TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"]
            });
        }

        var buttons = new StackPanel { Spacing = 6 };
        AutomationProperties.SetAutomationId(buttons, "RiskConsentRow");
        var allow = new AgentChoice(Loc.Get("RiskConsent_Allow"), "run");
        var cancel = new AgentChoice(Loc.Get("RiskConsent_Cancel"), "decline");
        // Each button first closes any compact host, then settles the request. TrySetResult
        // ignores later attempts, so a second click or a timeout after an answer changes nothing.
        buttons.Children.Add(BuildChoiceButton(allow, buttons, false, _ =>
        {
            onAnswered();
            request.Completion.TrySetResult(true);
            ResetChoicePromptFooter();
            return Task.CompletedTask;
        }));
        buttons.Children.Add(BuildChoiceButton(cancel, buttons, true, async ch =>
        {
            onAnswered();
            request.Completion.TrySetResult(false);
            ResetChoicePromptFooter();
            // Only declining puts the focus back in the chat input; allowing leaves it to the
            // running action.
            await RestoreChatInputAfterDeclineAsync();
        }));

        stack.Children.Add(buttons);
        return card;
    }

    /// <summary>
    /// Ends the composer's answer-the-card state once a consent card is answered: the live
    /// prompt is retired and the composer leaves quick-reply mode.
    /// </summary>
    private void ResetChoicePromptFooter()
    {
        RetireLiveChoicePrompt();
        // Unlike the autopilot card, which turns quick-reply mode on, this card turns it off.
        _quickReplyMode = false;
        UpdateComposerMode();
    }

    /// <summary>
    /// Gives the chat input back after a declined consent card: re-enabled where the chat can
    /// still accept input (not in compact mode, not in an ended chat), then focused.
    /// </summary>
    private async Task RestoreChatInputAfterDeclineAsync()
    {
        // In compact mode or an ended chat, input stays disabled and unfocused.
        if (_inCompactMode || _chatEnded)
            return;
        ChatInputTextBox.IsEnabled = true;
        await ClaimChatInputFocusAsync();
    }

    // Raised from the computer-use caller thread when autopilot needs consent. Hops to
    // the UI thread and renders the three-option prompt at the bottom of chat.
    private void OnAgentConsentRequired(object? sender, ConsentRequest request)
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            try
            {
                WindowActivation.BringToFront(this);
                var card = BuildAutopilotConsentCard(request);
                ChatMessagesPanel.Children.Add(WrapChoicePromptCard(card));
                Motion.PopIn(card, 0, 0.96);
                ScrollChatToBottom();
                // Input stays disabled until Answer, called from a button or from retiring the
                // prompt, turns it back on.
                ChatInputTextBox.IsEnabled = false;
            }
            catch (Exception)
            {
                // If the card cannot be built or shown, consent resolves to None.
                request.Completion.TrySetResult(ComputerUseConsent.None);
            }
        });
    }

    private Border BuildAutopilotConsentCard(ConsentRequest request)
    {
        var card = BuildChoicePromptCard(
            Loc.Get("Autopilot_ConsentTitle"),
            out var stack,
            DecisionCardQuestionGlyph);

        {
            // The card stacks a capabilities box, a note with a shield icon about staying in
            // control, a privacy InfoBar and then the three option buttons.
            var caps = new StackPanel { Spacing = 12 };
            caps.Children.Add(new TextBlock
            {
                Text = Loc.Get("Autopilot_ConsentCapabilitiesHeading"),
                FontSize = 12,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)Application.Current.Resources["TextFillColorTertiaryBrush"]
            });
            caps.Children.Add(BuildConsentBullet("\uE7EF",
                Loc.Get("ComputerUse_ConsentBullet_Screenshot")));
            caps.Children.Add(BuildConsentBullet("\uE8B0",
                Loc.Get("ComputerUse_ConsentBullet_Mouse")));
            caps.Children.Add(BuildConsentBullet("\uE8C1",
                Loc.Get("ComputerUse_ConsentBullet_Type")));

            stack.Children.Add(new Border
            {
                Background = (Brush)Application.Current.Resources["CardBackgroundFillColorDefaultBrush"],
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14, 12, 14, 12),
                Child = caps
            });

            var control = new Grid { ColumnSpacing = 12 };
            control.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            control.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var shield = new FontIcon
            {
                Glyph = "\uE72E", FontSize = 18,
                Foreground = (Brush)Application.Current.Resources["LannetecAccentTextBrush"],
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 1, 0, 0)
            };
            var controlText = new StackPanel { Spacing = 3 };
            controlText.Children.Add(new TextBlock
            {
                Text = Loc.Get("Autopilot_ConsentControlHeading"),
                FontSize = 13,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)Application.Current.Resources["TextFillColorPrimaryBrush"]
            });
            controlText.Children.Add(new TextBlock
            {
                Text = Loc.Get("Autopilot_ConsentControlNote"),
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"]
            });
            Grid.SetColumn(shield, 0);
            Grid.SetColumn(controlText, 1);
            control.Children.Add(shield);
            control.Children.Add(controlText);

            // The outer border's 1-pixel padding, painted with the accent brush, leaves a thin
            // outline around the inner card. The inner radius of 7 is 8 minus that 1 pixel, so
            // both curves line up.
            stack.Children.Add(new Border
            {
                Background = (Brush)Application.Current.Resources["AccentControlElevationBorderBrush"],
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(1),
                Child = new Border
                {
                    Background = (Brush)Application.Current.Resources["CardBackgroundFillColorDefaultBrush"],
                    CornerRadius = new CornerRadius(7),
                    Padding = new Thickness(14, 12, 14, 12),
                    Child = control
                }
            });

            stack.Children.Add(new InfoBar
            {
                IsOpen = true,
                IsClosable = false,
                IsIconVisible = true,
                Severity = InfoBarSeverity.Informational,
                Message = Loc.Get("ComputerUse_ConsentPrivacyNote")
            });
        }

        var optionsPanel = new StackPanel { Spacing = 6 };
        AutomationProperties.SetAutomationId(optionsPanel, "AutopilotConsentRow");
        // Set by AddOption for the option passed with isDefault true; with the calls below, that
        // is AlwaysAllow.
        ComputerUseConsent? defaultConsent = null;
        void Answer(ComputerUseConsent consent)
        {
            // Only the lasting answers are remembered.
            if (consent == ComputerUseConsent.SessionOnly || consent == ComputerUseConsent.AlwaysAllow)
                ComputerUseSettings.Consent = consent;
            // Settled first: retiring the card answers a request still open with the default.
            request.Completion.TrySetResult(consent);
            // Safe from recursion: the request is already complete by now, so the tracked retire
            // callback below returns at its IsCompleted check.
            RetireLiveChoicePrompt();
            // After this card, the composer is left in quick-reply mode with focus in the input.
            _quickReplyMode = true;
            ChatInputTextBox.IsEnabled = true;
            UpdateComposerMode();
            ChatInputTextBox.Focus(FocusState.Programmatic);
        }
        void AddOption(string label, string id, ComputerUseConsent consent, bool isDefault)
        {
            if (isDefault) defaultConsent = consent;
            var choice = new AgentChoice(label, id);
            optionsPanel.Children.Add(BuildChoiceButton(choice, optionsPanel, false, _ => { Answer(consent); return Task.CompletedTask; }));
        }
        AddOption(Loc.Get("Autopilot_ButtonTurnOn"), "always", ComputerUseConsent.AlwaysAllow, true);
        AddOption(Loc.Get("ComputerUse_ButtonAllowOnce"), "once", ComputerUseConsent.SessionOnly, false);
        AddOption(Loc.Get("ComputerUse_ButtonNotNow"), "none", ComputerUseConsent.None, false);
        stack.Children.Add(optionsPanel);
        TrackLiveChoicePrompt(() =>
        {
            // The callback does nothing once the request is settled or once the options panel has
            // left the visual tree (null XamlRoot).
            if (request.Completion.Task.IsCompleted || optionsPanel.XamlRoot == null) return;
            if (defaultConsent is not { } consent) return;
            Answer(consent);
        });
        return card;
    }

    // Icon/text row used in the computer-use consent prompt card.
    private static Grid BuildConsentBullet(string glyph, string text)
    {
        // The auto column fits the icon, and the star column takes the remaining width so long
        // labels wrap beside it.
        var bullet = new Grid { ColumnSpacing = 12 };
        bullet.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bullet.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var icon = new FontIcon
        {
            Glyph = glyph,
            FontSize = 16,
            Foreground = (Brush)Application.Current.Resources["LannetecAccentTextBrush"],
            VerticalAlignment = VerticalAlignment.Center
        };

        var label = new TextBlock
        {
            Text = text,
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = (Brush)Application.Current.Resources["TextFillColorPrimaryBrush"]
        };

        Grid.SetColumn(icon, 0);
        Grid.SetColumn(label, 1);
        bullet.Children.Add(icon);
        bullet.Children.Add(label);
        return bullet;
    }
}
