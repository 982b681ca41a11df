using System;
using System.Collections.Generic;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using QuataLix.Components;
using QuataLix.Services;
using Windows.UI;

namespace QuataLix;

public sealed partial class MainWindow
{
    /// <summary>
    /// A segment of the agent reply ended; seal the current one. Once segments broke,
    /// every segment becomes its own bubble when the turn settles.
    /// </summary>
    private void HandleMessageBreak()
    {
        // While narration is suppressed, breaks, resets and thinking deltas are all ignored, so no
        // live bubble state changes.
        if (SuppressLiveNarration) return;
        if (_streamingBubble is null || _streamingColumn is null) return;
        // The thinking strip must settle before the segment is sealed, or its text would land in
        // the next segment's bubble.
        FinalizeThinkingBubble();
        // Render the open segment one last time so the sealed bubble holds every delta received so
        // far.
        if (_streamingRtb is not null)
            RenderStreamingText();
        var rtbs = new List<RichTextBlock>(_streamingClosedSegments);
        if (_streamingRtb is not null)
            rtbs.Add(_streamingRtb);
        // The bubble's text is the closed segments in order followed by the still-open one; a null
        // open buffer adds nothing.
        var texts = string.Concat(_streamingClosedTexts) + _streamingText?.ToString();
        _brokenStreamBubbles.Add(new BrokenStreamBubble(_streamingBubble, _streamingColumn, rtbs, texts));
        // Resetting after recording the broken bubble lets the next segment start a fresh bubble
        // while this one stays in the list.
        ResetStreamingState(keepBubble: true);
    }

    private void HandleTurnReset()
    {
        if (SuppressLiveNarration) return;
        DiscardStreamingUi();
        ShowChatProcessingIndicator();
    }

    // ── Thinking (streamed reasoning) bubble ──
    private void HandleThinkingDelta(string delta)
    {
        if (SuppressLiveNarration) return;
        // A new delta arriving while the previous strip is still typing its tail settles that
        // strip at once, so the new reasoning starts its own strip.
        if (_thinkingFinalizePending)
            CompleteThinkingFinalize(instant: true);

        if (_thinkingSection is null)
        {
            // The open reply segment is closed first, so the new strip sits below the text already
            // shown rather than inside it.
            CloseStreamingReplySegment();
            CreateThinkingBubble();
        }

        // Deltas only grow the buffer; the timer reveals them, so the visible text can lag several
        // words behind.
        _thinkingText!.Append(delta);
        EnsureThinkingTypeTimer();
    }

    /// <summary>
    /// The live thinking note trails a few words behind the stream: each timer tick
    /// types in one whole-word chunk (faster while a finish is pending).
    /// </summary>
    private void EnsureThinkingTypeTimer()
    {
        if (_thinkingTypeTimer is null)
        {
            _thinkingTypeTimer = DispatcherQueue.CreateTimer();
            _thinkingTypeTimer.Tick += (_, _) => TypeThinkingTick();
        }
        // A pending finish switches to the finish interval, so the remaining words drain faster
        // before the strip settles.
        var interval = TimeSpan.FromMilliseconds(
            _thinkingFinalizePending ? ThinkingFinishIntervalMs : ThinkingTypeIntervalMs);
        // The interval is reassigned only when it differs, which avoids touching a running timer
        // on every delta.
        if (_thinkingTypeTimer.Interval != interval)
            _thinkingTypeTimer.Interval = interval;
        if (!_thinkingTypeTimer.IsRunning)
            _thinkingTypeTimer.Start();
    }

    private void TypeThinkingTick()
    {
        // The strip was detached or removed, so the timer stops itself instead of typing into
        // nothing.
        if (_thinkingSection is null || _thinkingRtb is null)
        {
            _thinkingTypeTimer?.Stop();
            return;
        }

        var target = _thinkingText.ToString();
        if (_thinkingRevealedLength < target.Length)
        {
            // The chunk always ends at a word end or at the buffer end, so one tick never reveals
            // half a word.
            var end = NextWordPrefix(target, _thinkingRevealedLength).Length;
            var segment = target[_thinkingRevealedLength..end];
            AppendThinkingText(segment, fadeIn: true);
            _thinkingRevealedLength = end;
            FollowThinkingTail();
            return;
        }

        // Everything is revealed; with a finish pending, the settle runs now, without another
        // flush.
        _thinkingTypeTimer?.Stop();
        if (_thinkingFinalizePending)
            CompleteThinkingFinalize(instant: false);
    }

    /// <summary>
    /// Everything through the end of the next run of non-space characters after any
    /// whitespace, so words type in whole — punctuation included.
    /// </summary>
    private static string NextWordPrefix(string target, int fromLength)
    {
        // For "ab  cd." and fromLength 2, spaces are skipped to 4 and "cd." is taken to 7, so the
        // prefix is the whole string.
        var end = fromLength;
        while (end < target.Length && char.IsWhiteSpace(target[end])) end++;
        while (end < target.Length && !char.IsWhiteSpace(target[end])) end++;
        // The prefix equals the whole target once fromLength reaches its length, so callers get an
        // empty segment and no progress.
        return target[..end];
    }

    /// <summary>Drains the words still waiting in the queue at once, settled text.</summary>
    private void FlushThinkingTyping()
    {
        var target = _thinkingText.ToString();
        if (_thinkingRevealedLength < target.Length)
        {
            AppendThinkingText(target[_thinkingRevealedLength..], fadeIn: false);
            _thinkingRevealedLength = target.Length;
        }
        FollowThinkingTail();
    }

    private void AppendThinkingText(string segment, bool fadeIn)
    {
        // After a settle or an expand the live paragraph is null, so late appends are dropped
        // instead of landing in the markdown body.
        if (_thinkingParagraph is null || segment.Length == 0) return;

        var baseBrush = (SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources["TextFillColorSecondaryBrush"];
        Brush brush;
        // With motion off, words appear at once in the plain secondary brush.
        if (fadeIn && Motion.Enabled)
        {
            // Each freshly revealed word's alpha goes 0 → 1 over 240 ms.
            var target = baseBrush.Color;
            // The fade brush starts with the theme color at zero alpha, so only the alpha changes
            // during the animation.
            var fadeBrush = new SolidColorBrush(Color.FromArgb(0, target.R, target.G, target.B));
            var animation = new ColorAnimation
            {
                To = target,
                Duration = new Duration(TimeSpan.FromMilliseconds(240)),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                EnableDependentAnimation = true,
            };
            Storyboard.SetTarget(animation, fadeBrush);
            Storyboard.SetTargetProperty(animation, "Color");
            var storyboard = new Storyboard();
            storyboard.Children.Add(animation);
            storyboard.Begin();
            brush = fadeBrush;
        }
        else
        {
            brush = baseBrush;
        }

        // Carriage returns are dropped and each newline becomes a LineBreak inline, so CRLF and LF
        // text render alike.
        var lines = segment.Replace("\r", string.Empty).Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            if (i > 0) _thinkingParagraph.Inlines.Add(new LineBreak());
            // Empty lines add only the break, which keeps blank lines without empty runs.
            if (lines[i].Length > 0)
                _thinkingParagraph.Inlines.Add(new Run { Text = lines[i], Foreground = brush });
        }
    }

    private void FollowThinkingTail()
    {
        if (_thinkingScroller is not null && _thinkingScroller.Visibility == Visibility.Visible)
        {
            // The layout is updated first so ScrollableHeight already counts the text just
            // appended before the scroll to the end.
            _thinkingScroller.UpdateLayout();
            _thinkingScroller.ChangeView(null, _thinkingScroller.ScrollableHeight, null, disableAnimation: true);
            UpdateThinkingTopFade();
        }
        // The chat list follows the tail even while the thinking body is collapsed.
        ScrollChatToBottom();
    }

    /// <summary>
    /// The top fade shows only while the text is visible and overflows the window.
    /// </summary>
    private void UpdateThinkingTopFade()
    {
        if (_thinkingScroller is null || _thinkingTopFade is null) return;
        // When collapsed or not overflowing, the fade is hidden so it doesn't tint the header
        // area.
        _thinkingTopFade.Opacity =
            _thinkingScroller.Visibility == Visibility.Visible && _thinkingScroller.ScrollableHeight > 0
                ? 1 : 0;
    }

    /// <summary>Seven-stop opacity ramp under the chat bubble fill color.</summary>
    private static LinearGradientBrush BuildTopFadeBrush()
    {
        // The fade is painted in the bubble's opaque backdrop so its opaque top edge covers
        // scrolled text without a visible band.
        var fill = BubbleBackdropColor();
        var brush = new LinearGradientBrush { StartPoint = new Windows.Foundation.Point(0, 0), EndPoint = new Windows.Foundation.Point(0, 1) };
        (double offset, byte alpha)[] stops =
        {
            (0.00, 255), (0.18, 198), (0.36, 140), (0.54, 84), (0.74, 40), (0.88, 14), (1.00, 0),
        };
        foreach (var (offset, alpha) in stops)
        {
            brush.GradientStops.Add(new GradientStop
            {
                Color = Color.FromArgb(alpha, fill.R, fill.G, fill.B),
                Offset = offset,
            });
        }
        return brush;
    }

    /// <summary>
    /// The theme's card fill composited over the opaque base fill, as an opaque color.
    /// The fade gradient must run over an opaque surface, so its faded end falls
    /// smoothly into the bubble it overlays.
    /// </summary>
    private static Color BubbleBackdropColor()
    {
        var over = Microsoft.UI.Xaml.Application.Current.Resources["CardBackgroundFillColorDefaultBrush"] is SolidColorBrush card
            ? card.Color
            : Microsoft.UI.Colors.Transparent;
        var under = Microsoft.UI.Xaml.Application.Current.Resources["SolidBackgroundFillColorBaseBrush"] is SolidColorBrush solid
            ? solid.Color
            : Microsoft.UI.Colors.Transparent;
        // Source-over blend using the card's alpha: an alpha of 128 gives a ratio near 0.5, so
        // each channel is about the average of card and base.
        var ratio = over.A / 255.0;
        // A missing brush is treated as transparent, so with no card brush the result is the base
        // color, and with neither it is black.
        byte Blend(byte a, byte b) => (byte)Math.Round(a * ratio + b * (1 - ratio));
        return Color.FromArgb(255, Blend(over.R, under.R), Blend(over.G, under.G), Blend(over.B, under.B));
    }

    // ── Streaming bubble + thinking strip ──
    private void ShowChatProcessingIndicator()
    {
        // At most one indicator exists at a time; repeated resets don't stack spinners.
        if (_chatProcessingIndicator is not null) return;

        // The reasoning indicator sits below the chat messages.
        var mark = new LannetecMorph
        {
            Size = 30,
            Progress = 1,
            DotCount = 3,
            Live = true,
            CoreColor = Color.FromArgb(255, 0x10, 0xB9, 0x81),
            BracketColor = ChatStatusIndicator.BracketColor,
        };
        _chatProcessingIndicator = new Border
        {
            Padding = new Microsoft.UI.Xaml.Thickness(4, 0, 4, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = mark,
        };
        AutomationProperties.SetName(_chatProcessingIndicator, Loc.Get("Chat_StatusReasoning"));
        ChatMessagesPanel.Children.Add(_chatProcessingIndicator);
        Motion.FadeRise(_chatProcessingIndicator, 0);
        ScrollChatToBottom();
    }

    private void RemoveChatProcessingIndicator()
    {
        if (_chatProcessingIndicator is null)
            return;

        var indicator = _chatProcessingIndicator;
        // The field is cleared before removal, so a second call returns early.
        _chatProcessingIndicator = null;
        ChatMessagesPanel.Children.Remove(indicator);
    }

    /// <summary>The ⓘ info icon for the Thinking header.</summary>
    private static FontIcon BuildThinkingLanguageInfoIcon()
    {
        var icon = new FontIcon
        {
            Glyph = "\uE946",
            FontSize = 12,
            Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextFillColorSecondaryBrush"],
            VerticalAlignment = VerticalAlignment.Center,
        };
        ToolTipService.SetToolTip(icon, Loc.Get("Chat_ThinkingLanguageNote"));
        AutomationProperties.SetName(icon, Loc.Get("Chat_ThinkingLanguageNote"));
        return icon;
    }

    private void CreateThinkingBubble()
    {
        // The thinking strip: a flat section above the final card. Header = spinner
        // -> done check + 「Thinking」, the ⓘ icon and a chevron; the text body below.
        var column = EnsureAgentBubble();

        var ring = new Microsoft.UI.Xaml.Controls.ProgressRing
        {
            Width = 14, Height = 14, IsActive = true,
            Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["LannetecAccentTextBrush"],
            VerticalAlignment = VerticalAlignment.Center,
        };
        _thinkingRing = ring;

        var doneIcon = new FontIcon
        {
            Glyph = "\uE73E",
            FontSize = 12,
            Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["LannetecAccentTextBrush"],
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed,
        };
        _thinkingDoneIcon = doneIcon;

        var spinnerSlot = new Grid();
        // The ring and the check share a single grid cell; only their visibility changes when the
        // strip settles.
        spinnerSlot.Children.Add(_thinkingRing!);
        spinnerSlot.Children.Add(_thinkingDoneIcon);

        _thinkingHeaderText = new TextBlock
        {
            Text = Loc.Get("Chat_StatusReasoning"),
            FontSize = 13,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextFillColorPrimaryBrush"],
            VerticalAlignment = VerticalAlignment.Center,
        };

        FontIcon? chevronIcon = new()
        {
            Glyph = "\uE70D",
            FontSize = 10,
            RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5),
            RenderTransform = new RotateTransform { Angle = 0 },
        };
        Button? chevronButton = new()
        {
            Content = chevronIcon,
            Padding = new Microsoft.UI.Xaml.Thickness(4, 2, 4, 2),
            Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
            BorderThickness = new Microsoft.UI.Xaml.Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetName(chevronButton, Loc.Get("Error_Action_ShowDetails"));
        ToolTipService.SetToolTip(chevronButton, Loc.Get("Error_Action_ShowDetails"));

        // Provider-default-language note, always built.
        var languageInfoIcon = BuildThinkingLanguageInfoIcon();

        var headerRow = new Grid { ColumnSpacing = ThinkingTextGap };
        headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(spinnerSlot, 0);
        Grid.SetColumn(_thinkingHeaderText, 1);
        Grid.SetColumn(languageInfoIcon, 2);
        Grid.SetColumn(chevronButton, 3);
        headerRow.Children.Add(spinnerSlot);
        headerRow.Children.Add(_thinkingHeaderText);
        headerRow.Children.Add(languageInfoIcon);
        headerRow.Children.Add(chevronButton);

        _thinkingRtb = new RichTextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextFillColorSecondaryBrush"],
            IsTextSelectionEnabled = true,
            ContextFlyout = BuildChatContextMenu(),
        };
        _thinkingRtb.SelectionChanged += OnChatBubbleSelectionChanged;
        _thinkingParagraph = new Paragraph();
        _thinkingRtb.Blocks.Add(_thinkingParagraph);
        // The reveal cursor and the pending flag restart at zero for every new strip.
        _thinkingRevealedLength = 0;
        _thinkingFinalizePending = false;

        _thinkingScroller = new ScrollViewer
        {
            MaxHeight = 44,
            Padding = new Microsoft.UI.Xaml.Thickness(0, 8, 0, 0),
            VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
            Content = _thinkingRtb,
        };
        _thinkingTopFade = new Microsoft.UI.Xaml.Shapes.Rectangle
        {
            Height = ThinkingFadeHeight,
            VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = false,
            Opacity = 0,
            Margin = new Microsoft.UI.Xaml.Thickness(-BubblePaddingX, 8, -BubblePaddingX, 0),
            Fill = BuildTopFadeBrush(),
        };

        var textHost = new Grid();
        textHost.Children.Add(_thinkingScroller);
        textHost.Children.Add(_thinkingTopFade);

        // The body starts collapsed; only the header row shows while thinking streams.
        _thinkingScroller.Visibility = Visibility.Collapsed;
        textHost.Visibility = Visibility.Collapsed;

        // Keep the top fade in step with scrolling and resizing of the text window.
        _thinkingScroller.ViewChanged += (_, _) => UpdateThinkingTopFade();
        _thinkingScroller.SizeChanged += (_, e) =>
        {
            // Changes under one pixel are ignored, so only real height changes recompute the fade.
            if (Math.Abs(e.NewSize.Height - e.PreviousSize.Height) < 1)
                return;
            UpdateThinkingTopFade();
        };

        _thinkingDivider = new Microsoft.UI.Xaml.Shapes.Rectangle
        {
            Height = 1,
            Fill = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["DividerStrokeColorDefaultBrush"],
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Microsoft.UI.Xaml.Thickness(0, 8, 0, 0),
            Visibility = Visibility.Collapsed,
        };

        var strip = new StackPanel { Spacing = 0 };
        strip.Children.Add(headerRow);
        strip.Children.Add(textHost);
        strip.Children.Add(_thinkingDivider);
        _thinkingSection = strip;
        AutomationProperties.SetName(strip, Loc.Get("Chat_StatusReasoning"));
        column.Children.Add(strip);

        // Plain locals for the chevron closure — capturing the live fields would keep
        // tracking the next thinking bubble the moment this one detaches.
        var textScroller = _thinkingScroller;
        var textRtb = _thinkingRtb;
        var stripParagraph = _thinkingParagraph;
        var topFade = _thinkingTopFade;
        var bubble = _streamingBubble;
        var expanded = false;

        void ToggleExpanded()
        {
            expanded = !expanded;
            // The live paragraph is read from the field and must be this strip's own, so filling
            // happens only while this strip is still the current one and its paragraph is empty.
            if (expanded && textRtb is not null && _thinkingText.Length > 0
                && _thinkingParagraph is { Inlines.Count: 0 } liveParagraph && liveParagraph == stripParagraph)
            {
                // Expanding mid-settle: the body is still empty, fill it once — the live
                // paragraph included, or revelation would type its text in twice.
                ParseMarkdownToRichText(_thinkingText.ToString(), textRtb,
                    (Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextFillColorSecondaryBrush"], isUser: false);
                // The field is cleared before the flush, so FlushThinkingTyping can't append the
                // same text a second time.
                _thinkingParagraph = null;
                textRtb.Blocks.Remove(liveParagraph);
                FlushThinkingTyping();
            }
            if (textScroller is not null)
            {
                textScroller.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
                // The scroller's host grid starts collapsed too, and shows or hides with it.
                textHost.Visibility = textScroller.Visibility;
                if (expanded)
                    textScroller.ChangeView(null, textScroller.ScrollableHeight, null, disableAnimation: true);
            }
            if (topFade is not null)
                topFade.Opacity = expanded && textScroller is { ScrollableHeight: > 0 } ? 1 : 0;
            chevronIcon.Glyph = expanded ? "" : "";
            if (expanded && Motion.Enabled && textScroller is not null)
                Motion.FadeRise(textScroller);
            if (bubble is not null)
            {
                // Expanding also raises the bubble's height cap; collapsing restores the smaller
                // cap.
                bubble.MaxHeight = expanded ? ChatBubbleExpandedMaxHeight : ChatBubbleCollapsedMaxHeight;
            }
        }

        chevronButton.Click += (_, _) => ToggleExpanded();

        // Clicking the header toggles the body the same way as the chevron.
        headerRow.Tapped += (_, _) => ToggleExpanded();

        // The settle marks the strip expanded without showing the body, so the next header click
        // collapses it.
        _thinkingSettleCard = () =>
        {
            expanded = true;
            if (textRtb is not null && _thinkingText.Length > 0
                && _thinkingParagraph is { Inlines.Count: 0 } liveParagraph)
            {
                ParseMarkdownToRichText(_thinkingText.ToString(), textRtb,
                    (Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextFillColorSecondaryBrush"], isUser: false);
                _thinkingParagraph = null;
                textRtb.Blocks.Remove(liveParagraph);
                FlushThinkingTyping();
            }
        };
        // The toggle is kept on the strip's Tag, so other code holding only the strip can toggle
        // it.
        strip.Tag = (Action)ToggleExpanded;

        Motion.FadeRise(strip, 0);
        ScrollChatToBottom();
    }

    /// <summary>
    /// Flip the thinking strip to its done state — spinner becomes the check, the
    /// text settles into the wrapping card body.
    /// </summary>
    private void FinalizeThinkingBubble()
    {
        // The guard makes finalizing idempotent: a second break or reset during a settle does
        // nothing.
        if (_thinkingSection is null || _thinkingFinalizePending) return;
        _thinkingFinalizePending = true; // the live tail of the text still trails behind
        CompleteThinkingFinalize(instant: true);
    }

    /// <summary>
    /// The settle itself: flush the typing, flip the status icon to its done state,
    /// render the text as markdown, save it to the session and detach the strip.
    /// </summary>
    private void CompleteThinkingFinalize(bool instant)
    {
        // The strip may already be gone, in which case only the pending flag needs clearing.
        if (_thinkingSection is null)
        {
            _thinkingFinalizePending = false;
            return;
        }
        // An instant settle stops the timer and reveals the remaining words at once; a
        // timer-driven settle has already revealed them.
        if (instant)
        {
            _thinkingTypeTimer?.Stop();
            FlushThinkingTyping();
        }

        if (_thinkingRtb is not null)
        {
            // Drop the live paragraph and rebuild the body as markdown.
            _thinkingParagraph = null;
            // Clearing every block drops the typed runs, so the markdown body replaces the live
            // text rather than adding to it.
            _thinkingRtb.Blocks.Clear();
            ParseMarkdownToRichText(_thinkingText.ToString(), _thinkingRtb,
                (Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextFillColorSecondaryBrush"], isUser: false);
        }
        if (_thinkingRing is not null)
        {
            _thinkingRing.IsActive = false;
            _thinkingRing.Visibility = Visibility.Collapsed;
        }
        if (_thinkingDoneIcon is not null)
            _thinkingDoneIcon.Visibility = Visibility.Visible;
        if (_thinkingHeaderText is not null)
            _thinkingHeaderText.Text = Loc.Get("Chat_ThinkingDoneHeader");
        // This runs after the body is rebuilt, when the live paragraph is already null, so its
        // fill branch is skipped and only the expanded state is set.
        _thinkingSettleCard?.Invoke();

        // Save the thinking text to history while the buffer still holds it.
        var thinkingText = _thinkingText.ToString();
        // Whitespace-only reasoning is never saved, and nothing is saved when there is no session.
        if (!string.IsNullOrWhiteSpace(thinkingText) && _sessionStore.HasSession)
        {
            _sessionStore.CurrentSession.AddThinkingMessage(thinkingText);
            _sessionStore.SaveCurrentSessionAsync();
        }
        DetachThinkingFields();
    }

    /// <summary>Drop the thinking strip fields so the next turn builds a fresh one.</summary>
    private void DetachThinkingFields()
    {
        _thinkingTypeTimer?.Stop();
        _thinkingSection = null;
        _thinkingRtb = null;
        _thinkingParagraph = null;
        _thinkingScroller = null;
        _thinkingTopFade = null;
        _thinkingDivider = null;
        _thinkingRing = null;
        _thinkingDoneIcon = null;
        _thinkingHeaderText = null;
        _thinkingSettleCard = null;
        _thinkingRevealedLength = 0;
        _thinkingFinalizePending = false;
        // The buffer is cleared last, so every field is reset before the next delta can create a
        // new strip.
        _thinkingText.Clear();
    }

    /// <summary>Settles a thinking strip that holds text; removes an empty one.</summary>
    private void RemoveThinkingBubble()
    {
        if (_thinkingSection is null)
            return;

        // A strip holding text settles and stays, so the reasoning is kept and saved; only an
        // empty strip is removed.
        if (_thinkingText.Length > 0 || _thinkingFinalizePending)
        {
            CompleteThinkingFinalize(instant: true);
            return;
        }

        var section = _thinkingSection;
        if (_thinkingRing is not null)
            _thinkingRing.IsActive = false;
        DetachThinkingFields();
        // The strip is removed from the current streaming column; if that column is null, the
        // strip stays where it is.
        _streamingColumn?.Children.Remove(section);
    }

    /// <summary>
    /// A settled turn as chat history shows it: the turn's thinking as a collapsed strip,
    /// then the final reply as its own markdown card underneath — the same strip and card
    /// the live stream settles into.
    /// </summary>
    private void AddAgentTurn(string? thinking, string? reply)
    {
        var hasThinking = !string.IsNullOrWhiteSpace(thinking);
        var hasReply = !string.IsNullOrWhiteSpace(reply);
        // A turn with neither thinking nor reply text adds nothing at all.
        if (!hasThinking && !hasReply)
            return;

        var column = new StackPanel { Spacing = 10 };
        if (hasThinking)
            column.Children.Add(BuildSettledThinkingStrip(thinking!, withDivider: hasReply));
        if (hasReply)
        {
            var replyText = CreateBubbleTextBlock(isUser: false);
            ParseMarkdownToRichText(reply!, replyText, BubbleForeground(isUser: false), isUser: false);
            column.Children.Add(replyText);
        }

        ChatMessagesPanel.Children.Add(CreateChatBubble(column, isUser: false));
    }
}
