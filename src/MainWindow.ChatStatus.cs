using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Windows.ApplicationModel.Resources;
using Windows.Graphics;
using Windows.Storage.Streams;
using Windows.UI;
using WinRT.Interop;
using QuataLix.Agent;
using QuataLix.Controls;
using QuataLix.Services;

namespace QuataLix;

public sealed partial class MainWindow
{
    /// <summary>
    /// Cross-fades the status subtext and its reminder line. The incoming line starts 180ms in,
    /// while the outgoing 200ms fade still has 20ms to run, so the swap overlaps briefly and ends
    /// at 400ms.
    /// </summary>
    private void AnimateProgressStatusFlip(
        TextBlock outText,
        TranslateTransform outTranslate,
        TextBlock inText,
        TranslateTransform inTranslate,
        bool reminderBecomesVisible)
    {
        TextBlock fadeOutText;
        TranslateTransform fadeOutTranslate;
        TextBlock fadeInText;
        TranslateTransform fadeInTranslate;

        // The caller always passes the subtext as "out" and the reminder as "in". The flag chooses
        // the direction, so when the reminder is being hidden the roles swap and the reminder
        // fades out.
        if (reminderBecomesVisible)
        {
            fadeOutText = outText;
            fadeOutTranslate = outTranslate;
            fadeInText = inText;
            fadeInTranslate = inTranslate;
        }
        else
        {
            fadeOutText = inText;
            fadeOutTranslate = inTranslate;
            fadeInText = outText;
            fadeInTranslate = outTranslate;
        }

        var storyboard = new Storyboard();

        var fadeOutOpacity = new DoubleAnimation
        {
            To = 0,
            Duration = TimeSpan.FromMilliseconds(200),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
        };
        Storyboard.SetTarget(fadeOutOpacity, fadeOutText);
        Storyboard.SetTargetProperty(fadeOutOpacity, "Opacity");

        var fadeOutSlide = new DoubleAnimation
        {
            To = -12,
            Duration = TimeSpan.FromMilliseconds(200),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
        };
        Storyboard.SetTarget(fadeOutSlide, fadeOutTranslate);
        Storyboard.SetTargetProperty(fadeOutSlide, "Y");

        // The fade-in animations set only To, so the start values must be placed before Begin.
        // Without this the incoming text would animate from wherever it last stopped.
        fadeInTranslate.Y = 18;
        fadeInText.Opacity = 0;

        var fadeInOpacity = new DoubleAnimation
        {
            To = 0.7,
            BeginTime = TimeSpan.FromMilliseconds(180),
            Duration = TimeSpan.FromMilliseconds(220),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        Storyboard.SetTarget(fadeInOpacity, fadeInText);
        Storyboard.SetTargetProperty(fadeInOpacity, "Opacity");

        var fadeInSlide = new DoubleAnimation
        {
            To = 0,
            BeginTime = TimeSpan.FromMilliseconds(180),
            Duration = TimeSpan.FromMilliseconds(220),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        Storyboard.SetTarget(fadeInSlide, fadeInTranslate);
        Storyboard.SetTargetProperty(fadeInSlide, "Y");

        // A new storyboard is built for every flip. Nothing here stops an earlier one still
        // running on the same targets.
        storyboard.Children.Add(fadeOutOpacity);
        storyboard.Children.Add(fadeOutSlide);
        storyboard.Children.Add(fadeInOpacity);
        storyboard.Children.Add(fadeInSlide);
        _statusFlipStoryboard = storyboard;
        storyboard.Begin();
    }

    private void StopLongRunningTimer()
    {
        // Nulling after Stop lets callers test the field to learn whether a timer is still live.
        _longRunningTimer?.Stop();
        _longRunningTimer = null;
        // The last flip holds its end values until stopped; the callers then reset the lines.
        _statusFlipStoryboard?.Stop();
    }

    private void ResetChatProgressUI()
    {
        StopLongRunningTimer();
        _actionRunning = false;
        ClearComposerProgress();
        StopComposerGlow();
        // Drop any stale handle to the in-chat "Running" pill from the just-
        // finished action — otherwise its log would bleed into the next one.
        _currentActionPill = null;
        _currentActionPillText = null;
        _currentActionPillName = null;
        _currentActionPillAttempt = 0;
        SetChatHeader(
            Services.Loc.Get("Chat_StatusWaiting"),
            Services.Loc.Get("Chat_SubtextWaiting"));
        // These are the same resting values UpdateChatStatusUI applies: subtext shown at Y 0,
        // reminder hidden and parked 18px below. That 18px matches where the flip's fade-in
        // starts.
        ChatStatusSubtext.Opacity = 1;
        ChatStatusSubtextTranslate.Y = 0;
        ChatStatusSubtextReminder.Opacity = 0;
        ChatStatusSubtextReminderTranslate.Y = 18;
    }

    private void SetChatHeader(string status, string subtext)
    {
        _chatStatusLine = status;
        _chatStatusSubline = subtext;
        ApplyChatHeader();
    }

    // Renders the status line, plus (when a session exists) its generated
    // title — restored after every agent state change so the two never fight
    // over the header.
    private void ApplyChatHeader()
    {
        // With a session title, the title takes the main line and the status moves into the
        // subtext, joined with " · ". An empty subline leaves the status on its own.
        string? title = _agent?.Session?.Title;
        if (string.IsNullOrWhiteSpace(title))
        {
            ChatStatusText.Text = _chatStatusLine;
            ChatStatusSubtext.Text = _chatStatusSubline;
            return;
        }

        ChatStatusText.Text = title;
        ChatStatusSubtext.Text = string.IsNullOrEmpty(_chatStatusSubline)
            ? _chatStatusLine
            : _chatStatusLine + " · " + _chatStatusSubline;
    }

    // The input stays usable (text can be drafted) while the agent works,
    // but is visibly dimmed so a user can tell it isn't taking sends.
    private void ApplyChatInputBusyLook(bool busy)
    {
        // After the chat has ended or while a card is open, those states own the input, so busy
        // changes must not touch it.
        if (_chatEnded || _cuCard != null)
            return;

        ChatInputTextBox.IsReadOnly = busy;

        UpdateMicAvailability();

        // Each transition bumps the generation, and the delayed restore below
        // only applies if no newer transition has happened in the meantime,
        // so a fast busy→idle→busy can't let a stale restore overwrite the
        // newer state.
        int generation = ++_chatInputBusyGeneration;

        if (busy)
        {
            // Entering busy shrinks/dims the box immediately — no delay.
            SetChatInputReplyingVisual(true);
            return;
        }

        // Back to idle: wait a short moment before the box un-shrinks, in
        // case the agent turns busy again right away.
        _ = ClearChatInputReplyingVisualAsync(generation);
    }

    private async Task ClearChatInputReplyingVisualAsync(int generation)
    {
        // The delay gives a quick busy→idle→busy sequence a chance to bump the generation. The
        // ended/card checks run again because either can change during the wait.
        await Task.Delay(ChatInputBusyClearDelayMs);
        if (generation != _chatInputBusyGeneration)
            return;

        if (_chatEnded || _cuCard != null)
            return;

        SetChatInputReplyingVisual(false);
    }

    private void SetChatInputReplyingVisual(bool replying)
    {
        ChatInputTextBox.Opacity = replying ? ChatInputBusyOpacity : 1.0;
        ChatInputTextBox.PlaceholderText = Services.Loc.Get(replying
            ? "Chat_InputPlaceholder_Replying"
            : "Chat_InputPlaceholder");

        // Skips the width animation when the shrunk state hasn't changed. Restarting it would jump
        // the card from its current width on every repeated call.
        if (_composerShrunk == replying)
            return;
        _composerShrunk = replying;
        ApplyComposerWidth(animate: true);
    }

    /// <summary>
    /// Quick-reply mode shows the composer at full width and opacity, ready to type; otherwise it
    /// follows the turn: dimmed while a task is active.
    /// </summary>
    private void UpdateComposerMode() => SetChatInputReplyingVisual(!_quickReplyMode && IsTaskActive);

    // The composer card's full, uncompressed width: the chat panel's width
    // minus 16px of padding on each side. The compressed width is derived
    // from it.
    private double ComposerFullWidth => Math.Max(0, ChatPanel.ActualWidth - 32);

    private void ApplyComposerWidth(bool animate)
    {
        double full = ComposerFullWidth;
        // No measured width yet, so there is nothing to size against. The next call with a real
        // width applies the state.
        if (full <= 0)
            return;

        // The shrunk width never drops below a fixed minimum (capped at the
        // full width), so the effect reads the same in small and large windows.
        double target = _composerShrunk
            ? Math.Max(Math.Min(full, ComposerShrunkMinWidth), full * ComposerShrunkWidthFactor)
            : full;

        // Measure BEFORE touching the explicit width, so the animation starts
        // from what is on screen.
        double current = ChatComposerCard.ActualWidth > 0
            ? ChatComposerCard.ActualWidth
            : target;

        // Drop any in-flight width animation; the new one starts from the
        // current width.
        _composerWidthAnim?.Stop();
        _composerWidthAnim = null;

        // The explicit Width only takes effect with a non-Stretch alignment, so the card is
        // centred with zero side margins while it is sized by hand.
        ChatComposerCard.HorizontalAlignment = HorizontalAlignment.Center;
        ChatComposerCard.Margin = new Thickness(0, 16, 0, 16);

        // A change under half a pixel isn't worth animating; the width is set directly instead.
        if (!animate || Math.Abs(current - target) < 0.5)
        {
            ChatComposerCard.Width = target;
            if (!_composerShrunk)
                ReleaseComposerWidth();
            return;
        }

        // A rubber-band spring eases the width change; once back at full width
        // the card is handed back to the layout system.
        _composerWidthAnim = Motion.AnimateWidthRubberBand(
            ChatComposerCard,
            current,
            target,
            ComposerWidthOvershootPx,
            ComposerWidthAnimationMs,
            () =>
            {
                // The shrunk flag is read again when the animation completes. If the box went busy
                // during the spring, the card keeps its explicit shrunk width instead of being
                // released.
                if (!_composerShrunk)
                    ReleaseComposerWidth();
            });
    }

    // Hands the card's width back to Stretch — full width again. Width is
    // NaN, the unset sentinel; everything else squeezes through explicit
    // Width and this puts it back in one place.
    private void ReleaseComposerWidth()
    {
        _composerWidthAnim = null;
        ChatComposerCard.Width = double.NaN;
        ChatComposerCard.HorizontalAlignment = HorizontalAlignment.Stretch;
        ChatComposerCard.Margin = new Thickness(16, 16, 16, 16);
    }

    private void UpdateChatStatusUI(AgentState state)
    {
        PostFixScanLog.Write($"UpdateChatStatusUI: state={state}");
        // AgentState values not listed fall back to an unlocalised "Ready" with an empty subtext.
        var (statusText, subtext, color) = state switch
        {
            AgentState.Idle => (Loc.Get("Chat_StatusIdle"), Loc.Get("Chat_SubtextIdle"), "#10B981"),
            AgentState.Observing => (Loc.Get("Chat_StatusObserving"), Loc.Get("Chat_SubtextObserving"), "#3B82F6"),
            AgentState.Reasoning => (Loc.Get("Chat_StatusReasoning"), Loc.Get("Chat_SubtextReasoning"), "#34D399"),
            AgentState.Executing => (Loc.Get("Chat_StatusExecuting"), Loc.Get("Chat_SubtextExecuting"), "#F59E0B"),
            AgentState.Verifying => (Loc.Get("Chat_StatusVerifying"), Loc.Get("Chat_SubtextVerifying"), "#3B82F6"),
            AgentState.WaitingForUser => (Loc.Get("Chat_StatusWaiting"), Loc.Get("Chat_SubtextWaiting"), "#10B981"),
            AgentState.Complete => (Loc.Get("Chat_StatusComplete"), Loc.Get("Chat_SubtextComplete"), "#10B981"),
            AgentState.Error => (Loc.Get("Chat_StatusError"), Loc.Get("Chat_SubtextError"), "#EF4444"),
            _ => ("Ready", "", "#10B981")
        };

        SetChatHeader(statusText, subtext);

        // Forcibly reset animation state & texts on EVERY status transition
        // so a reminder never remains visible; the last flip would hold its values over these.
        _statusFlipStoryboard?.Stop();
        ChatStatusSubtext.Opacity = 1;
        ChatStatusSubtextTranslate.Y = 0;
        ChatStatusSubtextReminder.Opacity = 0;
        ChatStatusSubtextReminderTranslate.Y = 18;

        // If the colour string fails to parse, the indicator keeps its previous colour.
        if (TryParseColor(color, out var parsedColor))
        {
            ChatStatusIndicator.CoreColor = parsedColor;
        }

        // The input reads as "busy" through the whole agent lifecycle,
        // not just the single Observing tick — no Send flickering in and
        // out of view between back-to-back model calls.
        _isChatProcessing = state is AgentState.Observing
            or AgentState.Reasoning or AgentState.Executing or AgentState.Verifying;
        ApplyChatInputBusyLook(_isChatProcessing);

        if (!_chatEnded)
        {
            // Send button stays clickable while busy — it becomes the Stop
            // button instead of going grey.
            ChatSendButton.IsEnabled = true;

            // Send button shows Stop while the agent is working or a card
            // is open, and Send otherwise.
            bool replying = _isChatProcessing || _cuCard != null;
            // The Stop/Send icon, accessible name, background and foreground are switched
            // together. Changing one without the others leaves the button's look and name
            // disagreeing.
            Motion.SwapIcon(SendIcon, replying ? "\uE71A" : "\uE724");
            AutomationProperties.SetName(ChatSendButton, Loc.Get(replying
                ? "Chat_StopButtonAccessibleName"
                : "Chat_SendButtonAccessibleName"));
            ChatSendButton.Background = (Brush)Application.Current.Resources[replying ? "LannetecDangerBrush" : "LannetecGradientBrush"];
            SendIcon.Foreground = replying
                ? new SolidColorBrush(Colors.White)
                : (Brush)Application.Current.Resources["LannetecOnAccentBrush"];
        }

        UpdateStatusAnimations(state);
    }

    private void UpdateStatusAnimations(AgentState state)
    {
        // The same four states as _isChatProcessing. Any other state removes the processing
        // indicator and shows a single dot.
        bool isProcessing = state is AgentState.Observing or AgentState.Reasoning or AgentState.Executing or AgentState.Verifying;

        // Update the indicator's 3-dot animation based on active processing state.
        ChatStatusIndicator.DotCount = isProcessing ? 3 : 1;

        if (!isProcessing)
        {
            RemoveChatProcessingIndicator();
        }
    }

    private void AddChatMessage(string content, bool isUser)
    {
        // An agent reply retires the in-flight processing indicator first.
        if (!isUser)
        {
            RemoveChatProcessingIndicator();
        }

        // Only a real user message marks the conversation as engaged.
        if (isUser)
            MarkConversationEngaged("user-message");

        var bubble = CreateChatBubble(content, isUser);
        ChatMessagesPanel.Children.Add(bubble);
        ScrollChatToBottom();
    }

    // Adds a bubble to the stream AND persists it onto the session, so the
    // reply survives a restore.
    private void AddPersistedAgentReply(string content)
    {
        if (_sessionStore.HasSession)
        {
            // The save is started but not awaited, so the bubble appears without waiting for it.
            // Without a session the reply is shown only, not persisted.
            _sessionStore.CurrentSession!.AddAgentMessage(content);
            _sessionStore.SaveCurrentSessionAsync();
        }

        AddChatMessage(content, isUser: false);
    }

    // ── Chat copy: right-click menu + Ctrl+C ───────────────────────────

    // Shared flyout for the chat scroll area. Whether "Copy" applies depends
    // on the live RichTextBlock selection, so it is re-evaluated on Opening.
    private MenuFlyout BuildChatContextMenu()
    {
        var copyItem = new MenuFlyoutItem
        {
            Text = Loc.Get("ChatMenu_Copy"),
            Icon = new FontIcon { Glyph = "\uE8C8" } // Copy
        };
        copyItem.Click += OnChatCopySelectionClick;

        var copyAllItem = new MenuFlyoutItem
        {
            Text = Loc.Get("ChatMenu_CopyAll"),
            Icon = new FontIcon { Glyph = "\uF413" }
        };
        copyAllItem.Click += OnChatCopyAllClick;

        var flyout = new MenuFlyout { Items = { copyItem, copyAllItem } };

        // Re-evaluated on every opening, because the selection can change between openings of the
        // shared flyout.
        flyout.Opening += (_, _) =>
        {
            copyItem.IsEnabled = !string.IsNullOrEmpty(GetSelectedChatText());
        };

        return flyout;
    }

    private void OnChatCopySelectionClick(object? sender, RoutedEventArgs e)
    {
        string selected = GetSelectedChatText();
        // Nothing is put on the clipboard when no bubble has a selection, so the user's existing
        // clipboard content is kept.
        if (string.IsNullOrEmpty(selected))
            return;
        var pkg = new Windows.ApplicationModel.DataTransfer.DataPackage();
        pkg.SetText(selected);
        Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(pkg);
    }

    private void OnChatCopyAllClick(object? sender, RoutedEventArgs e)
    {
        CopyTranscriptToClipboard();
    }

    private void CopyTranscriptToClipboard()
    {
        string text = BuildChatTranscript();
        // An empty chat leaves the clipboard untouched, as with an empty selection.
        if (string.IsNullOrEmpty(text))
            return;
        var pkg = new Windows.ApplicationModel.DataTransfer.DataPackage();
        pkg.SetText(text);
        Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(pkg);
    }

    /// <summary>
    /// Keeps selection exclusive across the per-bubble RichTextBlocks:
    /// when one fires SelectionChanged with a real selection, walk every
    /// other bubble and clear it. Reentrancy guard prevents the clear from
    /// triggering a ping-pong loop.
    /// </summary>
    private void OnChatBubbleSelectionChanged(object? sender, RoutedEventArgs e)
    {
        if (_suppressChatSelectionSync) return;
        if (sender is not RichTextBlock rtb) return;
        // Events that clear or empty a selection are ignored, so only a new, real selection clears
        // the other bubbles.
        if (string.IsNullOrEmpty(rtb.SelectedText)) return;

        _suppressChatSelectionSync = true;
        try
        {
            foreach (var other in EnumerateChatRichTextBlocks())
            {
                if (ReferenceEquals(other, rtb)) continue;
                if (!string.IsNullOrEmpty(other.SelectedText))
                {
                    // Collapsing the selection to ContentStart clears it. That clear raises
                    // SelectionChanged on the other block, which the flag above swallows.
                    other.Select(other.ContentStart, other.ContentStart);
                }
            }
        }
        finally
        {
            _suppressChatSelectionSync = false;
        }
    }

    /// <summary>
    /// Selections are joined in panel order with single newlines. Normally at most one bubble holds
    /// a selection because of the sync handler.
    /// </summary>
    private string GetSelectedChatText()
    {
        var sb = new StringBuilder();
        foreach (var rtb in EnumerateChatRichTextBlocks())
        {
            if (string.IsNullOrEmpty(rtb.SelectedText)) continue;
            if (sb.Length > 0) sb.Append('\n');
            sb.Append(rtb.SelectedText);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Bubbles are separated by a blank line. Children with no text, such as empty containers, are
    /// skipped, and trailing whitespace is trimmed per bubble.
    /// </summary>
    private string BuildChatTranscript()
    {
        var sb = new StringBuilder();
        foreach (var child in ChatMessagesPanel.Children)
        {
            string text = ExtractText(child);
            if (string.IsNullOrWhiteSpace(text)) continue;
            if (sb.Length > 0) sb.Append("\n\n");
            sb.Append(text.TrimEnd());
        }
        return sb.ToString();
    }

    /// <summary>
    /// This finds only RichTextBlocks already in the visual tree, so bubbles that have not been
    /// rendered yet are not included.
    /// </summary>
    private IEnumerable<RichTextBlock> EnumerateChatRichTextBlocks()
    {
        foreach (var child in ChatMessagesPanel.Children)
        {
            foreach (var rtb in FindDescendants<RichTextBlock>(child))
                yield return rtb;
        }
    }

    private static string ExtractText(DependencyObject? root)
    {
        if (root is null) return string.Empty;
        var sb = new StringBuilder();

        // All RichTextBlock text comes first and plain TextBlocks after. Within one child the
        // output follows that grouping, not the on-screen order.
        foreach (var rtb in FindDescendants<RichTextBlock>(root))
        {
            string text = GetRichTextBlockText(rtb);
            if (string.IsNullOrWhiteSpace(text)) continue;
            if (sb.Length > 0) sb.Append('\n');
            sb.Append(text);
        }

        // Non-RTB TextBlocks (suggestion chips, gating banners, etc.).
        foreach (var tb in FindDescendants<TextBlock>(root))
        {
            if (string.IsNullOrWhiteSpace(tb.Text)) continue;
            if (sb.Length > 0) sb.Append('\n');
            sb.Append(tb.Text);
        }

        return sb.ToString();
    }

    private static string GetRichTextBlockText(RichTextBlock rtb)
    {
        var sb = new StringBuilder();
        foreach (var block in rtb.Blocks)
        {
            // Only Paragraph blocks produce text. Any other block type is skipped, and paragraphs
            // are separated by single newlines.
            if (block is Paragraph p)
            {
                if (sb.Length > 0) sb.Append('\n');
                AppendInlines(p.Inlines, sb);
            }
        }
        return sb.ToString();
    }

    private static void AppendInlines(InlineCollection inlines, StringBuilder sb)
    {
        foreach (var inline in inlines)
        {
            // Hyperlink is itself a Span, so both cases recurse into child inlines the same way.
            // Other inline kinds, such as embedded UI containers, add no text.
            switch (inline)
            {
                case Run r:
                    sb.Append(r.Text);
                    break;
                case Hyperlink h:
                    AppendInlines(h.Inlines, sb);
                    break;
                case Span s:
                    AppendInlines(s.Inlines, sb);
                    break;
                case LineBreak:
                    sb.Append('\n');
                    break;
            }
        }
    }

    private static IEnumerable<T> FindDescendants<T>(DependencyObject? root) where T : DependencyObject
    {
        // A depth-first, pre-order walk. Children of a match are searched as well, so nested
        // matches are returned after their parent.
        if (root is null) yield break;
        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is T match) yield return match;
            foreach (var nested in FindDescendants<T>(child))
                yield return nested;
        }
    }

    // --- WRAP PANEL SUGGESTION CHIPS GENERATOR ---
    private void AddSuggestionChips()
    {
        string[] suggestionKeys = new[]
        {
            "Suggestion_SlowPC",
            "Suggestion_NoSound",
            "Suggestion_WindowsUpdate",
            "Suggestion_BlueScreen",
            "Suggestion_NoPrinter"
        };

        var container = new WrapPanel
        {
            HorizontalSpacing = 8,
            VerticalSpacing = 8,
            Margin = new Thickness(0, 8, 0, 4)
        };

        for (int i = 0; i < suggestionKeys.Length; i++)
        {
            string label = Loc.Get(suggestionKeys[i]);
            var button = new Button
            {
                Content = label,
                Style = (Style)Application.Current.Resources["SuggestionChipButtonStyle"],
                Margin = new Thickness(0),
                Shadow = new ThemeShadow(),
                Translation = new System.Numerics.Vector3(0, 0, 8)
            };

            // Tactile hover/press scale; 0.97 keeps the pressed content
            // inside the resting box.
            Motion.AttachInteractiveScale(button, 1.06f, 0.97f);

            // This is a per-iteration copy, so each handler sends its own chip's label.
            string capturedLabel = label;
            button.Click += async (s, e) =>
            {
                // The click fades out the whole container, not just the pressed chip, so every
                // suggestion disappears once one is chosen.
                Motion.FadeOutCollapse(container, 200);

                AddChatMessage(capturedLabel, isUser: true);
                await ProcessAgentResponseAsync(capturedLabel, true, null);
            };

            // Initial entry pop-in — stagger by 60ms for a smooth staggered wave effect
            Motion.PopIn(button, 60 * i, 0.85);
            container.Children.Add(button);
        }

        ChatMessagesPanel.Children.Add(container);
        // The field keeps the newest container only; an earlier one is no longer referenced here
        // if this runs again.
        _suggestionChipsContainer = container;
        ScrollChatToBottom();
    }
}
