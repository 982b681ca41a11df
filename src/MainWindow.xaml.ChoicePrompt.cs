/*
 * Builds chat-panel cards for agent errors and for choice prompts in the main window. An error
 * bubble shows a title, a detail line and, when present, a raw message that expands and collapses
 * with an animation. Below the bubble sits an action row chosen by error kind, plus a bug-report
 * link for every kind except OutOfCredits. Choice prompts share one card builder and a
 * width-following wrapper, and their option buttons pop in one after another. A single-choice card
 * stores its disable action in _retireLiveChoicePrompt, which RetireLiveChoicePrompt runs once and
 * clears.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Text;
using Windows.UI;
using QuataLix.Agent;
using QuataLix.Services;

namespace QuataLix;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Appends one error message to ChatMessagesPanel and scrolls to the bottom; the bubble is
    /// left-aligned with a 40px right inset, and its action row sits under it, outside the red
    /// border.
    /// </summary>
    private void AddAgentErrorBubble(AgentError err)
    {
        // Holds the bubble first and the action row second; its MaxWidth of 600 matches the
        // bubble's own cap.
        var container = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 40, 0),
            Spacing = 6,
            MaxWidth = 600
        };

        // Fill and stroke share one colour and differ only in alpha (0x1E against 0x50), so the
        // stroke reads stronger than the fill; the small bottom-left radius gives the bubble its
        // tail corner.
        var bubble = new Border
        {
            MaxWidth = 600,
            Padding = new Thickness(14, 10, 14, 10),
            CornerRadius = new CornerRadius(16, 16, 16, 4),
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0x1E, 0xEF, 0x44, 0x44)),
            BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(0x50, 0xEF, 0x44, 0x44)),
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Left
        };

        var stack = new StackPanel { Spacing = 4 };

        // Title
        stack.Children.Add(new TextBlock
        {
            Text = err.Title,
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Foreground = (Brush)Application.Current.Resources["TextFillColorPrimaryBrush"]
        });

        // Detail
        stack.Children.Add(new TextBlock
        {
            Text = err.Detail,
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"]
        });

        // Raw message (collapsible for expert users)
        TextBlock? detailsText = null;
        // The toggle link and raw text are created only for a non-empty raw message, so the click
        // handler below never runs with detailsText null.
        if (!string.IsNullOrEmpty(err.RawMessage))
        {
            detailsText = new TextBlock
            {
                Text = err.RawMessage,
                FontSize = 11,
                FontFamily = new FontFamily("Consolas"),
                TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)Application.Current.Resources["TextFillColorTertiaryBrush"],
                Visibility = Visibility.Collapsed,
                Margin = new Thickness(0, -4, 0, 0),
                Padding = new Thickness(0, 10, 0, 0)
            };

            var toggleLink = new HyperlinkButton
            {
                Content = Loc.Get("Error_Action_ShowDetails"),
                Padding = new Thickness(0, 2, 0, 2),
                FontSize = 11
            };
            // Works out the bubble width the disclosure animation should end at. contentWidth is
            // the MaxWidth minus padding and border, e.g. 600 - 14 - 14 - 1 - 1 = 570, and each
            // other child is measured against that width with unlimited height.
            toggleLink.Click += (s, e) =>
            {
                // measure target height by measuring content
                var contentWidth = bubble.MaxWidth - bubble.Padding.Left - bubble.Padding.Right
                    - bubble.BorderThickness.Left - bubble.BorderThickness.Right;
                // let children find their natural width, capped at content area
                foreach (var child in stack.Children)
                {
                    // The raw text is left out here, so in the collapsed state the bubble width
                    // depends only on title, detail and link.
                    if (ReferenceEquals(child, detailsText)) continue;
                    if (child is FrameworkElement fe)
                        fe.Measure(new Windows.Foundation.Size(contentWidth, double.PositiveInfinity));
                }
                // DefaultIfEmpty(0) keeps Max from throwing on an empty sequence; here the stack
                // always holds at least title, detail and link.
                var maxW = stack.Children.OfType<FrameworkElement>()
                    .Where(fe => !ReferenceEquals(fe, detailsText))
                    .Select(fe => fe.DesiredSize.Width)
                    .DefaultIfEmpty(0).Max();
                // The direction comes from the current Visibility, so each click toggles;
                // expanding takes 200ms and collapsing 160ms.
                var isExpanding = detailsText!.Visibility == Visibility.Collapsed;
                var duration = isExpanding ? 200 : 160;
                if (isExpanding)
                {
                    // The element must be Visible before Measure, because a collapsed element
                    // measures to zero size and the height target would be 0.
                    detailsText!.Visibility = Visibility.Visible;
                    detailsText!.Measure(new Windows.Foundation.Size(contentWidth, double.PositiveInfinity));
                    maxW = Math.Max(maxW, detailsText!.DesiredSize.Width);
                    // Content width plus padding and border, capped at MaxWidth; with a widest
                    // child of 400 the target is 400 + 28 + 2 = 430.
                    var finalWidth = Math.Min(maxW + bubble.Padding.Left + bubble.Padding.Right
                        + bubble.BorderThickness.Left + bubble.BorderThickness.Right, bubble.MaxWidth);
                    // Fade and disclosure start together; the height runs from 0 up to the
                    // measured DesiredSize height.
                    Motion.FadeIn(detailsText!, 220);
                    Motion.DiscloseCard(bubble, finalWidth, detailsText!,
                        0, detailsText!.DesiredSize.Height, duration);
                }
                else
                {
                    var finalWidth = Math.Min(maxW + bubble.Padding.Left + bubble.Padding.Right
                        + bubble.BorderThickness.Left + bubble.BorderThickness.Right, bubble.MaxWidth);
                    // Collapsing runs from the current ActualHeight down to 0; the text is only
                    // collapsed in the completion callback, so it stays laid out while it shrinks,
                    // and Opacity goes back to 1 after the fade-out.
                    Motion.FadeOut(detailsText!, 160);
                    Motion.DiscloseCard(bubble, finalWidth, detailsText!,
                        detailsText!.ActualHeight, 0, duration, () =>
                        {
                            detailsText!.Visibility = Visibility.Collapsed;
                            detailsText!.Opacity = 1;
                        });
                }
            };
            // The link is added before the hidden text, so the raw message opens underneath the
            // link.
            stack.Children.Add(toggleLink);
            stack.Children.Add(detailsText);
        }

        bubble.Child = stack;
        container.Children.Add(bubble);

        // Action button row (below bubble, outside)
        var actionPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Margin = new Thickness(2, 2, 0, 0)
        };

        // ContentFilter gets a rephrase button, and the four transient kinds get a retry button,
        // only when the input that failed is known; AuthExpired gets sign-in, OutOfCredits gets
        // top-up, and any other kind gets no button here.
        switch (err.Kind)
        {
            case AgentErrorKind.ContentFilter:
                if (!string.IsNullOrEmpty(err.OffendingInput))
                {
                    actionPanel.Children.Add(BuildRephraseButton(err.OffendingInput));
                }
                break;

            case AgentErrorKind.RateLimit:
            case AgentErrorKind.Network:
            case AgentErrorKind.Timeout:
            case AgentErrorKind.ServerError:
                if (err.Retryable && !string.IsNullOrEmpty(err.OffendingInput))
                {
                    actionPanel.Children.Add(BuildRetryButton(err.OffendingInput, err.RetryAfterSeconds));
                }
                break;

            case AgentErrorKind.AuthExpired:
                actionPanel.Children.Add(BuildSignInButton());
                break;

            case AgentErrorKind.OutOfCredits:
                actionPanel.Children.Add(BuildTopUpButton());
                // Bug report link rejtve credit hibanal - ne tereljunk ilyenkor.
                break;
        }

        // Universal bug report link - always below (hibara barmely esetben)
        if (err.Kind != AgentErrorKind.OutOfCredits)
        {
            // The report falls back to Detail when there is no raw message, or an empty one.
            actionPanel.Children.Add(BuildBugReportLink(err.Title, string.IsNullOrEmpty(err.RawMessage) ? err.Detail : err.RawMessage));
        }

        // This row is never empty: OutOfCredits always gets top-up, and every other kind always
        // gets the bug-report link.
        container.Children.Add(actionPanel);
        ChatMessagesPanel.Children.Add(container);
        ScrollChatToBottom();
    }

    /// <summary>
    /// Nothing is sent from here: the button puts the rejected input back into the chat box with
    /// the caret at its end and focuses it, so the user can edit it.
    /// </summary>
    private Button BuildRephraseButton(string offendingInput)
    {
        var btn = new Button
        {
            Content = Loc.Get("Error_Action_Rephrase"),
            Padding = new Thickness(10, 4, 10, 4)
        };
        btn.Click += (s, e) =>
        {
            ChatInputTextBox.Text = offendingInput;
            ChatInputTextBox.SelectionStart = offendingInput.Length;
            FocusChatInput(null);
        };
        return btn;
    }

    /// <summary>
    /// With a positive retryAfterSeconds the button starts disabled and counts down once a second;
    /// with 3 it shows 3, then 2, then 1, and on the third tick it stops the timer and enables
    /// itself. Null, zero or a negative value enable it at once.
    /// </summary>
    private Button BuildRetryButton(string offendingInput, int? retryAfterSeconds)
    {
        var btn = new Button
        {
            Padding = new Thickness(10, 4, 10, 4)
        };

        // Apply RetryAfter delay if specified
        if (retryAfterSeconds is > 0 and var delay)
        {
            var remaining = delay;
            btn.Content = string.Format(Loc.Get("Error_Action_RetryIn"), remaining);
            btn.IsEnabled = false;
            var timer = this.DispatcherQueue.CreateTimer();
            timer.Interval = TimeSpan.FromSeconds(1);
            timer.Tick += (t, _) =>
            {
                remaining--;
                if (remaining <= 0)
                {
                    timer.Stop();
                    btn.Content = Loc.Get("Error_Action_Retry");
                    btn.IsEnabled = true;
                }
                else
                {
                    btn.Content = string.Format(Loc.Get("Error_Action_RetryIn"), remaining);
                }
            };
            timer.Start();
        }
        else
        {
            btn.Content = Loc.Get("Error_Action_Retry");
        }

        // The button disables itself before resending, so a second click cannot queue the same
        // input again; it echoes the input as a user message and then runs the normal
        // agent-response path. It stays disabled afterwards.
        btn.Click += async (s, e) =>
        {
            btn.IsEnabled = false;
            AddChatMessage(offendingInput, isUser: true);
            await ProcessAgentResponseAsync(offendingInput);
        };
        return btn;
    }

    private Button BuildSignInButton()
    {
        var btn = new Button
        {
            Content = Loc.Get("Error_Action_SignIn"),
            Padding = new Thickness(10, 4, 10, 4)
        };
        btn.Click += (s, e) => ShowSignInPanel();
        return btn;
    }

    private Button BuildTopUpButton()
    {
        var btn = new Button
        {
            Content = Loc.Get("SettingsPage_TopUp"),
            Padding = new Thickness(10, 4, 10, 4)
        };
        btn.Click += (s, e) => OpenPricingPage();
        return btn;
    }

    /// <summary>
    /// Opens the web app's pricing page in the default browser through shell execute; every
    /// exception is swallowed, so a failed launch leaves the chat unaffected.
    /// </summary>
    private static void OpenPricingPage()
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = ClerkAuthService.GetWebappBaseUrl() + "/pricing",
                UseShellExecute = true
            });
        }
        catch
        {
            // a bongeszo megnyitasa nem kritikus
        }
    }

    /// <summary>
    /// Minden AgentError-nal megjeleno bug-report link. Click -> privacy modal megnyitasa.
    /// </summary>
    private HyperlinkButton BuildBugReportLink(string title, string detail)
    {
        // The link content is a bug glyph next to a text label, laid out in a horizontal panel
        // with no spacing; the glyph's right margin supplies the gap.
        var iconGlyph = new FontIcon
        {
            Glyph = "\uEBE8", // Bug icon
            FontSize = 11,
            Margin = new Thickness(0, 0, 4, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        var linkText = new TextBlock
        {
            Text = Loc.Get("BugReport_SendButton"),
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 0
        };
        content.Children.Add(iconGlyph);
        content.Children.Add(linkText);

        var link = new HyperlinkButton
        {
            Content = content,
            Padding = new Thickness(4, 2, 4, 2)
        };
        // The click goes to OnLinkClick on a FailureReportLink instance that carries the link, its
        // label and icon, this window, and the report title and detail.
        link.Click += new FailureReportLink { link = link, window = this, title = title, detail = detail,
            linkText = linkText, iconGlyph = iconGlyph }.OnLinkClick;
        return link;
    }

    /// <summary>
    /// Builds the glass question card (icon + body) shared by single- and multi-choice prompts.
    /// </summary>
    private Border BuildChoicePromptCard(string question, out StackPanel body, string glyph = DecisionCardQuestionGlyph)
    {
        // The ThemeShadow casts from the card's Z translation of 16, which raises the card above
        // the chat surface.
        var card = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = (Brush)Application.Current.Resources["LannetecAgentBubbleBrush"],
            BorderBrush = (Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"],
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Shadow = new Microsoft.UI.Xaml.Media.ThemeShadow(),
            Translation = new System.Numerics.Vector3(0, 0, 16)
        };

        // The 3px accent strip is given a corner radius of 11, the card's 12 less its 1px border,
        // so its top corners fit inside the rounded stroke.
        var inner = new StackPanel();
        // gradient accent strip at the top
        inner.Children.Add(new Border
        {
            Height = 3,
            Background = (Brush)Application.Current.Resources["LannetecGradientBrush"],
            CornerRadius = new CornerRadius(11, 11, 0, 0)
        });

        // The icon column takes its own width and the question column takes all the width left
        // over.
        var grid = new Grid { ColumnSpacing = SeverityBadgeTitleGap };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var iconHost = new Border
        {
            Width = 22, Height = 22,
            CornerRadius = new CornerRadius(7),
            Background = (Brush)Application.Current.Resources["LannetecGradientBrush"],
            VerticalAlignment = VerticalAlignment.Top
        };
        var icon = new FontIcon
        {
            Glyph = glyph,
            FontSize = 11,
            Foreground = (Brush)Application.Current.Resources["LannetecOnAccentBrush"],
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        iconHost.Child = icon;
        grid.Children.Add(iconHost);

        // The question is rendered through the same markdown path as agent bubbles.
        var questionRun = CreateBubbleTextBlock(isUser: false);
        // Emboldening has to run after parsing, because the parser creates the runs; setting the
        // block weight alone does not reach runs that carry their own weight.
        ParseMarkdownToRichText(question, questionRun, BubbleForeground(isUser: false), isUser: false);
        questionRun.FontWeight = FontWeights.SemiBold;
        EmboldenParsedRuns(questionRun);
        questionRun.Margin = new Thickness(0, 1, 0, 0);
        Grid.SetColumn(questionRun, 1);
        grid.Children.Add(questionRun);

        // The body is handed back through the out parameter, so callers add their options below
        // the question grid inside the same padded stack.
        body = new StackPanel
        {
            Spacing = 10,
            Margin = new Thickness(16, 12, 16, 16)
        };
        body.Children.Add(grid);
        inner.Children.Add(body);
        card.Child = inner;
        return card;
    }

    /// <summary>
    /// Walks each paragraph and recurses only into Spans, which reaches nested bold runs; other
    /// inline types are skipped.
    /// </summary>
    private static void EmboldenParsedRuns(RichTextBlock block)
    {
        // the markdown parser emits its own non-variable-font span for **bold** - force SemiBold on
        // those runs so the question's visual weight is uniform, while an explicitly set font
        // (markdown inline code) is left alone.
        void Embolden(InlineCollection inlines)
        {
            foreach (var inline in inlines)
            {
                if (inline is Run run)
                {
                    // A Normal run (weight 400) with no local font is raised to SemiBold (600); a
                    // run that sets its own FontFamily, such as inline code, keeps its weight.
                    if (run.FontWeight.Weight < FontWeights.SemiBold.Weight
                        && run.ReadLocalValue(TextElement.FontFamilyProperty) == DependencyProperty.UnsetValue)
                        run.FontWeight = FontWeights.SemiBold;
                    continue;
                }
                if (inline is Span span) Embolden(span.Inlines);
            }
        }
        // Only Paragraph blocks are visited; any other block type is left as parsed.
        foreach (var b in block.Blocks)
            if (b is Paragraph p) Embolden(p.Inlines);
    }

    /// <summary>
    /// Chat-bubble layout: the question card sits in a grid that keeps the chat-bubble right inset
    /// (40px); on every size change the card's width follows the grid's width, capped at 600px.
    /// </summary>
    private Grid WrapChoicePromptCard(Border card)
    {
        // On each resize the card takes the grid's width clamped to the range 0 to 600: an 800px
        // grid gives 600 and a 450px grid gives 450. The 40px right margin lies outside the width
        // being measured.
        var inner = new Grid { Margin = new Thickness(0, 0, 40, 0) };
        inner.SizeChanged += (_, e) =>
            card.Width = Math.Max(0, Math.Min(600, e.NewSize.Width));
        inner.Children.Add(card);
        return inner;
    }

    /// <summary>
    /// A card redrawn from history passes the values it was <paramref name="answered"/> with, which
    /// are shown picked.
    /// </summary>
    private void AddChoicePromptMessage(AgentChoicePrompt prompt, Func<AgentChoice, Task>? onSelected = null,
        IReadOnlyCollection<string>? answered = null)
    {
        // A multi-select prompt without a callback goes to the separate multi-choice path; a
        // multi-select prompt with a callback falls through and is drawn as single-choice buttons.
        if (prompt.AllowMultiple && onSelected == null)
        {
            AddMultiChoicePromptMessage(prompt, answered);
            return;
        }
        var card = BuildChoicePromptCard(prompt.Question, out var body, DecisionCardQuestionGlyph);
        var optionsPanel = new StackPanel { Spacing = 6 };
        AutomationProperties.SetAutomationId(optionsPanel, "ChoicePromptRow");
        int rowIndex = 0;
        foreach (var choice in prompt.Choices)
        {
            // Primary styling applies only to the first button of an exactly two-option prompt; a
            // card from history highlights its answer instead.
            var button = BuildChoiceButton(choice, optionsPanel,
                                  isAccent: answered?.Contains(choice.Value) ?? (prompt.Choices.Count == 2 && choice == prompt.Choices[0]),
                                  onSelected);
            // The stagger argument grows by 60 for each row, so three options get 200, 260 and
            // 320.
            optionsPanel.Children.Add(button);
            // playful staggered pop-in: each choice rises into view one after another
            Motion.FadeRise(button, 200 + 60 * rowIndex);
            rowIndex++;
        }
        body.Children.Add(optionsPanel);

        // The card is wrapped before insertion so that its width follows the chat panel's width.
        ChatMessagesPanel.Children.Add(WrapChoicePromptCard(card));

        // hero pop-in: the whole question card springs into existence
        Motion.PopIn(card, delayMs: 0, fromScale: 0.96);

        // Stores the action that disables this card's buttons but leaves them visible; cards
        // redrawn from history register it too, and RetireLiveChoicePrompt runs whichever action
        // was stored last.
        TrackLiveChoicePrompt(() =>
        {
            // retire: a user uzenetre a tarcsan megmaradt valasztas inaktivalodik, de lathato marad
            foreach (var child in optionsPanel.Children)
            {
                if (child is Button b) b.IsEnabled = false;
            }
        });
        ScrollChatToBottom();
    }

    /// <summary>
    /// Replaces the stored action outright; it keeps only one action at a time.
    /// </summary>
    private void TrackLiveChoicePrompt(Action retire) => _retireLiveChoicePrompt = retire;

    // inaktivalja az elozmenyekben talalhato valasztast ha van - akkor lathato maradlik, de nem interaktiv
    private void RetireLiveChoicePrompt()
    {
        // The field is read and cleared before the call, so the action runs at most once and a
        // repeated call does nothing.
        var retire = _retireLiveChoicePrompt;
        _retireLiveChoicePrompt = null;
        retire?.Invoke();
    }
}
