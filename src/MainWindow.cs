/*
 * Keeps the chat-history sidebar of a NavigationView in step with the stored chat sessions, and
 * drives the flyout for rating the open chat. Session entries are told apart from the leading
 * header entries by a string Tag that holds the session id. Full refreshes, the live entry for the
 * active chat and late backend ids all edit the same MenuItems list. They finish with
 * SyncNavSelection, which raises a suppression flag so that its own selection changes are not
 * treated as user clicks. The rating handlers share a loading flag, so that filling the flyout
 * does not submit a rating.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using QuataLix.Agent;
using QuataLix.Services;
using Windows.Foundation;

namespace QuataLix;

public sealed partial class MainWindow
{
    /// <summary>
    /// Rebuilds the session part of the sidebar from fresh summaries, keeping items whose ids
    /// survive and adding only new ones. The list edits are queued on the dispatcher, so they run
    /// after the summaries have been awaited.
    /// </summary>
    private async Task PopulateSessionListAsync()
    {
        var summaries = await BuildSessionSummariesAsync();

        DispatcherQueue.TryEnqueue(() =>
        {
            var menuItems = ChatHistoryNav.MenuItems;
            // Header items are the leading NavigationViewItems whose Tag is not a string; counting
            // stops at the first session item. Session slots start at this offset.
            int headerCount = menuItems.OfType<NavigationViewItem>()
                                       .TakeWhile(i => i.Tag is not string)
                                       .Count();

            // Index the existing session items by ID so we can update or
            // reuse them instead of dropping and recreating every chat on
            // each full refresh; only genuinely new sessions get a fresh
            // NavigationViewItem.
            var existing = menuItems.OfType<NavigationViewItem>()
                                    .Where(i => i.Tag is string)
                                    .ToDictionary(i => (string)i.Tag!);

            // Ids still wanted after this refresh; any existing item whose id is missing from this
            // set is removed below.
            var wantedIds = new HashSet<string>(summaries.Select(s => s.SessionId));

            // ToList takes a snapshot, so entries can be removed from both the menu and the
            // dictionary while looping.
            foreach (var stale in existing.Where(kv => !wantedIds.Contains(kv.Key)).ToList())
            {
                menuItems.Remove(stale.Value);
                existing.Remove(stale.Key);
            }

            for (int i = 0; i < summaries.Count; i++)
            {
                var summary = summaries[i];
                NavigationViewItem item;
                if (existing.TryGetValue(summary.SessionId, out var reused))
                {
                    UpdateSessionNavItem(reused, summary);
                    item = reused;
                }
                else
                {
                    item = CreateSessionNavItem(summary);
                }

                // Each summary ends up at headerCount + i, so the sidebar follows the order of the
                // summaries. For example, with 2 headers the third summary (i = 2) goes to index
                // 4. The item is removed first if it is already present. Math.Min clamps the
                // insert when the list has become shorter than the target index.
                int desired = headerCount + i;
                int current = menuItems.IndexOf(item);
                if (current != desired)
                {
                    if (current >= 0)
                        menuItems.RemoveAt(current);
                    menuItems.Insert(Math.Min(desired, menuItems.Count), item);
                }
            }

            SyncNavSelection();
        });
    }
    /// <summary>
    /// Puts the active chat at the top of the session list, creating an entry from the first
    /// message if none carries the current session id. It does nothing when no session exists yet.
    /// </summary>
    private void ShowActiveChatInSidebar(string message)
    {
        if (!_sessionStore.HasSession) return;

        // Persist immediately so the chat survives a crash/restart even
        // if it's never backgrounded or explicitly started from the sidebar.
        var sid = _sessionStore.CurrentSession.SessionId;
        _activeChatNavId = sid;
        // The save task is discarded, so the sidebar update does not wait for the write to finish.
        _ = _sessionStore.SaveCurrentSessionAsync();

        var menuItems = ChatHistoryNav.MenuItems;
        int headerCount = menuItems.OfType<NavigationViewItem>()
                                   .TakeWhile(i => i.Tag is not string)
                                   .Count();

        var existing = menuItems.OfType<NavigationViewItem>()
                                .FirstOrDefault(i => (i.Tag as string) == sid);

        if (existing is null)
        {
            // Build a short preview (≤ 40 chars, ≤ 6 words)
            var words = message.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // The preview is the first six words. Past 40 characters it is cut at 40 and an
            // ellipsis is added. A message with no words falls back to the localized new-chat
            // label.
            var preview = string.Join(' ', words.Take(6));
            if (preview.Length > 40) preview = preview[..40] + "…";
            if (string.IsNullOrEmpty(preview)) preview = Loc.Get("Chat_NewChat");

            existing = CreateSessionNavItem(new QuataLix.Services.SessionStoreService.SessionSummary(
                sid, preview, DateTime.UtcNow, AgentState.Reasoning, false));
        }
        else if (existing.Content is StackPanel activeStack &&
                 activeStack.Children.Count >= 2 &&
                 activeStack.Children[1] is TextBlock activeSub)
        {
            // Bump the session's date text to "Just now"
            activeSub.Text = GetRelativeDate(DateTime.UtcNow);
        }

        // The active chat always goes to the first slot after the headers, using the same
        // remove-then-insert move as the full refresh.
        int desired = headerCount;
        int current = menuItems.IndexOf(existing);
        if (current != desired)
        {
            if (current >= 0)
                menuItems.RemoveAt(current);
            menuItems.Insert(Math.Min(desired, menuItems.Count), existing);
        }

        SyncNavSelection();
    }
    /// <summary>
    /// Handles the backend reporting the id of a chat that has started. If no item has that id yet,
    /// the item for _activeChatNavId is re-tagged in place. Only when there is no such item is a
    /// new entry built from the session's original problem.
    /// </summary>
    private void OnBackendSessionStarted(string sessionId)
    {
        var menuItems = ChatHistoryNav.MenuItems;
        var sessionItems = menuItems.OfType<NavigationViewItem>()
                                    .Where(i => i.Tag is string)
                                    .ToList();

        // ShowActiveChatInSidebar returns early when no chat has started
        // yet (backend session creation runs async after the first send),
        // so the pre-refresh placeholder must be promoted here, otherwise
        // this callback creates a duplicate item instead.
        if (!sessionItems.Any(i => (string)i.Tag! == sessionId))
        {
            var placeholder = _activeChatNavId != null
                ? sessionItems.FirstOrDefault(i => (string)i.Tag! == _activeChatNavId)
                : null;
            if (placeholder != null)
                placeholder.Tag = sessionId;
            else if (_sessionStore.HasSession)
                ShowActiveChatInSidebar(_sessionStore.CurrentSession.OriginalProblem ?? "");
        }

        _activeChatNavId = sessionId;
        SyncNavSelection();
    }
    /// <summary>
    /// Renames the active chat's entry by changing the first TextBlock of its content stack. Empty
    /// titles and the case with no session are ignored.
    /// </summary>
    private void UpdateActiveChatNavTitle(string title)
    {
        if (string.IsNullOrEmpty(title) || !_sessionStore.HasSession) return;

        var menuItems = ChatHistoryNav.MenuItems;
        var activeId = _sessionStore.CurrentSession.SessionId;
        var item = menuItems.OfType<NavigationViewItem>()
                            .FirstOrDefault(i => (i.Tag as string) == activeId);

        if (item?.Content is StackPanel stack && stack.Children.Count >= 1
            && stack.Children[0] is TextBlock tb)
        {
            tb.Text = title;
        }
    }
    /// <summary>
    /// Refreshes an existing item in place. It relies on the layout built by CreateSessionNavItem:
    /// a StackPanel whose child 0 is the title and child 1 is the date. With any other content,
    /// only the icon is updated.
    /// </summary>
    private void UpdateSessionNavItem(NavigationViewItem item, QuataLix.Services.SessionStoreService.SessionSummary summary)
    {
        if (item.Icon is FontIcon existingIcon)
            ApplySessionStatusIcon(existingIcon, summary.IsEnded);

        if (item.Content is not StackPanel stack || stack.Children.Count < 2)
            return;

        if (stack.Children[0] is TextBlock title)
            title.Text = summary.ProblemPreview;
        if (stack.Children[1] is TextBlock date)
            date.Text = GetRelativeDate(summary.LastActivity);
    }
    private void ApplySessionStatusIcon(FontIcon icon, bool isEnded)
    {
        // Both states use the same glyph and differ only in brush, opacity (0.5 when ended) and
        // tooltip.
        icon.Glyph = "\uE8BD";
        icon.Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources[isEnded
            ? "TextFillColorSecondaryBrush"
            : "TextFillColorPrimaryBrush"];
        icon.Opacity = isEnded ? 0.5 : 1.0;
        ToolTipService.SetToolTip(icon, Loc.Get(isEnded ? "ChatHistory_StatusEnded" : "ChatHistory_StatusActive"));
    }
    private NavigationViewItem CreateSessionNavItem(QuataLix.Services.SessionStoreService.SessionSummary summary)
    {
        // The string Tag is what marks this item as a session entry rather than a header, for
        // every lookup in this class.
        var navItem = new NavigationViewItem { Tag = summary.SessionId };

        // Icon — ended sessions are dimmed
        var statusIcon = new FontIcon
        {
            FontFamily = (FontFamily)Application.Current.Resources["SymbolThemeFontFamily"],
            FontSize   = 14,
        };
        ApplySessionStatusIcon(statusIcon, summary.IsEnded);
        navItem.Icon = statusIcon;

        var topStack = new StackPanel { Spacing = 2 };
        topStack.Children.Add(new TextBlock
        {
            Text         = summary.ProblemPreview,
            FontSize     = 13,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground   = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["TextFillColorPrimaryBrush"],
        });
        topStack.Children.Add(new TextBlock
        {
            Text       = GetRelativeDate(summary.LastActivity),
            FontSize   = 11,
            Opacity    = 0.6,
            Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
        });
        navItem.Content = topStack;

        // Context menu: red delete item
        var deleteItem = new MenuFlyoutItem { Text = Loc.Get("Chat_DeleteMenuItem") };
        deleteItem.Icon = new FontIcon
        {
            Glyph      = "\uE74D",   // Delete
            Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["LannetecErrorForegroundBrush"],
        };
        deleteItem.Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["LannetecErrorForegroundBrush"];
        // The id and preview are copied when the item is created. The delete confirmation
        // therefore shows the preview from creation time, even if the title was later changed by
        // UpdateActiveChatNavTitle.
        var capturedId      = summary.SessionId;
        var capturedPreview = summary.ProblemPreview;
        deleteItem.Click += async (s, e) => await ConfirmDeleteSessionAsync(capturedId, capturedPreview);

        navItem.ContextFlyout = new MenuFlyout { Items = { deleteItem } };
        return navItem;
    }
    /// <summary>
    /// Opens the chat the user clicked. Selections caused by SyncNavSelection, header items and the
    /// already-open chat are ignored.
    /// </summary>
    private async void OnChatHistoryNavSelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
    {
        // Selections made by SyncNavSelection are not the user's; the header items have no
        // session id.
        if (_suppressNavSelectionChanged || args.SelectedItem is not NavigationViewItem { Tag: string sessionId })
            return;
        if (_sessionStore.HasSession && _sessionStore.CurrentSession.SessionId == sessionId)
            return;
        // If a task is running and the user declines to stop it, the highlight is moved back to
        // the open chat and nothing is loaded.
        if (IsTaskActive && !await ConfirmStopTaskAsync(Loc.Get("Dialog_OpeningPastChat")))
        {
            SyncNavSelection();
            return;
        }
        // The running task is aborted and settings are closed before the chosen session is loaded.
        AbortActiveTaskForTransition();
        if (_isSettingsOpen)
            CloseSettingsPage();
        await OpenSessionFromHistoryAsync(sessionId);
    }

    // Once the navigation view has its parts, the open chat is shown selected.
    private void OnChatHistoryNavLoaded(object sender, RoutedEventArgs e) => SyncNavSelection();

    /// <summary>
    /// Opens a past chat: loads it (reconciled with the backend's history; loading makes it the
    /// current session), redraws it and resumes the agent on it. A chat that is gone (or can't be
    /// had) gives way to a fresh chat, and the list is refreshed.
    /// </summary>
    private async Task OpenSessionFromHistoryAsync(string sessionId)
    {
        var session = await LoadOrFetchSessionAsync(sessionId);
        if (session == null)
        {
            // When the chosen chat cannot be loaded, the app starts a fresh chat instead, unlocks
            // input and rebuilds the list so that the missing entry disappears.
            await AnimateNewChatTransition();
            if (_agent != null)
                await _agent.StartNewSessionAsync(null, false, "past-chat-gone");
            ApplyChatEndedLock(false);
            await PopulateSessionListAsync();
            SyncNavSelection();
            return;
        }
        // The nav id is set before the transition, so the sidebar code treats this chat as active
        // while it is being rendered and resumed.
        _activeChatNavId = session.SessionId;
        await AnimateNewChatTransition();
        RenderSessionMessages(session);
        if (_agent != null)
            await _agent.ResumeSessionAsync(session);
        ApplyChatEndedLock(session.IsEnded);
        SyncNavSelection();
    }

    /// <summary>
    /// Formats a UTC timestamp as a relative date string:
    /// "Just now", "3m ago", "2h ago", "3d ago", or a short date.
    /// </summary>
    private static string GetRelativeDate(DateTime utcTime)
    {
        // A timestamp in the future gives a negative diff and so reads as "Just now". Values are
        // truncated, not rounded. For example, a diff of 90 minutes fails the minutes test, has
        // TotalHours 1.5 and shows 1 hour. Seven days or more switch to the culture's month-day
        // pattern in local time.
        var diff = DateTime.UtcNow - utcTime;
        var culture = LocalizationService.Instance.UiCulture();

        if (diff.TotalMinutes < 1)  return Loc.Get("ChatHistory_JustNow");
        if (diff.TotalMinutes < 60) return string.Format(culture, Loc.Get("ChatHistory_MinutesAgoFormat"), (int)diff.TotalMinutes);
        if (diff.TotalHours   < 24) return string.Format(culture, Loc.Get("ChatHistory_HoursAgoFormat"), (int)diff.TotalHours);
        if (diff.TotalDays    < 7)  return string.Format(culture, Loc.Get("ChatHistory_DaysAgoFormat"), (int)diff.TotalDays);
        return utcTime.ToLocalTime().ToString(culture.DateTimeFormat.MonthDayPattern, culture);
    }
    /// <summary>
    /// Marks the item that matches the current state: the settings entry if settings are open,
    /// otherwise the item with the current session id, otherwise nothing. The flag stays raised for
    /// the whole method and is lowered in finally, so every early return also resets it.
    /// </summary>
    private void SyncNavSelection()
    {
        _suppressNavSelectionChanged = true;
        try
        {
            if (_isSettingsOpen)
            {
                ChatHistoryNav.SelectedItem = SettingsNavItem;
                return;
            }

            if (!_sessionStore.HasSession)
            {
                ClearNavViewSelection();
                return;
            }

            var currentId = _sessionStore.CurrentSession.SessionId;
            foreach (var item in ChatHistoryNav.MenuItems.OfType<NavigationViewItem>())
            {
                if (item.Tag is string id && id == currentId)
                {
                    ChatHistoryNav.SelectedItem = item;
                    return;
                }
            }

            ClearNavViewSelection();
        }
        finally
        {
            _suppressNavSelectionChanged = false;
        }
    }
    /// <summary>
    /// Selection is routed through a temporary untagged item and then set to null. The temporary
    /// item is removed afterwards, so MenuItems ends up as it was.
    /// </summary>
    private void ClearNavViewSelection()
    {
        var placeholder = new NavigationViewItem();
        ChatHistoryNav.MenuItems.Add(placeholder);
        ChatHistoryNav.SelectedItem = placeholder;
        ChatHistoryNav.SelectedItem = null;
        ChatHistoryNav.MenuItems.Remove(placeholder);
    }
    /// <summary>
    /// Draws attention to the rating button only when the open chat can be rated and no feedback
    /// has been submitted for it yet.
    /// </summary>
    private void OfferChatRatingPrompt()
    {
        var session = _sessionStore.HasSession ? _sessionStore.CurrentSession : null;
        if (session is null || !CanRateSession(session) || session.FeedbackSubmitted)
            return;

        Motion.Pulse(RateChatHubButton, 1.12f);
    }
    private void OnRateChatFlyoutOpening(object? sender, object e)
    {
        var session = _sessionStore.HasSession ? _sessionStore.CurrentSession : null;

        // While the stars are being filled in, _rateFlyoutLoading stays true, so
        // OnRateFlyoutStarsChanged skips the change. A missing or out-of-range score is shown as
        // -1, which that handler also ignores because it is below 1.
        _rateFlyoutLoading = true;
        RateFlyoutStars.Value       = session?.FeedbackScore is >= 1 and <= 5 ? session.FeedbackScore.Value : -1;
        _rateFlyoutLoading          = false;

        bool tokenLimited = session != null && _feedbackLimitedSessions.Contains(session.SessionId);
        RateFlyoutStars.IsReadOnly = tokenLimited;
        // The limit text is always assigned; only its visibility depends on whether this session
        // hit the feedback limit.
        RateFlyoutStatusText.Text  = Loc.Get("Feedback_LimitReached");
        RateFlyoutStatusText.Visibility = tokenLimited ? Visibility.Visible : Visibility.Collapsed;
        RateFlyoutSavedInline.Visibility = Visibility.Collapsed;
        RateFlyoutSavedInline.Opacity = 0;
        RateFlyoutCommentsBox.Text  = session?.FeedbackText ?? string.Empty;
        RateFlyoutSendButton.IsEnabled = false;
        RateFlyoutReviewedText.Visibility = session?.FeedbackReviewed == true ? Visibility.Visible : Visibility.Collapsed;

        PopulateRateFlyoutHistory(session);
    }
    /// <summary>
    /// Lists earlier feedback for the session, newest first, and leaves out the last entry. With 0
    /// or 1 entries the section is hidden. With 3 entries, rows are built for indexes 1 and then 0.
    /// </summary>
    private void PopulateRateFlyoutHistory(AgentSession? session)
    {
        RateFlyoutHistoryPanel.Children.Clear();

        var history = session?.FeedbackHistory;
        if (history is null || history.Count <= 1)
        {
            RateFlyoutHistorySection.Visibility = Visibility.Collapsed;
            return;
        }

        RateFlyoutHistorySection.Visibility = Visibility.Visible;

        for (int i = history.Count - 2; i >= 0; i--)
        {
            var fb = history[i];
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };

            // A valid score is drawn as score copies of one glyph followed by 5 − score copies of
            // another. For example, score 3 gives 3 + 2 glyphs. Any other score gets a single icon
            // instead.
            if (fb.Score is >= 1 and <= 5)
            {
                row.Children.Add(new TextBlock
                {
                    Text = new string((char)0xE735, fb.Score.Value) + new string((char)0xE734, 5 - fb.Score.Value),
                    FontFamily = (Microsoft.UI.Xaml.Media.FontFamily)Application.Current.Resources["SymbolThemeFontFamily"],
                    FontSize = 11,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
                });
            }
            else
            {
                var commentIcon = new FontIcon
                {
                    Glyph = "\uE70F",
                    FontSize = 11,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
                };
                row.Children.Add(commentIcon);
            }

            row.Children.Add(new TextBlock
            {
                Text = fb.CreatedAt.ToLocalTime().ToString("d"),
                FontSize = 11,
                Opacity = 0.7,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
            });

            if (fb.Reviewed)
            {
                row.Children.Add(new TextBlock
                {
                    Text = "✓ " + Loc.Get("Feedback_ReadByTeam"),
                    FontSize = 11,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = (Brush)Application.Current.Resources["LannetecAccentTextBrush"],
                });
            }

            // The text of an entry is shown only as a tooltip on its row.
            if (!string.IsNullOrEmpty(fb.Text))
                ToolTipService.SetToolTip(row, fb.Text);

            RateFlyoutHistoryPanel.Children.Add(row);
        }
    }
    /// <summary>
    /// Submits a star rating as soon as it changes, unless the flyout is still loading or the value
    /// is below 1.
    /// </summary>
    private async void OnRateFlyoutStarsChanged(RatingControl sender, object args)
    {
        if (_rateFlyoutLoading || sender.Value < 1) return;

        var session = _sessionStore.HasSession ? _sessionStore.CurrentSession : null;
        if (session is null || !CanRateSession(session)) return;

        // The control's value is rounded to a whole score. A score equal to the one already saved
        // under an existing feedback id is not sent again.
        int score = (int)Math.Round(sender.Value);
        if (session.FeedbackId != null && session.FeedbackScore == score)
            return;

        RateFlyoutReviewedText.Visibility = Visibility.Collapsed;
        var status = await SubmitChatRatingAsync(score);
        // When the limit is reached, the stars are locked and the limit message is shown. Any
        // other non-null status shows the saved confirmation. A null status leaves the flyout
        // unchanged.
        if (status == LannetecApiService.FeedbackApiStatus.LimitReached)
        {
            RateFlyoutSavedInline.Visibility = Visibility.Collapsed;
            RateFlyoutStars.IsReadOnly = true;
            RateFlyoutStatusText.Text = Loc.Get("Feedback_LimitReached");
            RateFlyoutStatusText.Visibility = Visibility.Visible;
        }
        else if (status is not null)
        {
            RateFlyoutSavedInline.Text        = "\u2713 " + Loc.Get("Feedback_RatingSaved");
            RateFlyoutSavedInline.Visibility   = Visibility.Visible;
            Motion.FadeIn(RateFlyoutSavedInline, ms: 260, delayMs: 0);
        }
    }
    /// <summary>
    /// Comments made only of whitespace keep the send button disabled.
    /// </summary>
    private void OnRateFlyoutCommentsChanged(object sender, TextChangedEventArgs e)
        => RateFlyoutSendButton.IsEnabled = !string.IsNullOrWhiteSpace(RateFlyoutCommentsBox.Text);
}
