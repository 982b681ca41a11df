/*
 * Runs the main window's dialog-driven chat flows and rebuilds the chat surface: deleting a stored
 * conversation, turning on online speech for dictation, resuming after a restart, redrawing a
 * saved conversation and sending a diagnostic report. Deletion removes the session through the API
 * service first and only then from the local session store. If the deleted chat was open, a fresh
 * agent session replaces it. Resuming after a restart shows the chat panel, builds the agent,
 * loads the persisted task's session, redraws it through RenderSessionMessages, and only then
 * resumes the agent on it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Windows.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.Windows.AppLifecycle;
using QuataLix.Agent;
using QuataLix.Models;
using QuataLix.Services;
using Microsoft.UI.Dispatching;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace QuataLix
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Cancelling the confirmation does nothing. If the API delete reports failure, a network
        /// error dialog is shown and the local store, chat and session list are left as they were.
        /// </summary>
        private async Task ConfirmDeleteSessionAsync(string sessionId, string preview)
        {
            // With DefaultButton set to None, neither button is the Enter default, so confirming
            // the delete takes a deliberate click.
            ContentDialogResult choice = await new ContentDialog
            {
                Title = Loc.Get("Dialog_DeleteConversationTitle"),
                Content = string.Format(Loc.Get("Dialog_DeleteConversationContentFormat"), preview),
                PrimaryButtonText = Loc.Get("Dialog_DeleteConfirm"),
                CloseButtonText = Loc.Get("Button_Cancel"),
                DefaultButton = ContentDialogButton.None,
                XamlRoot = Content.XamlRoot,
                PrimaryButtonStyle = (Style)Application.Current.Resources["DangerButtonStyle"]
            }.ShowAsync();
            if (choice != ContentDialogResult.Primary)
            {
                return;
            }
            if (!await _apiService.DeleteSessionAsync(sessionId, default(CancellationToken)))
            {
                await new ContentDialog
                {
                    Title = Loc.Get("Error_Network_Title"),
                    Content = Loc.Get("Dialog_DeleteConversationFailed"),
                    CloseButtonText = Loc.Get("Button_OK"),
                    DefaultButton = ContentDialogButton.Close,
                    XamlRoot = Content.XamlRoot
                }.ShowAsync();
                return;
            }
            // Captured before the local delete, so the check sees the store while the deleted chat
            // could still be the current one.
            bool hadCurrent = _sessionStore.HasSession && _sessionStore.CurrentSession.SessionId == sessionId;
            await _sessionStore.DeleteSessionAsync(sessionId);
            // Only when the open chat was deleted does the window animate to a new chat, start a
            // new agent session if an agent exists, and call ApplyChatEndedLock with false.
            if (hadCurrent)
            {
                await AnimateNewChatTransition();
                if (_agent != null)
                {
                    await _agent.StartNewSessionAsync(null, false, "active-chat-deleted");
                }
                ApplyChatEndedLock(false);
            }
            // The list is repopulated after every successful delete so the removed entry
            // disappears. Focus returns to the input only when the open chat was the one deleted.
            await PopulateSessionListAsync();
            if (hadCurrent)
            {
                FocusChatInput(null);
            }
        }

        /// <summary>
        /// The body adds a note on input language. On accept, if online speech cannot be turned on
        /// directly, the speech privacy settings are opened instead. Otherwise voice typing
        /// launches only after the chat input has taken focus, so dictated text goes there.
        /// </summary>
        private async Task ShowEnableSpeechDialogAsync()
        {
            ContentDialogResult choice = await new ContentDialog
            {
                Title = Loc.Get("Speech_EnableDialog_Title"),
                Content = Loc.Get("Speech_EnableDialog_Body") + "\n\n" + MainWindow.BuildInputLanguageNote(),
                PrimaryButtonText = Loc.Get("Speech_EnableDialog_TurnOn"),
                CloseButtonText = Loc.Get("Button_Cancel"),
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = Content.XamlRoot
            }.ShowAsync();
            if (choice == ContentDialogResult.Primary)
            {
                if (!VoiceTypingService.TryEnableOnlineSpeech())
                {
                    await OpenSpeechPrivacySettingsAsync();
                }
                else if (await TryFocusChatInputForDictationAsync())
                {
                    VoiceTypingService.TryLaunch();
                }
            }
        }

        /// <summary>
        /// Each step that can throw (agent initialisation, loading the session, resuming or
        /// starting one) has its exceptions swallowed. The window therefore still reaches the chat
        /// panel with a feedback card, and a failed step falls through to the next.
        /// </summary>
        private async Task ResumeAfterRestartAsync(PersistedTask task)
        {
            _postRestartResolved = false;
            LoadingPanel.Visibility = Visibility.Collapsed;
            ContentPanel.Visibility = Visibility.Collapsed;
            ErrorPanel.Visibility = Visibility.Collapsed;
            ChatHistoryNavBorder.Visibility = Visibility.Visible;
            ChatPanel.Visibility = Visibility.Visible;
            CreateAndWireAgent();
            try
            {
                await _agent.InitializeAsync();
            }
            catch (Exception)
            {
            }
            ApplyChatEndedLock(false);
            // The session list fills while the rest runs. Its task is handed to FocusChatInput at
            // the end instead of being awaited here.
            Task populateTask = PopulateSessionListAsync();
            AgentSession session = null;
            // A null or empty SessionId, or a load that throws or returns null, leads to a new
            // agent session instead of a resumed one.
            if (!string.IsNullOrEmpty(task.SessionId))
            {
                try
                {
                    session = await _sessionStore.LoadSessionAsync(task.SessionId);
                }
                catch (Exception)
                {
                }
            }
            if (session != null)
            {
                // History is drawn before the agent resumes the session, and nav selection is
                // synced afterwards.
                RenderSessionMessages(session);
                try
                {
                    await _agent.ResumeSessionAsync(session);
                }
                catch (Exception)
                {
                }
                SyncNavSelection();
            }
            else
            {
                try
                {
                    await _agent.StartNewSessionAsync(null, true, "post-restart-no-session");
                }
                catch (Exception)
                {
                }
            }
            // A restored history that already holds a PostRestartFeedback row was drawn by
            // RenderSessionMessages as a frozen card, so no second card is added. Otherwise an
            // interactive card is added and, when a session exists, a marker with the localized
            // question is stored and saved without awaiting.
            bool hasFeedback = session != null && session.ConversationHistory.Any((ChatMessage m) => m.Role == MessageRole.PostRestartFeedback);
            if (!hasFeedback)
            {
                AddPostRestartFeedbackCard(true);
                if (_sessionStore.HasSession)
                {
                    _sessionStore.CurrentSession.AddPostRestartMarker(Loc.Get("Chat_PostRestart_Question"));
                    _ = _sessionStore.SaveCurrentSessionAsync();
                }
            }
            ScrollChatToBottom();
            FocusChatInput(populateTask);
        }

        /// <summary>
        /// Redraws a stored chat from its conversation history, message by message, with the
        /// builders the live chat settles into; cards that can no longer be acted on are drawn
        /// frozen. Restored history neither animates in nor counts as engagement.
        /// </summary>
        private void RenderSessionMessages(AgentSession session)
        {
            // Both flags stay set for the whole replay and are cleared in finally. Row content
            // other than User, Agent, Thinking and RestartRequired is parsed as JSON, and a row
            // that fails to parse throws out of the loop, leaving later rows undrawn while the
            // flags are still reset.
            _restoringHistory = true;
            Motion.SuppressEntrances = true;
            try
            {
                string thinking = null;
                foreach (ChatMessage message in session.ConversationHistory)
                {
                    // A thinking row belongs to the agent reply after it; any other row shows it
                    // on its own first.
                    if (message.Role == MessageRole.Thinking)
                    {
                        thinking = message.Content;
                        continue;
                    }
                    if (message.Role == MessageRole.Agent)
                    {
                        AddAgentTurn(thinking, message.Content);
                        thinking = null;
                        continue;
                    }
                    if (thinking != null)
                    {
                        // A thinking row followed by a non-agent row becomes an agent turn with no
                        // reply text.
                        AddAgentTurn(thinking, null);
                        thinking = null;
                    }
                    switch (message.Role)
                    {
                        case MessageRole.User:
                            AddChatMessage(message.Content, isUser: true);
                            break;
                        case MessageRole.Error:
                            AddAgentErrorBubble(JsonSerializer.Deserialize<AgentError>(message.Content));
                            break;
                        case MessageRole.ToolCall:
                            var call = JsonSerializer.Deserialize<ToolCallSummary>(message.Content);
                            // With no agent the raw tool name is shown. Otherwise the agent
                            // resolves a display name, with the raw name passed as its second
                            // argument.
                            AddSettledActionPill(_agent?.ResolveActionDisplayName(call.Name, call.Name) ?? call.Name, call.Success, call.Stopped);
                            break;
                        case MessageRole.ComputerUse:
                            RebuildComputerUseCard(JsonSerializer.Deserialize<ComputerUseSummary>(message.Content));
                            break;
                        case MessageRole.ChoicePrompt:
                        case MessageRole.PostFixScanOffer:
                            var prompt = JsonSerializer.Deserialize<ChoicePromptSummary>(message.Content);
                            // A scan offer still unanswered is offered again; any other card shows
                            // the answer it was given, a typed one as the user's message.
                            if (message.Role == MessageRole.PostFixScanOffer && prompt.Selected.Count == 0 && prompt.TypedAnswer == null)
                            {
                                BuildPostFixScanConsentPrompt(prompt, message);
                                break;
                            }
                            AddChoicePromptMessage(new AgentChoicePrompt(prompt.Question,
                                prompt.Choices.Select(c => new AgentChoice(c.Label, c.Value)).ToList(), prompt.AllowMultiple),
                                answered: prompt.Selected);
                            // Called after every replayed choice card, since none of them can be
                            // answered again from history.
                            RetireLiveChoicePrompt();
                            if (prompt.TypedAnswer != null)
                                AddChatMessage(prompt.TypedAnswer, isUser: true);
                            break;
                        case MessageRole.PostFixFindings:
                            // Findings not yet fixed or skipped can still be acted on: they are the
                            // session's latest findings again, which "Fix selected" picks from.
                            var findings = JsonSerializer.Deserialize<PostFixFindingsSummary>(message.Content);
                            // Each unresolved findings row overwrites LatestFindings. With two
                            // unresolved findings rows, the second one's list is what remains
                            // after the replay.
                            if (!findings.Resolved)
                                session.LatestFindings = findings.Findings.Select(f => new Finding
                                    { CheckId = f.CheckId, ActionId = f.ActionId, Severity = f.Severity, Title = f.Title }).ToList();
                            BuildPostFixFindingsCard(findings, message, interactive: !findings.Resolved, animate: false);
                            break;
                        case MessageRole.PostFixOutcome:
                            var outcome = JsonSerializer.Deserialize<PostFixOutcomeSummary>(message.Content);
                            BuildPostFixOutcomeCard(outcome.TitleKey, outcome.SubtitleKey, outcome.RatedSubtitleKey);
                            break;
                        case MessageRole.RestartRequired:
                            // Restart cards keep their plain-text body and are drawn frozen.
                            AddRestartRequiredCard(interactive: false, body: message.Content);
                            break;
                        case MessageRole.PostRestartFeedback:
                            AddPostRestartFeedbackCard(interactive: false);
                            break;
                    }
                }
                // Thinking left at the end of the history, with no agent reply after it, is still
                // drawn as its own turn.
                if (thinking != null)
                    AddAgentTurn(thinking, null);
            }
            finally
            {
                Motion.SuppressEntrances = false;
                _restoringHistory = false;
            }
            // Runs after the flags are cleared, once every row has been added.
            ScrollChatToBottom();
        }

        /// <summary>
        /// Returns the submit outcome and report id when the user confirms. Cancelling, or any
        /// exception, including one while loading audit entries, yields (null, null).
        /// </summary>
        private async Task<(BugReportQueueService.SubmitOutcome?, string)> ShowDiagnosticReportDialogAsync(string errorTitle, string errorMessage)
        {
            try
            {
                List<AuditEntry> auditEntries = await new AuditLogService().GetBugReportEntriesAsync();
                DiagnosticReportDialog dialog = new DiagnosticReportDialog(errorTitle, errorMessage, auditEntries)
                {
                    XamlRoot = Content.XamlRoot
                };
                if (await dialog.ShowAsync() == ContentDialogResult.Primary)
                {
                    // The button is disabled before sending and is not re-enabled on any path
                    // here.
                    SendBugReportButton.IsEnabled = false;
                    SendBugReportButton.Content = Loc.Get("BugReport_Sending");
                    var submission = await BugReportQueueService.Instance.SubmitAsync(dialog.Payload);
                    BugReportQueueService.SubmitOutcome outcome = submission.Outcome;
                    string reportId = submission.Id;
                    // Sent shows the sent label and Queued shows the queued label; any other
                    // outcome shows the failed label.
                    SendBugReportButton.Content = outcome != BugReportQueueService.SubmitOutcome.Sent ? ((outcome != BugReportQueueService.SubmitOutcome.Queued) ? Loc.Get("BugReport_Failed") : Loc.Get("BugReport_Queued")) : Loc.Get("BugReport_Sent");
                    if (outcome == BugReportQueueService.SubmitOutcome.Queued && reportId != null)
                    {
                        // A queued report with an id registers a callback that switches the label
                        // to sent once that report is delivered.
                        OnQueuedReportDelivered(reportId, delegate
                        {
                            SendBugReportButton.Content = Loc.Get("BugReport_Sent");
                        });
                    }
                    return (outcome, reportId);
                }
            }
            catch (Exception)
            {
            }
            return (null, null);
        }
    }
}
