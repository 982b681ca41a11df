/*
 * Renders the post-fix scan results in the chat as WinUI cards, plus shared helpers for severity
 * badges and chat bubbles. The findings card shows one checkbox row per finding, with a badge
 * column sized to the widest severity label. It then hands its checkboxes and its two buttons to a
 * PostFixFindingsCard object, which receives their Click events. Each outcome card (all clear,
 * unavailable, batch done, declined) is first recorded as resource keys in the current session,
 * which is saved, and is then drawn with an optional star rating. Every card is appended to
 * ChatMessagesPanel and followed by a scroll to the bottom, so callers must be on the UI thread
 * that owns these elements.
 */
using Microsoft.UI.Windowing;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using QuataLix.Services;
using QuataLix.Agent;
using System.Management.Automation.Language;
using Windows.ApplicationModel;
using Windows.UI;
using System.Security.Principal;
using System.Text.Json;
using WinRT.Interop;

namespace QuataLix;

public sealed partial class MainWindow : Window
{
    private void BuildPostFixFindingsCard(PostFixFindingsSummary summary, ChatMessage persisted, bool interactive, bool animate)
    {
        // When _agent is null nothing is built: no bubble, no card and no click handlers are
        // attached.
        if (_agent == null) return;
        var container = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 8, 40, 0),
            Spacing = 8,
            MaxWidth = 600
        };

        // The heading reports the count of all findings, whether or not they are preselected.
        var heading = string.Format(Loc.Get("PostFixScan_FoundFormat"), summary.Findings.Count);
        container.Children.Add(CreateChatBubble(heading, false));

        var card = new Border
        {
            Background = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["LannetecAgentBubbleBrush"],
            BorderBrush = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["CardStrokeColorDefaultBrush"],
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(16, 14, 16, 14),
            Margin = new Thickness(4, 0, 0, 0),
            Shadow = new Microsoft.UI.Xaml.Media.ThemeShadow(),
            Translation = new System.Numerics.Vector3(0, 0, 16)
        };

        var cardStack = new StackPanel { Spacing = 10 };
        // A fixed pixel width for the badge column lines up every title at the same x, whatever
        // the row's severity label length.
        var badgeColumnWidth = MeasureWidestSeverityBadge();
        // The set is case-insensitive, so a selected id such as "ABC" prechecks the finding "abc";
        // duplicate selections collapse to one entry.
        var selected = new HashSet<string>(summary.Selected, StringComparer.OrdinalIgnoreCase);
        // Each checkbox is paired with its CheckId and passed, together with the buttons, to the
        // PostFixFindingsCard built below.
        var checkBoxes = new List<(CheckBox, string)>();

        var rowIndex = 0;
        foreach (var f in summary.Findings)
        {
            // When the card is not interactive, the boxes keep their saved checked state but are
            // disabled.
            var cb = new CheckBox
            {
                IsChecked = selected.Contains(f.CheckId),
                IsEnabled = interactive,
                Padding = new Thickness(8, 0, 0, 0),
                MinHeight = 0,
                HorizontalContentAlignment = HorizontalAlignment.Stretch
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(badgeColumnWidth) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var badge = CreateSeverityBadge(f.Severity);
            badge.HorizontalAlignment = HorizontalAlignment.Left;
            badge.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetColumn(badge, 0);

            var title = new TextBlock
            {
                Text = LocalizeFindingTitle(f.CheckId, f.Title),
                FontSize = 14,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Top,
                Foreground = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextFillColorPrimaryBrush"]
            };
            Grid.SetColumn(title, 1);

            grid.Children.Add(badge);
            grid.Children.Add(title);
            cb.Content = grid;
            cardStack.Children.Add(cb);
            checkBoxes.Add((cb, f.CheckId));

            if (animate)
            {
                // Rows fade in staggered: row 0 at 220, row 1 at 290, row 2 at 360. rowIndex only
                // advances when animating.
                Motion.FadeRise(cb, 220 + 70 * rowIndex++);
            }
        }

        var buttonRow = new StackPanel
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(0, 8, 0, 0)
        };

        var fixButton = new Microsoft.UI.Xaml.Controls.Button
        {
            Content = new TextBlock { Text = Loc.Get("PostFixScan_FixSelectedButton"), TextWrapping = TextWrapping.Wrap },
            Padding = new Thickness(14, 8, 14, 8),
            CornerRadius = new CornerRadius(8),
            Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["LannetecAccentButtonStyle"],
            IsEnabled = interactive
        };
        var skipButton = new Microsoft.UI.Xaml.Controls.Button
        {
            Content = new TextBlock { Text = Loc.Get("PostFixScan_SkipButton"), TextWrapping = TextWrapping.Wrap },
            Padding = new Thickness(14, 8, 14, 8),
            CornerRadius = new CornerRadius(8),
            IsEnabled = interactive
        };
        Motion.AttachInteractiveScale(fixButton, 1.03f, 0.97f);
        Motion.AttachInteractiveScale(skipButton, 1.03f, 0.97f);
        // This object carries the persisted message, summary, checkboxes and buttons, which the
        // two click handlers below work from.
        var findingsCard = new PostFixFindingsCard
        {
            persisted = persisted, window = this, summary = summary,
            checkBoxes = checkBoxes, fixButton = fixButton, skipButton = skipButton
        };
        fixButton.Click += findingsCard.OnFixClick;
        skipButton.Click += findingsCard.OnSkipClick;

        buttonRow.Children.Add(fixButton);
        buttonRow.Children.Add(skipButton);
        cardStack.Children.Add(buttonRow);

        card.Child = cardStack;
        container.Children.Add(card);
        // The heading bubble and the card are appended together as one left-aligned container.
        ChatMessagesPanel.Children.Add(container);
        if (animate)
        {
            Motion.PopIn(card, 120, 0.94);
        }
        ScrollChatToBottom();
    }

    /// <summary>
    /// This and the next three wrappers differ only in their resource keys. The clean and
    /// unavailable cards pass no rated subtitle, so they always show their normal subtitle.
    /// </summary>
    private void AddPostFixCleanCard()
    {
        AddPostFixOutcomeCard(
            "PostFixScan_AllClearTitle",
            "PostFixScan_AllClearSubtitle");
    }

    private void AddPostFixUnavailableCard()
    {
        AddPostFixOutcomeCard(
            "PostFixScan_UnavailableTitle",
            "PostFixScan_UnavailableSubtitle");
    }

    private void AddPostFixBatchDoneCard()
    {
        AddPostFixOutcomeCard(
            "PostFixScan_BatchCompletedTitle",
            "PostFixScan_BatchCompletedSubtitle",
            "PostFixScan_BatchCompletedSubtitle_Rated");
    }

    private void AddPostFixDeclinedCard()
    {
        AddPostFixOutcomeCard(
            "PostFixScan_DeclinedTitle",
            "PostFixScan_DeclinedSubtitle",
            "PostFixScan_DeclinedSubtitle_Rated");
    }

    /// <summary>
    /// Records the outcome as resource keys rather than localized text, then draws it.
    /// BuildPostFixOutcomeCard alone draws the card without recording anything.
    /// </summary>
    private void AddPostFixOutcomeCard(string titleKey, string subtitleKey, string? ratedSubtitleKey = null)
    {
        if (_sessionStore.HasSession)
        {
            _sessionStore.CurrentSession.AddPostFixOutcome(new PostFixOutcomeSummary
            {
                TitleKey = titleKey,
                SubtitleKey = subtitleKey,
                RatedSubtitleKey = ratedSubtitleKey
            });
            // The save is not awaited, so the card appears at once and this method never sees a
            // save failure.
            _ = _sessionStore.SaveCurrentSessionAsync();
        }
        // The card is drawn even when there is no session, and in that case nothing is recorded.
        BuildPostFixOutcomeCard(titleKey, subtitleKey, ratedSubtitleKey);
    }

    private void BuildPostFixOutcomeCard(string titleKey, string subtitleKey, string? ratedSubtitleKey)
    {
        // The rating is shown when there is no session at all, or when the session can be rated
        // and has no feedback yet. For example, a rateable session with FeedbackSubmitted true
        // hides the stars and picks the rated subtitle when one exists.
        var showRating = !_sessionStore.HasSession || (CanRateSession(_sessionStore.CurrentSession) && !_sessionStore.CurrentSession.FeedbackSubmitted);
        // When the session has already been rated, swap in the post-rating summary text.
        var chosenSubtitleKey = !showRating && ratedSubtitleKey != null
            ? ratedSubtitleKey
            : subtitleKey;

        // The border colour is a fixed translucent tint rather than a theme resource.
        var card = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            MaxWidth = 480,
            Margin = new Thickness(0, 12, 0, 12),
            Padding = new Thickness(28, 24, 28, 24),
            CornerRadius = new CornerRadius(16),
            Background = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["LannetecAgentBubbleBrush"],
            BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(40, 16, 185, 129)),
            BorderThickness = new Thickness(1),
            Shadow = new Microsoft.UI.Xaml.Media.ThemeShadow(),
            Translation = new System.Numerics.Vector3(0, 0, 8)
        };

        var stack = new StackPanel
        {
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Center
        };

        var checkGlyph = new TextBlock
        {
            Text = "\uE73E",
            FontFamily = new FontFamily("Segoe Fluent Icons,Segoe MDL2 Assets"),
            FontSize = 36,
            Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["LannetecAccentTextBrush"],
            HorizontalAlignment = HorizontalAlignment.Center
        };

        var title = new TextBlock
        {
            Text = Loc.Get(titleKey),
            FontSize = 18,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextFillColorPrimaryBrush"]
        };

        var subtitle = new TextBlock
        {
            Text = Loc.Get(chosenSubtitleKey),
            FontSize = 13,
            Opacity = 0.75,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextFillColorSecondaryBrush"]
        };

        stack.Children.Add(checkGlyph);
        stack.Children.Add(title);
        stack.Children.Add(subtitle);

        if (showRating)
        {
            var ratingControl = new RatingControl
            {
                MaxRating = 5,
                IsClearEnabled = false,
                Value = -1,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 10, 0, 0)
            };
            ratingControl.Resources["RatingControlPointerOverPlaceholderForeground"] = Microsoft.UI.Xaml.Application.Current.Resources["AccentFillColorDefaultBrush"];
            ratingControl.Resources["RatingControlPointerOverUnselectedForeground"] = Microsoft.UI.Xaml.Application.Current.Resources["AccentFillColorDefaultBrush"];
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(ratingControl, Loc.Get("RateFlyout_Title"));
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(ratingControl, "PostFixCardRatingControl");

            ratingControl.ValueChanged += async (s, _) =>
            {
                // Ignores values below 1, such as the initial -1, so only a real star choice
                // submits.
                if (s.Value < 1) return;
                // The control locks before the async submit so a second click cannot send twice.
                // It stays locked even if the check below returns early.
                s.IsReadOnly = true;
                // Re-check at click time: FeedbackSubmitted may have changed since this card was built.
                if (_sessionStore.HasSession)
                {
                    var session = _sessionStore.CurrentSession;
                    if (!CanRateSession(session) || session.FeedbackSubmitted) return;
                }
                // The double value is rounded to an int, so a 4.0 rating submits 4.
                await SubmitChatRatingAsync((int)Math.Round(s.Value));
            };

            stack.Children.Add(ratingControl);
        }

        card.Child = stack;
        ChatMessagesPanel.Children.Add(card);

        Motion.PopIn(card, 0, 0.9);
        // The pulse waits for Loaded so the glyph is in the visual tree before it animates.
        checkGlyph.Loaded += (_, _) => Motion.Pulse(checkGlyph, 1.25f);
        ScrollChatToBottom();
    }

    /// <summary>
    /// Convenience overload that unpacks a Finding into its id and fallback title.
    /// </summary>
    private static string LocalizeFindingTitle(Finding finding) => LocalizeFindingTitle(finding.CheckId, finding.Title);

    private static string LocalizeFindingTitle(string checkId, string fallbackTitle)
    {
        // With no id there is no key to build, so the scanner's title is used as is.
        if (string.IsNullOrEmpty(checkId)) return fallbackTitle;
        // Hyphens become underscores in the key, so "net-fw-off" looks up
        // "PostFixScan_Finding_net_fw_off", with the original title as the fallback.
        var locKey = "PostFixScan_Finding_" + checkId.Replace('-', '_');
        return Loc.GetOr(locKey, fallbackTitle);
    }

    private Border CreateSeverityBadge(string? severity)
    {
        // The theme is read from the window's root content. If that is not a FrameworkElement,
        // isDark is false and the light text colours are used.
        var isDark = (Content as FrameworkElement)?.ActualTheme == ElementTheme.Dark;

        // fg colours the dot and tints the background and border, while lightFg or darkFg colours
        // the label text. Any other or null severity gets the grey palette but reuses the Low
        // label.
        var (labelKey, fg, lightFg, darkFg) = severity?.ToLowerInvariant() switch
        {
            "high" => ("PostFixScan_Severity_High_Full", Color.FromArgb(255, 239, 68, 68), Color.FromArgb(255, 153, 27, 27), Color.FromArgb(255, 252, 165, 165)),
            "medium" => ("PostFixScan_Severity_Medium_Full", Color.FromArgb(255, 217, 119, 6), Color.FromArgb(255, 146, 64, 14), Color.FromArgb(255, 253, 186, 87)),
            "low" => ("PostFixScan_Severity_Low_Full", Color.FromArgb(255, 16, 185, 129), Color.FromArgb(255, 4, 120, 87), Color.FromArgb(255, 167, 243, 208)),
            _ => ("PostFixScan_Severity_Low_Full", Color.FromArgb(255, 107, 114, 128), Color.FromArgb(255, 55, 65, 81), Color.FromArgb(255, 209, 213, 219))
        };
        var textFg = isDark ? darkFg : lightFg;
        var label = Loc.Get(labelKey);
        // The background is fg at alpha 28 in dark theme and 38 in light theme, out of 255. The
        // border uses alpha 48.
        var bg = Color.FromArgb((byte)(isDark ? 28 : 38), fg.R, fg.G, fg.B);

        var dot = new Microsoft.UI.Xaml.Shapes.Ellipse
        {
            Width = 7,
            Height = 7,
            Fill = new SolidColorBrush(fg),
            VerticalAlignment = VerticalAlignment.Center
        };

        var content = new StackPanel
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
            Spacing = 7,
            VerticalAlignment = VerticalAlignment.Center
        };
        content.Children.Add(dot);
        content.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 11,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = new SolidColorBrush(textFg),
            VerticalAlignment = VerticalAlignment.Center
        });

        // Three corners are rounded at 12 and the bottom-left corner at 3.
        return new Border
        {
            Background = new SolidColorBrush(bg),
            BorderBrush = new SolidColorBrush(Color.FromArgb(48, fg.R, fg.G, fg.B)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12, 12, 12, 3),
            Padding = new Thickness(10, 4, 12, 4),
            VerticalAlignment = VerticalAlignment.Center,
            Child = content
        };
    }

    /// <summary>
    /// Builds a throwaway badge for each known severity and measures it with unbounded space to get
    /// its natural width. The fallback badge shares Low's label, so these three cover every label
    /// width.
    /// </summary>
    private double MeasureWidestSeverityBadge()
    {
        var width = 0d;

        foreach (var severity in new[] { "high", "medium", "low" })
        {
            var badge = CreateSeverityBadge(severity);
            badge.Measure(new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
            width = Math.Max(width, badge.DesiredSize.Width);
        }

        // The returned width includes SeverityBadgeTitleGap, so this one column width also sets
        // the spacing before the title.
        return width + SeverityBadgeTitleGap;
    }

    private Border CreateChatBubble(string content, bool isUser)
    {
        var markdownText = CreateBubbleTextBlock(isUser);
        // The content is parsed as markdown into the rich text block before it is wrapped in the
        // bubble.
        ParseMarkdownToRichText(content, markdownText, BubbleForeground(isUser), isUser);
        return CreateChatBubble(markdownText, isUser);
    }

    private Border CreateChatBubble(UIElement child, bool isUser)
    {
        // The bubble starts 18 px low at 96% scale and fully transparent. AnimateBubbleIn later
        // receives this same transform instance to animate it to rest.
        var transform = new CompositeTransform { TranslateY = 18, ScaleX = 0.96, ScaleY = 0.96 };
        var bubble = new Border
        {
            MaxWidth = 600,
            Padding = new Thickness(14, 10, 14, 10),
            CornerRadius = isUser ? new CornerRadius(16, 16, 4, 16) : new CornerRadius(16, 16, 16, 4),
            HorizontalAlignment = isUser ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            Margin = new Thickness(isUser ? 40 : 0, 0, isUser ? 0 : 40, 0),
            Opacity = 0,
            RenderTransform = transform,
            RenderTransformOrigin = new Windows.Foundation.Point(isUser ? 1 : 0, 1),
            Shadow = new Microsoft.UI.Xaml.Media.ThemeShadow(),
            Translation = new System.Numerics.Vector3(0, 0, 16)
        };

        if (isUser)
        {
            bubble.Background = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["LannetecUserBubbleBrush"];
            bubble.BorderBrush = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["LannetecUserBubbleBorderBrush"];
            bubble.BorderThickness = new Thickness(1);
        }
        else
        {
            bubble.Background = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["LannetecAgentBubbleBrush"];
            bubble.BorderBrush = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["LannetecAgentBubbleBorderBrush"];
            bubble.BorderThickness = new Thickness(1);
        }

        bubble.Child = child;
        // With entrances suppressed, no animation will ever run, so the final opacity and
        // transform are applied here or the bubble would stay invisible.
        if (Motion.SuppressEntrances)
        {
            bubble.Opacity = 1;
            bubble.RenderTransform = null;
        }
        else
        {
            // The animation starts on Loaded, once the bubble is actually in the tree.
            bubble.Loaded += (s, e) => AnimateBubbleIn((Border)s, transform);
        }
        return bubble;
    }

    private RichTextBlock CreateBubbleTextBlock(bool isUser)
    {
        // Text is selectable, each block gets its own context menu, and selection changes are
        // routed to the shared handler.
        var block = new RichTextBlock
        {
            FontSize = 14,
            TextWrapping = TextWrapping.Wrap,
            IsTextSelectionEnabled = true,
            ContextFlyout = BuildChatContextMenu()
        };
        block.SelectionChanged += OnChatBubbleSelectionChanged;

        return block;
    }

    /// <summary>
    /// Reads a colour from a brush resource, returning Transparent when the lookup yields null.
    /// </summary>
    private static Windows.UI.Color ResourceColor(string key) =>
        ((Microsoft.UI.Xaml.Media.SolidColorBrush?)Microsoft.UI.Xaml.Application.Current.Resources[key])?.Color
        ?? Microsoft.UI.Colors.Transparent;

    /// <summary>
    /// User bubbles take their own foreground brush, and agent bubbles take the theme's primary
    /// text brush.
    /// </summary>
    private static Brush BubbleForeground(bool isUser) =>
        isUser
            ? (Brush)Microsoft.UI.Xaml.Application.Current.Resources["LannetecUserBubbleForegroundBrush"]
            : (Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextFillColorPrimaryBrush"];

    /// <summary>
    /// Chooses the accent brush to match the bubble side, in the same way as BubbleForeground.
    /// </summary>
    private static Brush BubbleAccent(bool isUser) =>
        isUser
            ? (Brush)Microsoft.UI.Xaml.Application.Current.Resources["LannetecUserBubbleAccentBrush"]
            : (Brush)Microsoft.UI.Xaml.Application.Current.Resources["LannetecAccentTextBrush"];
}
