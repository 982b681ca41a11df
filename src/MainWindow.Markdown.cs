/*
 * Turns chat message text into WinUI rich text and manages the chat view around it.
 * ParseMarkdownToRichText first cuts out fenced code blocks and passes the text between them to
 * AddMarkdownBlocks. That method handles tables, headings and bullets line by line and sends
 * everything else to ParseInlineMarkdown for links, bare URLs, bold, italic and inline code. Other
 * methods animate new bubbles, scroll the chat through the dispatcher, and keep the message
 * panel's margins clear of the floating header and composer, caching the applied insets in fields.
 * ForceChatIdleNow cancels the current token source and resets the busy, pill and glow state in
 * one pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Composition;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Text;
using Windows.Storage;
using Windows.System;
using System.Text.RegularExpressions;
using QuataLix.Services;
using Windows.System.Power;

namespace QuataLix;

public sealed partial class MainWindow : Microsoft.UI.Xaml.Window
{
    /// <summary>
    /// Plays one storyboard: the border fades from 0 to 1 over 280 ms, while the transform slides
    /// up from 18 px and scales from 0.96 to 1 over 340 ms. The fade therefore ends 60 ms before
    /// the motion settles.
    /// </summary>
    private void AnimateBubbleIn(Border border, CompositeTransform transform)
    {
        var storyboard = new Storyboard();

        // Fade in with cubic ease for organic feel
        var fadeAnimation = new DoubleAnimation
        {
            From = 0,
            To = 1,
            Duration = new Duration(TimeSpan.FromMilliseconds(280)),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        // Opacity is animated on the border itself, while translation and scale are animated on
        // the transform, so the two targets differ.
        Storyboard.SetTarget(fadeAnimation, border);
        Storyboard.SetTargetProperty(fadeAnimation, "Opacity");

        // TranslateY with subtle BackEase for that premium "pop" feel
        var translateAnimation = new DoubleAnimation
        {
            From = 18,
            To = 0,
            Duration = new Duration(TimeSpan.FromMilliseconds(340)),
            EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.3 }
        };
        Storyboard.SetTarget(translateAnimation, transform);
        Storyboard.SetTargetProperty(translateAnimation, "TranslateY");

        // Scale up with BackEase
        var scaleXAnimation = new DoubleAnimation
        {
            From = 0.96,
            To = 1.0,
            Duration = new Duration(TimeSpan.FromMilliseconds(340)),
            EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.3 }
        };
        Storyboard.SetTarget(scaleXAnimation, transform);
        Storyboard.SetTargetProperty(scaleXAnimation, "ScaleX");

        var scaleYAnimation = new DoubleAnimation
        {
            From = 0.96,
            To = 1.0,
            Duration = new Duration(TimeSpan.FromMilliseconds(340)),
            EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.3 }
        };
        Storyboard.SetTarget(scaleYAnimation, transform);
        Storyboard.SetTargetProperty(scaleYAnimation, "ScaleY");

        storyboard.Children.Add(fadeAnimation);
        storyboard.Children.Add(translateAnimation);
        storyboard.Children.Add(scaleXAnimation);
        storyboard.Children.Add(scaleYAnimation);
        // The storyboard is started and not kept, so nothing here stops it or waits for it to
        // finish.
        storyboard.Begin();
    }


    /// <summary>
    /// Parse markdown and fill a RichTextBlock with formatted content
    /// </summary>
    private void ParseMarkdownToRichText(string content, RichTextBlock richTextBlock, Microsoft.UI.Xaml.Media.Brush foregroundBrush, bool isUser)
    {
        // Code blocks can have optional language: ```python ... ``` or ``` ... ```
        string codeBlockPattern = @"```(\w*)\r?\n?([\s\S]*?)```"; // Code blocks

        // All content goes into this single paragraph as inlines. Code blocks, tables and headings
        // are separated by LineBreak elements rather than by separate blocks.
        Paragraph paragraph = new Paragraph();
        richTextBlock.Blocks.Add(paragraph);

        // The lazy body stops at the first closing fence. For example, "a```py\nx=1```b" yields
        // language "py", code "x=1", text before "a" and text after "b". An unclosed fence does
        // not match and stays ordinary text.
        MatchCollection codeBlockMatches = Regex.Matches(content, codeBlockPattern);
        int lastIndex = 0;

        foreach (Match codeMatch in codeBlockMatches)
        {
            // Add text before code block
            if (codeMatch.Index > lastIndex)
            {
                string beforeText = content.Substring(lastIndex, codeMatch.Index - lastIndex);
                AddMarkdownBlocks(beforeText, paragraph, richTextBlock, foregroundBrush, isUser);
            }

            string? language = codeMatch.Groups[1].Value;
            string codeContent = codeMatch.Groups[2].Value.Trim();

            // A code block starts on a new line only when something already precedes it in the
            // paragraph. A LineBreak always follows the block.
            if (paragraph.Inlines.Count > 0)
            {
                paragraph.Inlines.Add(new LineBreak());
            }
            // The trimmed code is added as a single run and skips inline parsing, so markdown
            // characters inside it stay literal.
            var codeRun = new Microsoft.UI.Xaml.Documents.Run
            {
                Text = codeContent,
                FontFamily = new FontFamily("Cascadia Mono, Consolas"),
                FontSize = 12,
                Foreground = BubbleAccent(isUser)
            };
            paragraph.Inlines.Add(codeRun);
            paragraph.Inlines.Add(new LineBreak());

            // Moves past the closing fence so the next slice starts right after it.
            lastIndex = codeMatch.Index + codeMatch.Length;
        }

        // With no fences at all, lastIndex is still 0 and the whole content is handled here. Empty
        // content leaves just the empty paragraph.
        if (lastIndex < content.Length)
        {
            string remainingText = content.Substring(lastIndex);
            AddMarkdownBlocks(remainingText, paragraph, richTextBlock, foregroundBrush, isUser);
        }
    }

    private void AddMarkdownBlocks(string text, Paragraph paragraph, RichTextBlock richTextBlock, Microsoft.UI.Xaml.Media.Brush foregroundBrush, bool isUser)
    {
        // Normalizes CRLF first so the split gives one entry per line. Each line after the first
        // gets a leading LineBreak, so a blank line produces two consecutive breaks.
        string[] lines = text.Replace("\r\n", "\n").Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            if (i > 0)
            {
                paragraph.Inlines.Add(new LineBreak());
            }

            string line = lines[i];
            // A table needs a pipe row followed directly by a separator row. Without that, the
            // line falls through to the other handlers and its pipes show literally.
            if (IsTableRow(line) && i + 1 < lines.Length && IsTableSeparator(lines[i + 1]))
            {
                List<string[]> rows = new List<string[]> { SplitTableRow(line) };
                // Skips the header and separator, then collects body rows until a line is not a
                // row or is another separator.
                i += 2;
                while (i < lines.Length && IsTableRow(lines[i]) && !IsTableSeparator(lines[i]))
                {
                    rows.Add(SplitTableRow(lines[i]));
                    i++;
                }

                paragraph.Inlines.Add(new InlineUIContainer
                {
                    Child = BuildMarkdownTable(rows, richTextBlock.FontSize, foregroundBrush, isUser)
                });
                // Undoes the loop's own increment so the first non-table line is processed next.
                // For lines [header, separator, r1, "text"], i goes 0 → 2 → 3, drops back to 2,
                // and the loop moves it to 3.
                i--;
                continue;
            }

            // Needs one to six hashes followed by whitespace, so "#tag" is not a heading. Heading
            // text is not inline-parsed. Sizes scale by 1.45, 1.25 and 1.1 for levels 1, 2 and
            // 3–6; at font size 14, level 1 gives round(20.3) = 20.
            Match headingMatch = Regex.Match(line, @"^(#{1,6})\s+(.*)$");
            if (headingMatch.Success)
            {
                int level = headingMatch.Groups[1].Value.Length;
                double scale = level switch
                {
                    1 => 1.45,
                    2 => 1.25,
                    _ => 1.1
                };
                paragraph.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run
                {
                    Text = headingMatch.Groups[2].Value.Trim(),
                    Foreground = foregroundBrush,
                    FontWeight = FontWeights.SemiBold,
                    FontSize = Math.Round(richTextBlock.FontSize * scale)
                });
                continue;
            }

            // Checked after headings. Requires whitespace after the marker, so "**bold**" is not
            // taken for a bullet. Indentation is kept and the marker is swapped for a bullet
            // glyph: "  - item" becomes "  •  item", which is then inline-parsed.
            Match bulletMatch = Regex.Match(line, @"^(\s*)[-*]\s+(.*)$");
            if (bulletMatch.Success)
            {
                ParseInlineMarkdown(bulletMatch.Groups[1].Value + "•  " + bulletMatch.Groups[2].Value, paragraph.Inlines, foregroundBrush, isUser);
                continue;
            }

            // Empty lines add nothing beyond the LineBreak already inserted for them.
            if (line.Length > 0)
            {
                ParseInlineMarkdown(line, paragraph.Inlines, foregroundBrush, isUser);
            }
        }
    }

    private static bool IsTableRow(string line)
    {
        string trimmed = line.Trim();
        // Requires at least two characters after trimming, so a lone "|" is not a row.
        return trimmed.Length >= 2 && trimmed.StartsWith('|') && trimmed.EndsWith('|');
    }

    private static bool IsTableSeparator(string line)
    {
        string trimmed = line.Trim();
        // Only spaces, dashes, colons and pipes are allowed, plus at least one dash: "|---|:--:|"
        // passes, "| | |" fails.
        return IsTableRow(trimmed) && trimmed.Contains('-') &&
               trimmed.All(c => c is ' ' or '-' or ':' or '|');
    }

    private static string[] SplitTableRow(string line)
    {
        // Outer pipes are stripped before splitting, so "| a | b |" gives ["a", "b"] and not empty
        // edge cells.
        return line.Trim().Trim('|').Split('|').Select(c => c.Trim()).ToArray();
    }

    /// <summary>
    /// Builds a markdown table out of a single Grid: cell columns are sized to their content but
    /// capped (and wrapped) at a max width, so wide tables never refuse to fit narrow bubbles.
    /// Hairline dividers span the whole table.
    /// </summary>
    private FrameworkElement BuildMarkdownTable(List<string[]> rows, double fontSize, Microsoft.UI.Xaml.Media.Brush foregroundBrush, bool isUser)
    {
        // Builds 2 × colCount − 1 Auto columns. Even indexes hold cells and odd indexes hold
        // vertical separators, so 3 table columns make 5 grid columns.
        var table = new Grid { Margin = new Thickness(0, 6, 0, 6) };
        // The widest row sets the column count, and shorter rows leave their trailing cells empty.
        // The caller always supplies at least the header row, so Max has input.
        int colCount = rows.Max(r => r.Length);
        for (int c = 0; c < colCount; c++)
        {
            table.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            if (c < colCount - 1)
            {
                table.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            }
        }
        int fullSpan = table.ColumnDefinitions.Count;
        // Shares about 540 px minus 15 px per gap, with a floor of 110. Three columns give (540 −
        // 30) / 3 = 170. Six columns give 77.5, which is raised to 110. One column gives 540.
        double maxColumnWidth = Math.Max(110d, (540d - 15d * (colCount - 1)) / colCount);

        // Pass 1: every row's cells + a divider under each row except the last.
        int lineRow = 0;
        // Grid rows alternate between content and divider, and lineRow tracks the grid row. n
        // table rows use 2n − 1 grid rows.
        for (int r = 0; r < rows.Count; r++)
        {
            table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (int c = 0; c < rows[r].Length && c < colCount; c++)
            {
                // The 7 px padding is applied only on inner sides, so the first and last columns
                // sit flush with the table edges.
                var cell = new TextBlock
                {
                    FontSize = fontSize,
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = maxColumnWidth,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(c == 0 ? 0 : 7, 3, c == colCount - 1 ? 0 : 7, 3)
                };
                ParseInlineMarkdown(rows[r][c], cell.Inlines, foregroundBrush, isUser);
                if (r == 0)
                {
                    cell.FontWeight = FontWeights.SemiBold;
                }
                Grid.SetRow(cell, lineRow);
                // Multiplying by two places cells on the even grid columns and leaves the odd ones
                // for separators.
                Grid.SetColumn(cell, c * 2);
                table.Children.Add(cell);
            }
            lineRow++;

            if (r < rows.Count - 1)
            {
                table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                // The divider under the header is fully opaque, while dividers between body rows
                // use 0.65. Each spans every grid column.
                var divider = new Microsoft.UI.Xaml.Shapes.Rectangle
                {
                    Height = 1.5,
                    Fill = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["DividerStrokeColorDefaultBrush"],
                    Opacity = r == 0 ? 1d : 0.65d,
                    HorizontalAlignment = HorizontalAlignment.Stretch
                };
                Grid.SetRow(divider, lineRow);
                Grid.SetColumnSpan(divider, fullSpan);
                table.Children.Add(divider);
                lineRow++;
            }
        }

        // Pass 2: dividers between columns, spanning the entire height.
        for (int c = 0; c < colCount - 1; c++)
        {
            var separator = new Microsoft.UI.Xaml.Shapes.Rectangle
            {
                Width = 1.5,
                Fill = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["DividerStrokeColorDefaultBrush"],
                Opacity = 0.65d,
                VerticalAlignment = VerticalAlignment.Stretch
            };
            Grid.SetColumn(separator, c * 2 + 1);
            Grid.SetRow(separator, 0);
            // Spans every grid row, dividers included, so the vertical lines run unbroken. Max
            // keeps the span at 1 or more.
            Grid.SetRowSpan(separator, Math.Max(1, lineRow));
            table.Children.Add(separator);
        }
        return table;
    }

    /// <summary>
    /// Parse inline markdown (bold, italic, code...) and add to inlines collection
    /// </summary>
    private void ParseInlineMarkdown(string text, InlineCollection inlines, Microsoft.UI.Xaml.Media.Brush foregroundBrush, bool isUser)
    {
        // Alternation order matters. The markdown link comes before the bare URL so its URL is not
        // matched twice, and bold comes before italic so "**" is not read as two italics. Groups
        // 2/3, 4, 6, 8 and 10 carry the captured pieces. Matches do not nest, so markup inside
        // bold or italic stays literal.
        string combinedPattern = @"(\[([^\]]+)\]\((https?://[^\s)]+)\))|(https?://[^\s)\]]+)|(\*\*(.+?)\*\*)|(\*(.+?)\*)|(`([^`]+)`)";

        MatchCollection matches = Regex.Matches(text, combinedPattern);
        int lastIndex = 0;

        foreach (Match match in matches)
        {
            // Add text before the markdown
            if (match.Index > lastIndex)
            {
                string beforeText = text.Substring(lastIndex, match.Index - lastIndex);
                // Plain text between matches keeps its newlines as LineBreak elements.
                AddTextWithLineBreaks(beforeText, inlines, foregroundBrush, FontWeights.Normal, Windows.UI.Text.FontStyle.Normal, false);
            }

            // Determine which pattern matched and apply formatting
            if (match.Groups[2].Success) // Markdown link [text](url)
            {
                AddHyperlink(match.Groups[2].Value, match.Groups[3].Value, inlines, isUser);
            }
            else if (match.Groups[4].Success) // Bare URL
            {
                string url = match.Groups[4].Value.TrimEnd('.', ',', ';', ':', '!', '?', '"', '\'');
                AddHyperlink(url, url, inlines, isUser);
                if (url.Length < match.Groups[4].Value.Length)
                {
                    AddTextWithLineBreaks(match.Groups[4].Value.Substring(url.Length), inlines, foregroundBrush, FontWeights.Normal, Windows.UI.Text.FontStyle.Normal, false);
                }
            }
            else if (match.Groups[6].Success) // Bold
            {
                var run = new Microsoft.UI.Xaml.Documents.Run
                {
                    Text = match.Groups[6].Value,
                    Foreground = foregroundBrush,
                    FontWeight = FontWeights.Bold
                };
                inlines.Add(run);
            }
            else if (match.Groups[8].Success) // Italic
            {
                var run = new Microsoft.UI.Xaml.Documents.Run
                {
                    Text = match.Groups[8].Value,
                    Foreground = foregroundBrush,
                    FontStyle = Windows.UI.Text.FontStyle.Italic
                };
                inlines.Add(run);
            }
            else if (match.Groups[10].Success) // Inline code
            {
                var run = new Microsoft.UI.Xaml.Documents.Run
                {
                    Text = match.Groups[10].Value,
                    FontFamily = new FontFamily("Cascadia Mono, Consolas"),
                    FontSize = 13,
                    Foreground = BubbleAccent(isUser)
                };
                inlines.Add(run);
            }

            // Jumps past the whole match, including its markup characters, so they never show.
            lastIndex = match.Index + match.Length;
        }

        // Add any remaining text after the last match
        if (lastIndex < text.Length)
        {
            string remainingText = text.Substring(lastIndex);
            AddTextWithLineBreaks(remainingText, inlines, foregroundBrush, FontWeights.Normal, Windows.UI.Text.FontStyle.Normal, false);
        }
    }

    /// <summary>
    /// Adds a clickable hyperlink inline to the inlines collection (with fallback behavior)
    /// </summary>
    private void AddHyperlink(string label, string url, InlineCollection inlines, bool isUser)
    {
        var accent = BubbleAccent(isUser);

        // Only absolute http or https URIs become a Hyperlink. If parsing fails or building the
        // hyperlink throws, the label is still shown as a plain accent-colored run, so the text
        // never disappears.
        if (Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
        {
            try
            {
                var hyperlink = new Hyperlink
                {
                    NavigateUri = uri,
                    Foreground = accent,
                    UnderlineStyle = UnderlineStyle.Single
                };
                hyperlink.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = label, Foreground = accent });
                inlines.Add(hyperlink);
                return;
            }
            catch (Exception)
            {
            }
        }

        // Fallback to plain colored text if invalid or unsupported scheme
        inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = label, Foreground = accent });
    }

    /// <summary>
    /// Add text to inlines, converting \n to LineBreak elements
    /// </summary>
    private void AddTextWithLineBreaks(string text, InlineCollection inlines, Microsoft.UI.Xaml.Media.Brush foregroundBrush, Windows.UI.Text.FontWeight fontWeight, Windows.UI.Text.FontStyle fontStyle, bool isCode)
    {
        // Splits on CRLF or LF. Empty segments add no run but still add a break, so "a\n\nb"
        // becomes run, break, break, run.
        string[] lines = text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);

        for (int i = 0; i < lines.Length; i++)
        {
            if (!string.IsNullOrEmpty(lines[i]))
            {
                var run = new Microsoft.UI.Xaml.Documents.Run
                {
                    Text = lines[i],
                    Foreground = foregroundBrush,
                    FontWeight = fontWeight,
                    FontStyle = fontStyle
                };
                if (isCode)
                {
                    run.FontFamily = new FontFamily("Cascadia Mono, Consolas");
                    run.FontSize = 12;
                }
                inlines.Add(run);
            }

            // Add LineBreak element for \n (except for the last line)
            if (i < lines.Length - 1)
            {
                inlines.Add(new LineBreak());
            }
        }
    }

    private void EnsureChatElementVisible(FrameworkElement element)
    {
        // Queued at low priority so layout for a just-added element can run before it is measured.
        // Any exception from the measuring or scrolling is swallowed.
        DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () =>
        {
            try
            {
                ChatScrollViewer.UpdateLayout();
                var point = element.TransformToVisual(ChatScrollViewer).TransformPoint(new Windows.Foundation.Point(0, 0));
                double relativeY = point.Y;
                // Scroll down just enough to reveal the element's bottom, never past its top
                double delta = Math.Min(relativeY + element.ActualHeight - ChatScrollViewer.ViewportHeight, Math.Max(0, relativeY));

                // Movements of 1 px or less are ignored to avoid jitter.
                if (delta > 1.0)
                {
                    ChatScrollViewer.ChangeView(null, ChatScrollViewer.VerticalOffset + delta, null);
                }
            }
            catch
            {
            }
        });
    }

    private void ScrollChatToBottom()
    {
        // The flag folds repeated calls into one queued scroll. It is cleared when the callback
        // starts, so later calls can queue again.
        if (_chatScrollPending) return;
        _chatScrollPending = true;

        // Low priority: lets the pending layout pass size the content to its final height first.
        DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () =>
        {
            _chatScrollPending = false;
            ChatScrollViewer.UpdateLayout();
            // If the animated ChangeView reports no change, the scroll is retried without
            // animation.
            if (!ChatScrollViewer.ChangeView(null, ChatScrollViewer.ScrollableHeight, null))
            {
                ChatScrollViewer.ChangeView(null, ChatScrollViewer.ScrollableHeight, null, disableAnimation: true);
            }
        });
    }

    private void OnChatFloatingLayerSizeChanged(object sender, Microsoft.UI.Xaml.SizeChangedEventArgs e)
    {
        UpdateChatBottomInset();
        SizeComposerGlow();
    }

    private void OnChatHeaderSizeChanged(object sender, Microsoft.UI.Xaml.SizeChangedEventArgs e)
    {
        UpdateChatTopInset();
    }

    private void UpdateChatTopInset()
    {
        double top = ChatHeaderCard.ActualHeight;
        // Changes under half a pixel are ignored so subpixel size updates don't reset the margin
        // and start another layout pass. The field holds the last applied value.
        if (Math.Abs(top - _chatTopInset) < 0.5) return;
        _chatTopInset = top;
        var m = ChatMessagesPanel.Margin;
        // The header floats over the messages, so the top margin is its height plus 12.
        ChatMessagesPanel.Margin = new Microsoft.UI.Xaml.Thickness(m.Left, top + 12, m.Right, m.Bottom);
    }

    /// <summary>Keeps the newest bubble clear of the floating composer (and hint line above it).</summary>
    private void UpdateChatBottomInset()
    {
        // For example, a 60 px composer with a visible 20 px hint gives 60 + 32 + 20 + 8 = 120,
        // and the bottom margin becomes 132.
        double bottom = ChatComposerCard.ActualHeight + 32;
        if (ChatHintRow.Visibility == Visibility.Visible)
        {
            bottom += ChatHintRow.ActualHeight + 8;
        }
        if (Math.Abs(bottom - _chatBottomInset) < 0.5) return;
        _chatBottomInset = bottom;
        var m = ChatMessagesPanel.Margin;
        ChatMessagesPanel.Margin = new Microsoft.UI.Xaml.Thickness(m.Left, m.Top, m.Right, bottom + 12);
        // When the view was pinned to the bottom, it jumps there again without animation so the
        // newest bubble stays visible after the margin grows.
        if (_chatPinnedToBottom)
        {
            ChatScrollViewer.UpdateLayout();
            ChatScrollViewer.ChangeView(null, ChatScrollViewer.ScrollableHeight, null, disableAnimation: true);
        }
    }

    /// <summary>
    /// True while a chat turn is processing or while _cuCard is set.
    /// </summary>
    private bool IsTaskActive => _isChatProcessing || _cuCard != null;

    /// Aborts an in-progress chat turn so the user can switch tasks inside the same conversation (without wiping it).
    private void AbortActiveTaskForTransition()
    {
        // If _agent is null, only the UI reset runs.
        _agent?.AbandonCurrentTurn();
        ForceChatIdleNow();
    }

    private void ForceChatIdleNow()
    {
        // The field is cleared before Cancel, so code reading it afterwards sees no active source.
        // Exceptions from Cancel, such as from a disposed source or a registered callback, are
        // swallowed so the reset still completes.
        var oldCts = _chatCts;
        _chatCts = null;
        try
        {
            oldCts?.Cancel();
        }
        catch
        {
        }

        if (_cuCard != null)
        {
            // Keeps any outcome already recorded and falls back to Cancelled only when none
            // exists, before finalizing the session.
            _cuLastOutcome ??= ComputerUseOutcome.Cancelled;
            FinalizeComputerUseSession();
        }

        _isChatProcessing = false;
        // The busy look is undone only while the input box is enabled.
        if (ChatInputTextBox.IsEnabled) ApplyChatInputBusyLook(false);
        UpdateMicAvailability();
        SettleRunningActionPillAsStopped();
        // The pill tracking is reset after the running pill is settled, so the next turn starts
        // with no pill and attempt 0.
        _currentActionPillText = null;
        _currentActionPillName = null;
        _currentActionPillAttempt = 0;
        _currentActionPill = null;
        StopComposerGlow();
        ResetChatProgressUI();
    }
}
