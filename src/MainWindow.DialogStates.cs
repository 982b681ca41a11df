/*
 * Holds the small state objects MainWindow hands to its dialogs and prompts, plus two async
 * helpers. The two update dialogs cancel every close until a download attempt either restarts the
 * app or fails, and they route progress events to the window's dispatcher. AutopilotRunState folds
 * one turn's action log into a single ComputerUse message and then resets itself for the next
 * turn. The consent prompts complete their request's Completion and re-enable chat input. The
 * report watch removes its own handler once its ticket is delivered. The focus claim uses a
 * generation counter so that only the newest claim keeps running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using global::QuataLix.Agent;
using global::QuataLix.Services;
namespace QuataLix;
public sealed partial class MainWindow : Window
{
    // State shared by the restart-to-update dialog's handlers: the dialog
    // stays open until the download either restarts the app or falls back
    // to the download page, in which case the outcome message is kept.
    private sealed class UpdateRestartDialogState
    {
        /// <summary>
        /// Stays false until the fallback path runs, so OnClosing cancels every close, including
        /// Escape, while a download is in progress.
        /// </summary>
        public bool AllowClose { get; set; }
        public required MainWindow Owner { get; init; }
        public required ProgressBar ProgressBar { get; init; }
        public required TextBlock StatusText { get; init; }
        public required ContentDialog Dialog { get; init; }
        /// <summary>
        /// Set only on the fallback and exception paths. It stays null when ApplyAndRestart
        /// succeeds.
        /// </summary>
        public string? OutcomeMessage { get; set; }

        public void OnClosing(ContentDialog sender, ContentDialogClosingEventArgs args)
        {
            if (!AllowClose)
                args.Cancel = true;
        }

        public void OnDownloadProgress(object? sender, double progress)
        {
            // The update is queued onto the window's dispatcher, so the ProgressBar is only
            // touched from the UI thread, whichever thread raises the event.
            Owner.DispatcherQueue.TryEnqueue(() => ProgressBar.Value = progress);
        }

        public async void OnPrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            // The deferral keeps the click pending across the awaits, and is completed in finally
            // on every path. Setting Cancel first keeps the dialog open unless a failure path
            // clears it.
            var deferral = args.GetDeferral();
            args.Cancel = true;
            try
            {
                StatusText.Text = Loc.Get("Updates_StatusDownloading");
                ProgressBar.Visibility = Visibility.Visible;
                // An empty primary text hides the button, so a second download cannot be started
                // from this dialog.
                Dialog.PrimaryButtonText = string.Empty;
                // Subscribed before the await so that progress reported during staging reaches the
                // bar.
                UpdateService.Instance.DownloadProgressChanged += OnDownloadProgress;
                // ApplyAndRestart runs only if staging returned true. On success the method
                // returns with Cancel still true, so the dialog stays up while the app restarts.
                if (await UpdateService.Instance.TryStageForRequiredUpdateAsync()
                    && UpdateService.Instance.ApplyAndRestart())
                    return;
                // Both AllowClose and Cancel = false are needed here, because otherwise OnClosing
                // would cancel the close this click allows.
                OpenDownloadPageFallback();
                OutcomeMessage = Loc.Get("RestartToUpdate_Failed");
                AllowClose = true;
                args.Cancel = false;
            }
            catch (Exception)
            {
                // An exception from staging or restarting takes the same fallback as a false
                // result.
                OpenDownloadPageFallback();
                OutcomeMessage = Loc.Get("RestartToUpdate_Failed");
                AllowClose = true;
                args.Cancel = false;
            }
            finally
            {
                // Always removed, so a later dialog instance does not receive stale progress
                // callbacks.
                UpdateService.Instance.DownloadProgressChanged -= OnDownloadProgress;
                deferral.Complete();
            }
        }
    }

    // Same flow for the required-update dialog, which reports no outcome.
    private sealed class RequiredUpdateDialogState
    {
        public bool AllowClose { get; set; }
        public required MainWindow Owner { get; init; }
        public required ProgressBar ProgressBar { get; init; }
        public required TextBlock StatusText { get; init; }
        public required ContentDialog Dialog { get; init; }

        public void OnClosing(ContentDialog sender, ContentDialogClosingEventArgs args)
        {
            if (!AllowClose)
                args.Cancel = true;
        }

        public void OnDownloadProgress(object? sender, double progress)
        {
            Owner.DispatcherQueue.TryEnqueue(() => ProgressBar.Value = progress);
        }

        public async void OnPrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            var deferral = args.GetDeferral();
            args.Cancel = true;
            try
            {
                StatusText.Text = Loc.Get("Updates_StatusDownloading");
                ProgressBar.Visibility = Visibility.Visible;
                Dialog.PrimaryButtonText = string.Empty;
                UpdateService.Instance.DownloadProgressChanged += OnDownloadProgress;
                if (await UpdateService.Instance.TryStageForRequiredUpdateAsync()
                    && UpdateService.Instance.ApplyAndRestart())
                    return;
                // This fallback matches the restart dialog's but records no outcome message.
                OpenDownloadPageFallback();
                AllowClose = true;
                args.Cancel = false;
            }
            catch (Exception)
            {
                OpenDownloadPageFallback();
                AllowClose = true;
                args.Cancel = false;
            }
            finally
            {
                UpdateService.Instance.DownloadProgressChanged -= OnDownloadProgress;
                deferral.Complete();
            }
        }
    }

    // Autopilot bookkeeping for one agent turn: the collected action log is
    // folded into a single computer-use summary message in the session.
    private sealed class AutopilotRunState
    {
        /// <summary>
        /// Null means there is nothing to flush, and FlushAutopilotLog then returns without
        /// touching the session.
        /// </summary>
        public List<ComputerUseLogEntry>? AutopilotLog { get; set; }
        public bool AutopilotInterrupted { get; set; }
        public bool AutopilotContextLimit { get; set; }
        public ComputerUseOutcome AutopilotOutcome { get; set; }
        public required AgentSession Session { get; init; }
        public required HashSet<string> AnsweredToolUseIds { get; init; }

        public void FlushAutopilotLog()
        {
            if (AutopilotLog == null)
                return;
            // An interruption that was not caused by the context limit, with the outcome still at
            // the enum default, is recorded as Cancelled. With AutopilotContextLimit true,
            // whatever outcome was set is kept.
            if (AutopilotInterrupted && !AutopilotContextLimit && AutopilotOutcome == default)
                AutopilotOutcome = ComputerUseOutcome.Cancelled;
            Session.ConversationHistory.Add(new ChatMessage
            {
                Role = MessageRole.ComputerUse,
                Content = JsonSerializer.Serialize(new ComputerUseSummary
                {
                    Outcome = AutopilotOutcome.ToString(),
                    ActionLog = AutopilotLog,
                    ExecutedActions = AutopilotLog
                        .Where(e => e.Success && !IsPassiveAutopilotStep(e.Name))
                        .Select(e => e.Name)
                        .ToList(),
                }),
                Timestamp = Session.LastActivityAt,
            });
            // Resetting makes a second flush without a new log a no-op. Note that the outcome
            // resets to Completed, not to the enum default.
            AutopilotLog = null;
            AutopilotOutcome = ComputerUseOutcome.Completed;
            AutopilotInterrupted = false;
            AutopilotContextLimit = false;
        }

        /// <summary>
        /// True for any call whose Id has not been recorded in AnsweredToolUseIds.
        /// </summary>
        public bool IsUnanswered(LannetecApiService.BackendToolUse call) =>
            !AnsweredToolUseIds.Contains(call.Id);
    }

    /// <summary>
    /// A Tag that is not a string becomes null, so such an item matches only when sessionId is null
    /// too.
    /// </summary>
    private static bool IsSessionNavItem(NavigationViewItem item, string? sessionId) =>
        item.Tag as string == sessionId;

    private sealed class RiskConsentPrompt
    {
        public required MainWindow Owner { get; init; }
        public required RiskConsentRequest Request { get; init; }
        public required Action OnAnswered { get; init; }

        /// <summary>
        /// Chat input is re-enabled only outside compact mode and before the chat ends.
        /// TrySetResult keeps the first answer if Answer is called twice, then OnAnswered runs.
        /// </summary>
        public Task Answer(bool approved)
        {
            if (!Owner._inCompactMode && !Owner._chatEnded)
                Owner.ChatInputTextBox.IsEnabled = true;
            Request.Completion.TrySetResult(approved);
            OnAnswered();
            return Task.CompletedTask;
        }

        /// <summary>
        /// The chosen AgentChoice is ignored; which method the button is wired to decides approval.
        /// </summary>
        public Task Approve(AgentChoice choice) => Answer(true);

        public Task Deny(AgentChoice choice) => Answer(false);
    }

    private sealed class ComputerUseConsentPrompt
    {
        public required MainWindow Owner { get; init; }
        public required ConsentRequest Request { get; init; }
        public required StackPanel OptionsPanel { get; init; }

        public Task Answer(ComputerUseConsent consent)
        {
            // Only the lasting answers are remembered.
            if (consent == ComputerUseConsent.SessionOnly || consent == ComputerUseConsent.AlwaysAllow)
                ComputerUseSettings.Consent = consent;
            // Unlike the risk prompt, compact mode does not block re-enabling the input here.
            if (!Owner._chatEnded)
                Owner.ChatInputTextBox.IsEnabled = true;
            // The live prompt is retired before the request completes, so code awaiting Completion
            // runs with the prompt already gone.
            Owner.RetireLiveChoicePrompt();
            Request.Completion.TrySetResult(consent);
            return Task.CompletedTask;
        }

        public void AddOption(string label, string value, ComputerUseConsent consent, bool isAccent)
        {
            // Each button ignores its AgentChoice and answers with the consent captured for that
            // option.
            OptionsPanel.Children.Add(Owner.BuildChoiceButton(
                new AgentChoice(label, value, null),
                OptionsPanel,
                isAccent,
                _ => Answer(consent)));
        }

        public void DisableOptions()
        {
            // Only Button children are disabled, and any other element in the panel is left as it
            // is.
            foreach (UIElement child in OptionsPanel.Children)
            {
                if (child is Button button)
                    button.IsEnabled = false;
            }
        }
    }

    // Waits for a queued bug report with the given ticket to be delivered,
    // then refreshes the UI once on the dispatcher.
    private sealed class QueuedReportWatch
    {
        public required string Ticket { get; init; }
        public required MainWindow Owner { get; init; }
        public required Action UpdateUi { get; init; }

        public void OnQueuedReportDelivered(string delivered)
        {
            // Deliveries for other tickets are ignored. The handler removes itself on a match, so
            // UpdateUi is queued at most once per watch.
            if (delivered != Ticket)
                return;
            BugReportQueueService.Instance.QueuedReportDelivered -= OnQueuedReportDelivered;
            Owner.DispatcherQueue.TryEnqueue(() => UpdateUi());
        }

        /// <summary>
        /// Runs UpdateUi directly on the calling thread, without the dispatcher.
        /// </summary>
        public void Refresh() => UpdateUi();
    }

    // Re-claims focus for the chat input over a short schedule; a newer
    // claim or an explicit surrender ends the older one.
    private async Task ClaimChatInputFocusAsync()
    {
        // Incrementing the counter makes any older running claim see a mismatch after its next
        // wait and stop.
        int generation = ++_chatInputClaimGeneration;
        _chatInputClaimSurrendered = false;
        foreach (int delayMs in ChatInputClaimScheduleMs)
        {
            // The hold window is pushed forward at each step of the schedule, not only once.
            _chatInputFocusHeldUntil = DateTime.UtcNow.AddMilliseconds(ChatInputFocusHoldMs);
            // A zero entry waits for the next layout pass instead of a timer.
            if (delayMs == 0)
                await NextLayoutPassAsync();
            else
                await Task.Delay(delayMs);
            // Checked after every wait, because a newer claim or a surrender may have happened
            // during it.
            if (generation != _chatInputClaimGeneration || _chatInputClaimSurrendered)
                return;
            // Focus is requested only when the input can take it and does not already have it.
            if (CanFocusChatInput() && !IsChatInputFocused())
                await FocusManager.TryFocusAsync(ChatInputTextBox, FocusState.Programmatic);
        }
    }

    private async Task<bool> ConfirmRestartNowAsync()
    {
        var dialog = new ContentDialog
        {
            Title = Loc.Get("Chat_RestartCard_Title"),
            Content = Loc.Get("Chat_RestartCard_Body"),
            PrimaryButtonText = Loc.Get("Chat_RestartCard_Now"),
            CloseButtonText = Loc.Get("Chat_RestartCard_Later"),
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = this.Content.XamlRoot,
        };
        // Returns true only for the Now button; Later or any other dismissal returns false.
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }
}
