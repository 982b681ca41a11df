/*
 * Updates the window's panels in response to PowerShell script output, the debug console, copy
 * buttons, the feedback and uninstall flows, and streamed assistant replies. Handlers for service
 * events put all control changes onto the window's DispatcherQueue, because WinUI controls may
 * only be touched on their UI thread. Feedback runs as a sequence: a rating creates a record
 * through the API, an optional comment updates that record, and then a success view that is built
 * once and reused is shown. Streamed reply text collects in a buffer, and a 120 ms dispatcher
 * timer redraws it only when new text has arrived. CloseStreamingReplySegment freezes the current
 * block so that later text starts a new one.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using QuataLix.Services;
using Windows.ApplicationModel.DataTransfer;

namespace QuataLix
{
    public sealed partial class MainWindow : Window
    {
        private void OnPowerShellError(object sender, string error)
        {
            DispatcherQueue.TryEnqueue(() =>
            {
                var paragraph = new Paragraph();
                var run = new Run { Text = "ERROR: " + error };
                run.Foreground = new SolidColorBrush(Colors.Red);
                paragraph.Inlines.Add(run);
                OutputContent.Blocks.Add(paragraph);
                // UpdateLayout runs first so that ScrollableHeight includes the paragraph just
                // added. Without it, the scroll would stop short of the newest error.
                OutputScrollViewer.UpdateLayout();
                OutputScrollViewer.ChangeView(null, OutputScrollViewer.ScrollableHeight, null);
            });
        }

        private void OnPowerShellProgress(object sender, int percentComplete)
        {
            DispatcherQueue.TryEnqueue(() =>
            {
                // Only values from 1 to 99 count as determinate. For example, 45 sets the bars to
                // 45 and shows "45%", while 0, 100 or any out-of-range value switches the bars to
                // indeterminate with empty text.
                bool determinate = percentComplete > 0 && percentComplete < 100;
                string percentText = determinate ? $"{percentComplete}%" : "";

                // The main progress bar is updated only while its panel is visible, but the chat
                // progress bar is always updated.
                if (ProgressBarPanel.Visibility == Visibility.Visible)
                {
                    ExecutionProgressBar.IsIndeterminate = !determinate;
                    if (determinate)
                    {
                        ExecutionProgressBar.Value = percentComplete;
                    }
                    ProgressPercentText.Text = percentText;
                }

                ChatExecutionProgressBar.IsIndeterminate = !determinate;
                if (determinate)
                {
                    ChatExecutionProgressBar.Value = percentComplete;
                }
                ChatProgressPercentText.Text = percentText;

                // A null card short-circuits to false. The compact card receives the raw percent,
                // including 0 and 100, while the taskbar gets either a value out of 100 or the
                // indeterminate state.
                if (_inCompactMode && (_cuCard?.IsScriptRunning ?? false))
                {
                    _cuCard.SetScriptProgress(percentComplete);
                    nint hwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
                    if (determinate)
                    {
                        TaskbarProgress.SetValue(hwnd, percentComplete, 100);
                        // Returning here only skips the indeterminate call below, since nothing
                        // else follows in the lambda.
                        return;
                    }
                    TaskbarProgress.SetIndeterminate(hwnd);
                }
            });
        }

        private void OnDebugPsConsoleLine(object sender, HostLine line)
        {
            DispatcherQueue.TryEnqueue(() =>
            {
                // No separator is inserted, so lines join exactly as their Text provides them. The
                // status shows the kind of the latest line and the total length of the log.
                DebugPsConsoleText.Text += line.Text;
                DebugPsConsoleStatus.Text = $"{line.Kind} · {DebugPsConsoleText.Text.Length} chars";
                DebugPsConsoleScroll.UpdateLayout();
                // The final true disables the scroll animation, so lines arriving in quick
                // succession jump straight to the bottom.
                DebugPsConsoleScroll.ChangeView(null, DebugPsConsoleScroll.ScrollableHeight, null, true);
            });
        }

        private void OnDebugPsConsoleToggleClick(object sender, RoutedEventArgs e)
        {
            SetDebugPsConsoleVisible(DebugPsConsolePanel.Visibility != Visibility.Visible);
        }

        private void SetDebugPsConsoleVisible(bool visible)
        {
            DebugPsConsolePanel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            // The amber brush marks the console as open. When it is closed, label, icon and border
            // return to the theme resources.
            var activeBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 245, 158, 11));
            var inactiveBrush = (SolidColorBrush)Application.Current.Resources["TextFillColorSecondaryBrush"];
            DebugPsConsoleToggleLabel.Foreground = visible ? activeBrush : inactiveBrush;
            DebugPsConsoleToggleIcon.Foreground = visible ? activeBrush : inactiveBrush;
            DebugPsConsoleToggleButton.BorderBrush = visible
                ? activeBrush
                : (Brush)Application.Current.Resources["ControlElevationBorderBrush"];
        }

        private void OnDebugPsConsoleClearClick(object sender, RoutedEventArgs e)
        {
            DebugPsConsoleText.Text = string.Empty;
            DebugPsConsoleStatus.Text = "Cleared.";
        }

        private void OnDebugPsConsoleCopyClick(object sender, RoutedEventArgs e)
        {
            // Copies the current selection when there is one, and the whole log otherwise. When
            // both are empty, the clipboard and status are left untouched.
            string text = string.IsNullOrEmpty(DebugPsConsoleText.SelectedText)
                ? DebugPsConsoleText.Text
                : DebugPsConsoleText.SelectedText;
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            var package = new DataPackage();
            package.SetText(text);
            Clipboard.SetContent(package);
            DebugPsConsoleStatus.Text = $"Copied {text.Length} chars.";
        }

        private void OnCopyClick(object sender, RoutedEventArgs e)
        {
            // With no generated script, the click does nothing and the button keeps its content.
            if (string.IsNullOrEmpty(_currentScript))
            {
                return;
            }

            var package = new DataPackage();
            package.SetText(_currentScript);
            Clipboard.SetContent(package);

            var button = (Button)sender;
            // The content before the first click is kept on the button, so a click while
            // "Copied" still shows does not take "Copied" for the content to restore.
            object originalContent = button.Tag ??= button.Content;

            var copiedContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            copiedContent.Children.Add(new FontIcon
            {
                Glyph = "\uE73E",
                FontSize = 16,
                Foreground = new SolidColorBrush(Colors.Green)
            });
            copiedContent.Children.Add(new TextBlock { Text = Loc.Get("CopyScript_Copied"), FontSize = 14 });
            button.Content = copiedContent;

            // Task.Delay continues off the UI thread, so the restore is enqueued back onto the
            // dispatcher. Each click schedules its own restore, so an earlier click's timer can
            // put the original content back before a later click's two seconds are up.
            Task.Delay(2000).ContinueWith(_ =>
            {
                DispatcherQueue.TryEnqueue(() =>
                {
                    ((Button)sender).Content = originalContent;
                });
            });
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            // Cancel ends the whole application rather than just closing a panel.
            Application.Current.Exit();
        }

        private async void OnRetryClick(object sender, RoutedEventArgs e)
        {
            // Retry acts only when the connectivity gate caused the error panel. The flag is
            // cleared before the await, so a second click during initialization finds it false and
            // does nothing.
            if (_connectivityGateActive)
            {
                _connectivityGateActive = false;
                ErrorPanel.Visibility = Visibility.Collapsed;
                await InitializeAsync();
            }
        }

        private void ShowFeedbackPanel()
        {
            // Clearing the stored rating and record id makes the next rating count as a new
            // submission rather than a repeat of an earlier one.
            _feedbackRating = null;
            _feedbackPanelFeedbackId = null;
            ResetFeedbackPanelToRatingView();
            ResetFeedbackRating();
            ContentPanel.Visibility = Visibility.Collapsed;
            FeedbackPanel.Visibility = Visibility.Visible;
            Motion.EnterPanel(FeedbackPanel);
            if (FeedbackContentStack != null)
            {
                Motion.StaggerChildren(FeedbackContentStack, 120, 60);
            }
        }

        private void ResetFeedbackRating()
        {
            // A value of -1 clears the stars. OnFeedbackRatingChanged ignores any value below 1,
            // so this reset is never sent as a rating.
            FeedbackRatingControl.Value = -1;
            FeedbackRatingControl.IsReadOnly = false;
            FeedbackCommentsBox.Text = string.Empty;
            FeedbackTextStep.Visibility = Visibility.Collapsed;
            SubmitFeedbackButton.Visibility = Visibility.Collapsed;
            SubmitFeedbackButton.IsEnabled = false;
        }

        private async void OnFeedbackRatingChanged(RatingControl sender, object args)
        {
            if (sender.Value < 1)
            {
                return;
            }

            // Rounding turns the control's double into whole stars, for example 4.0 becomes 4.
            int rating = (int)Math.Round(sender.Value);
            // Once a record exists, choosing the same star count again is ignored. A different
            // count goes through CreateFeedbackAsync again.
            if (_feedbackPanelFeedbackId != null && rating == _feedbackRating)
            {
                return;
            }

            _feedbackRating = rating;
            // The session is taken from the current job id first, then from the stored session.
            // When neither exists, no API call is made and the status stays Failed.
            string sessionId = !string.IsNullOrEmpty(_currentJobId)
                ? _currentJobId
                : _sessionStore.HasSession ? _sessionStore.CurrentSession.SessionId : null;

            LannetecApiService.FeedbackApiStatus status = LannetecApiService.FeedbackApiStatus.Failed;
            LannetecApiService.FeedbackDetails details = null;
            if (sessionId != null)
            {
                (status, details) = await _apiService.CreateFeedbackAsync(rating, null, sessionId, CancellationToken.None);
            }

            // The session is marked as rated locally whatever the API returned, even when
            // sessionId is null.
            MarkSessionFeedbackSubmitted(sessionId, rating, DateTime.UtcNow);

            // On success, the record id is kept so that a comment later updates this same record.
            // The comment step is revealed only the first time, with Submit enabled only if the
            // box already holds text.
            if (status == LannetecApiService.FeedbackApiStatus.Ok && details != null)
            {
                ApplySessionFeedback(sessionId, details);
                _feedbackPanelFeedbackId = details.Id;
                if (FeedbackTextStep.Visibility != Visibility.Visible)
                {
                    FeedbackTextStep.Visibility = Visibility.Visible;
                    SubmitFeedbackButton.Visibility = Visibility.Visible;
                    SubmitFeedbackButton.IsEnabled = !string.IsNullOrWhiteSpace(FeedbackCommentsBox.Text);
                    Motion.PopIn(FeedbackTextStep, 0, 0.95);
                    FeedbackCommentsBox.Focus(FocusState.Programmatic);
                }
            }
            else if (_feedbackPanelFeedbackId == null)
            {
                if (status == LannetecApiService.FeedbackApiStatus.LimitReached && sessionId != null)
                {
                    _feedbackLimitedSessions.Add(sessionId);
                }
                ShowFeedbackSuccess();
            }
        }

        private void OnFeedbackCommentsChanged(object sender, TextChangedEventArgs e)
        {
            SubmitFeedbackButton.IsEnabled = !string.IsNullOrWhiteSpace(FeedbackCommentsBox.Text);
        }

        private async void OnSubmitFeedbackClick(object sender, RoutedEventArgs e)
        {
            // The button is disabled first so that a double click cannot send the comment twice. A
            // comment is sent only when a record exists and the trimmed text is not empty, and the
            // thank-you view follows whether or not the update succeeds.
            SubmitFeedbackButton.IsEnabled = false;
            string comments = FeedbackCommentsBox.Text.Trim();
            if (_feedbackPanelFeedbackId != null && comments.Length > 0)
            {
                SetFeedbackSending(true);
                var (status, details) = await _apiService.UpdateFeedbackTextAsync(_feedbackPanelFeedbackId, comments, CancellationToken.None);
                SetFeedbackSending(false);
                if (status == LannetecApiService.FeedbackApiStatus.Ok && details != null)
                {
                    ApplySessionFeedback(details.SessionId, details);
                }
            }
            ShowFeedbackSuccess();
        }

        private void SetFeedbackSending(bool sending)
        {
            // The icon and spinner are swapped by opacity rather than visibility, so the button's
            // size stays the same while sending.
            FeedbackSendIcon.Opacity = sending ? 0 : 1;
            FeedbackSendProgress.Opacity = sending ? 1 : 0;
            FeedbackSendProgress.IsActive = sending;
        }

        private void OnSkipFeedbackClick(object sender, RoutedEventArgs e)
        {
            ShowFeedbackSuccess();
        }

        private void ShowFeedbackSuccess()
        {
            // The success view is built on first use and cached in _feedbackSuccessView, so later
            // calls only make it visible again. ResetFeedbackPanelToRatingView reverses this
            // toggle.
            FeedbackContentStack.Visibility = Visibility.Collapsed;
            if (_feedbackSuccessView != null)
            {
                _feedbackSuccessView.Visibility = Visibility.Visible;
                return;
            }

            var successView = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Spacing = 16,
                MaxWidth = 400
            };

            var iconCircle = new Border
            {
                Width = 64,
                Height = 64,
                CornerRadius = new CornerRadius(32),
                Background = (Brush)Application.Current.Resources["LannetecGradientBrush"],
                HorizontalAlignment = HorizontalAlignment.Center
            };
            iconCircle.Child = new FontIcon
            {
                Glyph = "\uE73E",
                FontSize = 32,
                Foreground = (Brush)Application.Current.Resources["LannetecOnAccentBrush"]
            };

            var thankYouText = new TextBlock
            {
                Text = Loc.Get("FeedbackSuccess_ThankYou"),
                FontSize = 20,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = (Brush)Application.Current.Resources["TextFillColorPrimaryBrush"]
            };

            var whatNextText = new TextBlock
            {
                Text = Loc.Get("FeedbackSuccess_WhatNext"),
                FontSize = 14,
                HorizontalAlignment = HorizontalAlignment.Center,
                Opacity = 0.7,
                Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"]
            };

            var fixAnotherButton = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Height = 48,
                Margin = new Thickness(0, 16, 0, 0),
                Background = (Brush)Application.Current.Resources["LannetecGradientBrush"],
                Foreground = (Brush)Application.Current.Resources["LannetecOnAccentBrush"],
                CornerRadius = new CornerRadius(8),
                Style = (Style)Application.Current.Resources["GradientButtonStyle"]
            };
            var fixAnotherContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            fixAnotherContent.Children.Add(new FontIcon { Glyph = "\uE90F", FontSize = 16 });
            fixAnotherContent.Children.Add(new TextBlock
            {
                Text = Loc.Get("FeedbackSuccess_FixAnother"),
                FontSize = 14,
                FontWeight = FontWeights.SemiBold
            });
            fixAnotherButton.Content = fixAnotherContent;
            // "Fix another" starts a fresh conversation through OnFixAnotherIssueClick, while
            // Close ends the application.
            fixAnotherButton.Click += (s, e) => OnFixAnotherIssueClick();

            var closeButton = new Button
            {
                Content = Loc.Get("FeedbackSuccess_Close"),
                HorizontalAlignment = HorizontalAlignment.Center,
                Background = new SolidColorBrush(Colors.Transparent),
                Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"]
            };
            closeButton.Click += (s, e) => Application.Current.Exit();

            successView.Children.Add(iconCircle);
            successView.Children.Add(thankYouText);
            successView.Children.Add(whatNextText);
            successView.Children.Add(fixAnotherButton);
            successView.Children.Add(closeButton);

            _feedbackSuccessView = successView;
            // The view sits in FeedbackPanel beside FeedbackContentStack, and the two are shown in
            // turn by toggling their visibility.
            FeedbackPanel.Children.Add(successView);
        }

        private void ResetFeedbackPanelToRatingView()
        {
            if (_feedbackSuccessView != null)
            {
                _feedbackSuccessView.Visibility = Visibility.Collapsed;
            }
            FeedbackContentStack.Visibility = Visibility.Visible;
        }

        private void OnFixAnotherIssueClick()
        {
            // Every piece of per-conversation state is cleared, and any running chat request is
            // cancelled through _chatCts before the partial streaming UI is discarded.
            // InitializeChatModeAsync is not awaited, so this returns before chat initialization
            // finishes.
            _currentJobId = null;
            _currentScript = null;
            _currentScriptInfo = null;
            _feedbackRating = null;
            _feedbackPanelFeedbackId = null;
            _pendingSuggestionChips = false;
            _chatCts?.Cancel();
            DiscardStreamingUi();
            _retireLiveChoicePrompt = null;
            ChatMessagesPanel.Children.Clear();
            _conversationHasContent = false;
            ChatInputTextBox.Text = string.Empty;
            FeedbackPanel.Visibility = Visibility.Collapsed;
            InitializeChatModeAsync(null, false);
        }

        private void ShowUninstallPanel()
        {
            // Every other top-level panel is collapsed so that only the uninstall panel is shown.
            LoadingPanel.Visibility = Visibility.Collapsed;
            ContentPanel.Visibility = Visibility.Collapsed;
            ErrorPanel.Visibility = Visibility.Collapsed;
            FeedbackPanel.Visibility = Visibility.Collapsed;
            ChatPanel.Visibility = Visibility.Collapsed;
            ChatHistoryNavBorder.Visibility = Visibility.Collapsed;
            SignInPanel.Visibility = Visibility.Collapsed;
            UninstallPanel.Visibility = Visibility.Visible;
            Motion.EnterPanel(UninstallPanel);
            if (UninstallContentStack != null)
            {
                Motion.StaggerChildren(UninstallContentStack, 130, 65);
            }
        }

        private async void OnUninstallConfirmClick(object sender, RoutedEventArgs e)
        {
            // IsChecked is nullable, and an indeterminate state counts as not removing data.
            bool removeData = UninstallRemoveDataCheck.IsChecked.GetValueOrDefault();
            // Both buttons are disabled and hidden so the uninstall cannot be cancelled or started
            // twice while it runs.
            UninstallConfirmButton.IsEnabled = false;
            UninstallCancelButton.IsEnabled = false;
            UninstallButtonsPanel.Visibility = Visibility.Collapsed;
            UninstallRemoveDataCheck.Visibility = Visibility.Collapsed;
            UninstallStatusText.Text = Loc.Get("Uninstall_Removing");
            UninstallStatusText.Visibility = Visibility.Visible;
            UninstallProgressBar.Visibility = Visibility.Visible;

            bool removed = false;
            // Any exception from the uninstall is swallowed and treated as failure. Success and
            // failure both end in Exit, but success first shows the completion message for ten
            // seconds.
            try
            {
                removed = await _installationService.UninstallAsync(removeData);
            }
            catch (Exception)
            {
            }

            if (removed)
            {
                UninstallProgressBar.Visibility = Visibility.Collapsed;
                UninstallSubtitleText.Visibility = Visibility.Collapsed;
                UninstallTitleText.Text = Loc.Get("Uninstall_Complete");
                UninstallStatusText.Text = Loc.Get("Uninstall_CompleteRestart");
                UninstallStatusText.Visibility = Visibility.Visible;
                await Task.Delay(TimeSpan.FromSeconds(10));
            }

            Application.Current.Exit();
        }

        private void OnUninstallCancelClick(object sender, RoutedEventArgs e)
        {
            Application.Current.Exit();
        }

        private void HandleAssistantTextDelta(string delta)
        {
            // While live narration is suppressed, any partial streaming UI is dropped and the
            // delta is ignored. Otherwise, thinking is closed before reply text so the reply
            // appears after it.
            if (SuppressLiveNarration)
            {
                DiscardStreamingUi();
                return;
            }

            FinalizeThinkingBubble();
            EnsureReplyText();
            _streamingText.Append(delta);
            _streamingRenderDirty = true;
            EnsureStreamingRenderTimer();
        }

        private StackPanel EnsureAgentBubble()
        {
            // The bubble is created once per streamed reply, and later calls return the same
            // column. The processing indicator is removed before the bubble takes its place.
            if (_streamingColumn != null)
            {
                return _streamingColumn;
            }

            RemoveChatProcessingIndicator();
            _streamingColumn = new StackPanel { Spacing = 10 };
            _streamingBubble = CreateChatBubble(_streamingColumn, false);
            MarkConversationEngaged("agent-stream");
            ChatMessagesPanel.Children.Add(_streamingBubble);
            ScrollChatToBottom();
            return _streamingColumn;
        }

        private void EnsureReplyText()
        {
            // One rich text block holds each reply segment. After CloseStreamingReplySegment
            // clears _streamingRtb, the next delta adds a new block below the earlier ones in the
            // same bubble.
            if (_streamingRtb != null)
            {
                return;
            }

            StackPanel column = EnsureAgentBubble();
            _streamingRtb = CreateBubbleTextBlock(false);
            column.Children.Add(_streamingRtb);
            if (_thinkingDivider != null)
            {
                // The divider between thinking and reply becomes visible only once reply text
                // actually follows.
                _thinkingDivider.Visibility = Visibility.Visible;
            }
            Motion.FadeRise(_streamingRtb, 0);
            ScrollChatToBottom();
        }

        private void EnsureStreamingRenderTimer()
        {
            // The timer is created once and reused. Each tick redraws if text arrived since the
            // last draw; otherwise it stops the timer.
            if (_streamingRenderTimer == null)
            {
                _streamingRenderTimer = DispatcherQueue.CreateTimer();
                _streamingRenderTimer.Interval = TimeSpan.FromMilliseconds(120);
                _streamingRenderTimer.Tick += (s, e) =>
                {
                    if (!_streamingRenderDirty)
                    {
                        _streamingRenderTimer.Stop();
                        return;
                    }
                    _streamingRenderDirty = false;
                    RenderStreamingText();
                };
            }

            // When the timer is idle, the text is drawn at once and the timer starts. For example,
            // a burst of 50 deltas within 120 ms produces one immediate draw and one draw on the
            // next tick, and a delta after a quiet tick is drawn immediately again.
            if (!_streamingRenderTimer.IsRunning)
            {
                _streamingRenderDirty = false;
                RenderStreamingText();
                _streamingRenderTimer.Start();
            }
        }

        private void RenderStreamingText()
        {
            if (_streamingRtb == null)
            {
                return;
            }

            // Each draw clears the blocks and parses the whole accumulated markdown again, so cost
            // grows with reply length. The timer limits how often this happens.
            _streamingRtb.Blocks.Clear();
            ParseMarkdownToRichText(
                _streamingText.ToString(),
                _streamingRtb,
                (Brush)Application.Current.Resources["TextFillColorPrimaryBrush"],
                false);
            ScrollChatToBottom();
        }

        private void CloseStreamingReplySegment()
        {
            if (_streamingRtb == null)
            {
                return;
            }

            // A final draw shows deltas the timer has not rendered yet. Clearing the dirty flag
            // lets the next tick stop the timer.
            RenderStreamingText();
            _streamingRenderDirty = false;
            _streamingClosedSegments.Add(_streamingRtb);
            // The block and its text are recorded before the buffer is cleared, so the next
            // segment starts from empty text.
            _streamingClosedTexts.Add(_streamingText.ToString());
            _streamingRtb = null;
            _streamingText.Clear();
        }
    }
}
