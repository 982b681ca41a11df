/*
 * Builds the interactive decision cards that appear in the chat panel: multi-select choice
 * prompts, single-choice buttons, restart and post-restart feedback cards, the post-fix scan
 * consent prompt and the post-fix findings checklist. Each card is built with
 * BuildChoicePromptCard, which hands back the card and a body panel to fill. The card is then
 * wrapped and appended to ChatMessagesPanel, animated with Motion when live, and the chat is
 * scrolled to the bottom. An answer is echoed as a user chat message and sent to
 * ProcessAgentResponseAsync, or handed to a caller-supplied callback. The post-fix flow records
 * the consent offer and the findings in the current session when one exists, so the cards can be
 * saved along with it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using System.Threading;
using Windows.Graphics;
using WinRT.Interop;
using QuataLix.Agent;
using QuataLix.Services;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Input;

namespace QuataLix
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// A card redrawn from history passes the values it was <paramref name="answered"/> with: they
        /// are shown checked, and the card takes no answer.
        /// </summary>
        private void AddMultiChoicePromptMessage(AgentChoicePrompt prompt, IReadOnlyCollection<string>? answered = null)
        {
            // The out parameter gives the panel that the toggle row and submit button are added
            // to; the card itself is only wrapped and put into the chat once that body is filled.
            var card = BuildChoicePromptCard(prompt.Question, out var body, DecisionCardQuestionGlyph);

            var rowStack = new StackPanel { Spacing = 6 };
            AutomationProperties.SetAutomationId(rowStack, "ChoicePromptRow");

            // Selection tracking shared by the toggles, the submit click and the live-prompt refresh
            var selections = new List<(AgentChoice Choice, ToggleButton Button)>();

            var submitButton = new Button
            {
                Content = new TextBlock { Text = Loc.Get("Choice_Submit") },
                IsEnabled = false,
                HorizontalAlignment = HorizontalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 2, 0, 0),
                Style = (Style)Application.Current.Resources["ChoiceOptionAccentButtonStyle"]
            };
            AutomationProperties.SetAutomationId(submitButton, "ChoiceSubmitButton");
            AutomationProperties.SetName(submitButton, Loc.Get("Choice_Submit"));
            Motion.AttachInteractiveScale(submitButton);

            // A local function, so it closes over selections and submitButton; the toggles call it
            // and it is also handed to TrackLiveChoicePrompt. Submit is enabled while at least one
            // toggle is checked.
            void RefreshSubmit() => submitButton.IsEnabled = selections.Any(m => m.Button.IsChecked == true);

            var choiceIndex = 0;
            foreach (var choice in prompt.Choices)
            {
                var toggle = new ToggleButton
                {
                    Content = new TextBlock { Text = choice.Label, TextWrapping = TextWrapping.Wrap },
                    Style = (Style)Application.Current.Resources["ChoiceOptionToggleStyle"],
                    IsChecked = answered?.Contains(choice.Value) == true,
                    IsEnabled = answered == null
                };
                AutomationProperties.SetAutomationId(toggle, $"ChoiceCheckBox_{choice.Value}");
                AutomationProperties.SetName(toggle, choice.Label);
                toggle.Checked += (s, e) => RefreshSubmit();
                toggle.Unchecked += (s, e) => RefreshSubmit();
                selections.Add((choice, toggle));
                rowStack.Children.Add(toggle);
                // The post-increment staggers the entrance: the first three toggles rise at 200,
                // 260 and 320 ms.
                Motion.FadeRise(toggle, delayMs: 200 + 60 * choiceIndex++);
            }

            // Submit takes the next slot after the last toggle; with three choices choiceIndex is
            // 3 here, so it rises at 380 ms.
            Motion.FadeRise(submitButton, delayMs: 200 + 60 * choiceIndex);

            submitButton.Click += async (_, __) =>
            {
                var picked = selections.Where(m => m.Button.IsChecked == true).Select(m => m.Choice).ToList();
                // Guards a click that arrives with nothing checked, even though RefreshSubmit
                // normally keeps the button disabled in that state.
                if (picked.Count == 0) return;
                // Submit and every toggle are disabled before the await, so the prompt can't be
                // answered twice while the agent is still working on the first answer.
                submitButton.IsEnabled = false;
                foreach (var entry in selections)
                {
                    entry.Button.IsEnabled = false;
                }
                // Labels are joined with ", " for the readable chat bubble, while the values go
                // to the agent as a JSON array; picking two choices whose values are a and b
                // sends ["a","b"].
                var labels = string.Join(", ", picked.Select(c => c.Label));
                var values = System.Text.Json.JsonSerializer.Serialize(picked.Select(c => c.Value));
                // The readable bubble is added before the agent call starts, and the labels are
                // also passed along with the JSON values.
                AddChatMessage(labels, true);
                await ProcessAgentResponseAsync(values, true, labels);
            };

            body.Children.Add(rowStack);
            body.Children.Add(submitButton);

            ChatMessagesPanel.Children.Add(WrapChoicePromptCard(card));
            Motion.PopIn(card);
            // Only a live card is registered with TrackLiveChoicePrompt; a card rebuilt with
            // answered values is not.
            if (answered == null)
                TrackLiveChoicePrompt(RefreshSubmit);
            ScrollChatToBottom();
        }

        /// <summary>
        /// Builds one button of a single-choice row. siblingRow is the panel holding the other
        /// buttons of the same card, and a click freezes all of them. When onSelected is given, it
        /// replaces the default path of echoing the label and sending the value to the agent.
        /// </summary>
        private Button BuildChoiceButton(AgentChoice choice, StackPanel siblingRow, bool isAccent, Func<AgentChoice, Task>? onSelected = null)
        {
            var btn = new Button
            {
                Content = new TextBlock { Text = choice.Label, TextWrapping = TextWrapping.Wrap },
                Style = (Style)Application.Current.Resources[isAccent ? "ChoiceOptionAccentButtonStyle" : "ChoiceOptionButtonStyle"]
            };
            AutomationProperties.SetAutomationId(btn, $"ChoiceButton_{choice.Value}");
            AutomationProperties.SetName(btn, choice.Label);
            btn.Click += async (s, e) =>
            {
                foreach (var child in siblingRow.Children)
                {
                    if (child is Button b)
                    {
                        // ReferenceEquals picks out the clicked button, which turns accent; every
                        // other Button in the row goes back to the plain style. Children that are
                        // not Buttons are left alone.
                        b.Style = (Style)Application.Current.Resources[ReferenceEquals(b, btn) ? "ChoiceOptionAccentButtonStyle" : "ChoiceOptionButtonStyle"];
                        b.IsEnabled = false; // freeze every card button once one is picked so the markup can't be re-answered
                    }
                }
                // With a callback, this method adds no chat bubble, so the callback decides what
                // the user sees.
                if (onSelected is not null)
                {
                    await onSelected(choice);
                }
                else
                {
                    AddChatMessage(choice.Label, true);
                    await ProcessAgentResponseAsync(choice.Value, true, choice.Label);
                }
            };
            return btn;
        }

        private void InitiateSystemRestart()
        {
            try
            {
                // Runs shutdown.exe from the system directory with /r /t 10, which restarts
                // Windows after a ten-second delay and shows the localized message as the shutdown
                // comment.
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = Path.Combine(Environment.SystemDirectory, "shutdown.exe"),
                    Arguments = $"/r /t 10 /c \"{Loc.Get("Restart_ShutdownMessage")}\"",
                    CreateNoWindow = true,
                    UseShellExecute = false
                };
                Process.Start(psi);
                // The app exits right after the restart is scheduled, and the catch also exits, so
                // a failed Process.Start still closes the app without restarting.
                Application.Current.Exit();
            }
            catch (Exception) { Application.Current.Exit(); }
        }

        private void AddRestartRequiredCard(bool interactive = true, string? body = null)
        {
            var card = BuildChoicePromptCard(Loc.Get("Chat_RestartCard_Title"), out var cardBody, DecisionCardRestartGlyph);
            cardBody.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(body) ? Loc.Get("Chat_RestartCard_Body") : body,
                TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"]
            });

            var stack = new StackPanel { Spacing = 6 };
            var restartNow = new Button
            {
                Content = new TextBlock { Text = Loc.Get("Chat_RestartCard_Now"), TextWrapping = TextWrapping.Wrap },
                Style = (Style)Application.Current.Resources["ChoiceOptionAccentButtonStyle"],
                IsEnabled = interactive
            };
            var restartLater = new Button
            {
                Content = new TextBlock { Text = Loc.Get("Chat_RestartCard_Later"), TextWrapping = TextWrapping.Wrap },
                Style = (Style)Application.Current.Resources["ChoiceOptionButtonStyle"],
                IsEnabled = interactive
            };
            AutomationProperties.SetName(restartNow, Loc.Get("Chat_RestartCard_Now"));
            AutomationProperties.SetName(restartLater, Loc.Get("Chat_RestartCard_Later"));
            AutomationProperties.SetAutomationId(restartNow, "RestartNowButton");
            AutomationProperties.SetAutomationId(restartLater, "RestartLaterButton");

            // Click handlers are attached only to an interactive card; otherwise both buttons stay
            // disabled and have no handlers.
            if (interactive)
            {
                restartNow.Click += async (_, __) =>
                {
                    restartNow.IsEnabled = false;
                    restartLater.IsEnabled = false;
                    // Any pending restart-persist task is awaited first so it can finish before
                    // the app exits. Its failure is swallowed, so the restart still goes ahead.
                    if (_restartPersistTask is not null)
                    {
                        try { await _restartPersistTask; } catch { }
                    }
                    InitiateSystemRestart();
                };

                restartLater.Click += (_, __) =>
                {
                    // Choosing Later swaps the styles so the picked button shows as accent, the
                    // same convention BuildChoiceButton uses.
                    restartLater.Style = (Style)Application.Current.Resources["ChoiceOptionAccentButtonStyle"];
                    restartNow.Style = (Style)Application.Current.Resources["ChoiceOptionButtonStyle"];
                    restartNow.IsEnabled = false;
                    restartLater.IsEnabled = false;
                    AddPersistedAgentReply(Loc.Get("Chat_RestartCard_LaterAck"));
                };
            }

            stack.Children.Add(restartNow);
            stack.Children.Add(restartLater);
            cardBody.Children.Add(stack);

            ChatMessagesPanel.Children.Add(WrapChoicePromptCard(card));
            // Animation runs only for an interactive card; a non-interactive one is added without
            // PopIn or FadeRise.
            if (interactive)
            {
                Motion.PopIn(card);
                Motion.FadeRise(restartNow, delayMs: 200);
                Motion.FadeRise(restartLater, delayMs: 260);
            }
            ScrollChatToBottom();
        }

        /// <summary>
        /// Asks whether the restart fixed the problem. Yes thanks the user, offers the post-fix
        /// scan and then a chat rating. No keeps the conversation open by calling
        /// ApplyChatEndedLock(false) and focusing the input.
        /// </summary>
        private void AddPostRestartFeedbackCard(bool interactive = true)
        {
            var card = BuildChoicePromptCard(Loc.Get("Chat_PostRestart_Question"), out var body, DecisionCardQuestionGlyph);
            var stack = new StackPanel { Spacing = 6 };

            var yesBtn = new Button
            {
                Content = new TextBlock { Text = Loc.Get("Chat_PostRestart_Yes"), TextWrapping = TextWrapping.Wrap },
                Style = (Style)Application.Current.Resources["ChoiceOptionAccentButtonStyle"],
                IsEnabled = interactive
            };
            var noBtn = new Button
            {
                Content = new TextBlock { Text = Loc.Get("Chat_PostRestart_No"), TextWrapping = TextWrapping.Wrap },
                Style = (Style)Application.Current.Resources["ChoiceOptionButtonStyle"],
                IsEnabled = interactive
            };
            AutomationProperties.SetName(yesBtn, Loc.Get("Chat_PostRestart_Yes"));
            AutomationProperties.SetName(noBtn, Loc.Get("Chat_PostRestart_No"));

            if (interactive)
            {
                yesBtn.Click += async (_, __) =>
                {
                    yesBtn.IsEnabled = false;
                    noBtn.IsEnabled = false;
                    // Clearing the marker must come before the follow-up scan's consent prompt is offered
                    await ResolvePostRestartAsync(true);
                    AddPersistedAgentReply(Loc.Get("Chat_PostRestart_GladItWorked"));
                    // Skipped when there is no agent; the rating prompt is still offered.
                    _agent?.OfferPostFixScanAfterRestart();
                    OfferChatRatingPrompt();
                };

                noBtn.Click += async (_, __) =>
                {
                    noBtn.Style = (Style)Application.Current.Resources["ChoiceOptionAccentButtonStyle"];
                    yesBtn.Style = (Style)Application.Current.Resources["ChoiceOptionButtonStyle"];
                    yesBtn.IsEnabled = false;
                    noBtn.IsEnabled = false;
                    await ResolvePostRestartAsync(false);
                    AddPersistedAgentReply(Loc.Get("Chat_PostRestart_KeepLooking"));
                    // Passing false to ApplyChatEndedLock is the step that lets the user keep
                    // typing after answering No.
                    ApplyChatEndedLock(false);
                    FocusChatInput();
                };
            }

            stack.Children.Add(yesBtn);
            stack.Children.Add(noBtn);
            body.Children.Add(stack);

            ChatMessagesPanel.Children.Add(WrapChoicePromptCard(card));
            if (interactive)
            {
                Motion.PopIn(card);
                Motion.FadeRise(yesBtn, delayMs: 200);
                Motion.FadeRise(noBtn, delayMs: 260);
            }
            ScrollChatToBottom();
        }

        private async Task ResolvePostRestartAsync(bool didFix)
        {
            // One-shot: the flag is set before the await, so a second call, even one that overlaps
            // the first, returns without clearing the stored task again.
            if (_postRestartResolved) return;
            _postRestartResolved = true;
            // A failure to clear the stored task is swallowed, so the card's follow-up replies
            // still appear.
            try { await _persistenceService.ClearTaskAsync(); } catch { }
        }

        // Offers the follow-up scan as a yes/no prompt and records the offer in the current session
        private void AddPostFixScanConsentPrompt()
        {
            // Without an agent no prompt is shown and nothing is recorded in the session.
            if (_agent == null)
            {
                return;
            }

            // These sentinel values are what BuildPostFixScanConsentPrompt compares against to
            // tell Yes from No.
            var yesChoice = new AgentChoice(Loc.Get("PostFixScan_ConsentYes"), "__post_fix_scan_yes__");
            var noChoice = new AgentChoice(Loc.Get("PostFixScan_ConsentNo"), "__post_fix_scan_no__");
            var summary = new ChoicePromptSummary
            {
                Question = Loc.Get("PostFixScan_ConsentQuestion"),
                Choices = new List<ChoicePromptOption>
                {
                    new ChoicePromptOption { Label = yesChoice.Label, Value = yesChoice.Value },
                    new ChoicePromptOption { Label = noChoice.Label, Value = noChoice.Value }
                }
            };

            ChatMessage? persisted = null;
            // The offer is recorded only when a session exists. The save is not awaited, so the
            // prompt appears without waiting for the write.
            if (_sessionStore.HasSession)
            {
                persisted = _sessionStore.CurrentSession.AddPostFixScanOffer(summary);
                _ = _sessionStore.SaveCurrentSessionAsync();
            }

            // persisted stays null when there is no session, and then the answer is not written
            // back.
            BuildPostFixScanConsentPrompt(summary, persisted);
        }

        private void BuildPostFixScanConsentPrompt(ChoicePromptSummary summary, ChatMessage? persisted)
        {
            if (_agent is null) return;

            // Turns the stored options back into AgentChoice values, so a prompt can be rebuilt
            // from a saved summary.
            var options = summary.Choices.Select(c => new AgentChoice(c.Label, c.Value)).ToArray();

            AddChoicePromptMessage(new AgentChoicePrompt(summary.Question, options), async choice =>
            {
                // The summary is passed through LannetecAgent.ApplyChoiceAnswer with the picked
                // value, then stored against the persisted message. Unlike the save made when the
                // offer was recorded, this save is awaited, and its failures are ignored.
                if (persisted is not null && _sessionStore.HasSession)
                {
                    LannetecAgent.ApplyChoiceAnswer(summary, choice.Value);
                    _sessionStore.CurrentSession.UpdateChoicePrompt(persisted, summary);
                    try { await _sessionStore.SaveCurrentSessionAsync(); } catch { }
                }

                // Only the exact yes sentinel starts the scan; any other value shows the declined
                // card.
                if (choice.Value == "__post_fix_scan_yes__")
                {
                    try
                    {
                        // Reuses the existing chat token source when there is one, and creates one
                        // only when it is null.
                        _chatCts ??= new CancellationTokenSource();
                        await _agent.RunPostFixScanAsync(_chatCts.Token);
                    }
                    catch (Exception ex)
                    {
                        // A scan failure is only written to the scan log; nothing is shown in the
                        // chat from here.
                        PostFixScanLog.Write($"RunPostFixScanAsync threw: {ex.Message}");
                    }
                }
                else
                {
                    AddPostFixDeclinedCard();
                }
            });
        }

        // Renders the post-restart-scan findings inline as an interactive checklist
        private void AddPostFixFindingsMessage(PostFixFindingsEvent findingsEvent)
        {
            // The event is logged in full before the agent check, so it shows up in the log even
            // when nothing is rendered.
            PostFixScanLog.Write($"AddPostFixFindingsMessage: received findings.Count={findingsEvent.Findings.Count}, partialFailures.Count={findingsEvent.PartialFailures.Count}");
            for (var i = 0; i < findingsEvent.Findings.Count; i++)
            {
                var f = findingsEvent.Findings[i];
                PostFixScanLog.Write($"AddPostFixFindingsMessage:   [{i}] checkId={f.CheckId} actionId={f.ActionId} title={f.Title}");
            }

            if (_agent == null)
            {
                return;
            }

            // Unavailability is checked before emptiness, so an unavailable event with zero
            // findings shows the unavailable card, not the clean one.
            if (findingsEvent.ScannerUnavailable)
            {
                PostFixScanLog.Write("AddPostFixFindingsMessage: rendering scanner-unavailable card");
                AddPostFixUnavailableCard();
                return;
            }

            if (findingsEvent.Findings.Count == 0)
            {
                PostFixScanLog.Write("AddPostFixFindingsMessage: rendering empty-state card");
                AddPostFixCleanCard();
                return;
            }

            PostFixScanLog.Write("AddPostFixFindingsMessage: rendering findings checklist");
            // Each finding is copied into a summary that can be stored in the session. Selected
            // holds CheckIds, so two findings with the same CheckId share one selection entry.
            var summary = new PostFixFindingsSummary();
            foreach (var finding in findingsEvent.Findings)
            {
                summary.Findings.Add(new PostFixFindingItem
                {
                    CheckId = finding.CheckId,
                    ActionId = finding.ActionId,
                    Severity = finding.Severity,
                    Title = finding.Title
                });
                // Default-checked: a fresh post-fix scan presents actionable issues already ticked and ready to act on in one click
                summary.Selected.Add(finding.CheckId);
            }

            ChatMessage? persisted = null;
            if (_sessionStore.HasSession)
            {
                // The findings are added to the session when one exists. As with the consent
                // offer, the save is not awaited.
                persisted = _sessionStore.CurrentSession.AddPostFixFindings(summary);
                _ = _sessionStore.SaveCurrentSessionAsync();
            }

            // A fresh event renders an interactive, animated checklist; persisted may be null when
            // there is no session.
            BuildPostFixFindingsCard(summary, persisted, interactive: true, animate: true);
        }
    }
}
