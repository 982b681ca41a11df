/*
 * Runs the guided tour of the chat window, rotates the chat hints, and drives the composer's
 * feedback while an action runs: progress row, tint wash, breathing glow and a closing flourish.
 * The tour starts on its own after a delay only while settings say it hasn't been seen, and ending
 * it marks it seen. Hints cycle through ChatHintKeys and skip the dictation hint when the mic
 * button is hidden. The chosen index is saved to SettingsStore, so the next ShowChatHint carries
 * on from there. The glow, halo, wash timer and current action pill live in fields shared across
 * these calls, so the start and end calls for the composer must be paired.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using QuataLix.Components;
using QuataLix.Models;
using QuataLix.Services;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Windows.ApplicationModel.Resources;
using Windows.Media.SpeechRecognition;
using Windows.Storage;
using Windows.UI;
using WinRT.Interop;

namespace QuataLix
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Steps come out in display order. The welcome step sets no Target, while every later step
        /// points at a control, so the tour has four steps, or five when the mic step is included.
        /// </summary>
        private List<TourStep> BuildTourSteps()
        {
            var steps = new List<TourStep>
            {
                new TourStep
                {
                    Title = Loc.Get("Tour_Welcome_Title"),
                    Body = Loc.Get("Tour_Welcome_Body"),
                    Glyph = "\uE946"
                },
                new TourStep
                {
                    Target = ChatInputTextBox,
                    Title = Loc.Get("Tour_Chat_Title"),
                    Body = Loc.Get("Tour_Chat_Body"),
                    Glyph = "\uED15"
                }
            };

            // Mic visibility is read when the list is built. A mic button hidden at that moment
            // leaves its step out of that run of the tour.
            if (ChatMicButton.Visibility == Visibility.Visible)
            {
                steps.Add(new TourStep
                {
                    Target = ChatMicButton,
                    Title = Loc.Get("Tour_Mic_Title"),
                    Body = Loc.Get("Tour_Mic_Body"),
                    Glyph = "\uE720"
                });
            }

            steps.Add(new TourStep
            {
                Target = NewChatNavItem,
                Title = Loc.Get("Tour_NewChat_Title"),
                Body = Loc.Get("Tour_NewChat_Body"),
                Glyph = "\uE932"
            });
            steps.Add(new TourStep
            {
                Target = SettingsNavItem,
                Title = Loc.Get("Tour_Settings_Title"),
                Body = Loc.Get("Tour_Settings_Body"),
                Glyph = "\uE713"
            });

            return steps;
        }

        /// <summary>
        /// The IsRunning guard keeps a second call from restarting a tour already on screen. Labels
        /// are set before Start, and the steps are rebuilt on every start so the mic step follows
        /// the current visibility.
        /// </summary>
        private void StartGuidedTour()
        {
            if (TourOverlay.IsRunning)
                return;

            TourOverlay.SetLabels(
                Loc.Get("Tour_Back"),
                Loc.Get("Tour_Skip"),
                Loc.Get("Tour_Next"),
                Loc.Get("Tour_Done"),
                Loc.Get("Tour_StepCounterFormat")
            );

            TourOverlay.Start(BuildTourSteps());
        }

        /// <summary>
        /// The flag is checked first so a seen tour never waits. After the 1400 ms delay every
        /// condition is read again, because a manual tour, settings, compact mode or a hidden chat
        /// panel may have come up meanwhile. Any of these cancels this attempt without saving the
        /// flag, so a later call can still show the tour.
        /// </summary>
        private async Task MaybeStartFirstRunTourAsync()
        {
            if (SettingsStore.GetIntroTourSeen())
                return;

            await Task.Delay(1400);
            if (TourOverlay.IsRunning)
                return;
            if (_isSettingsOpen || _inCompactMode)
                return;
            if (ChatPanel.Visibility != Visibility.Visible)
                return;

            StartGuidedTour();
        }

        /// <summary>
        /// The seen flag is read before it is saved, so isFirstFinish is true only the first time a
        /// tour ends, whether completed or skipped. Only then is EnsureBalanceReminderDismissed
        /// awaited. The audit log call is not awaited, and focus returns to the chat input every
        /// time.
        /// </summary>
        private async void OnTourFinished(object? sender, bool completed)
        {
            var isFirstFinish = !SettingsStore.GetIntroTourSeen();
            SettingsStore.SaveIntroTourSeen(true);
            new AuditLogService().LogAppEventAsync("intro-tour", completed ? "success" : "skipped");
            if (isFirstFinish)
                await EnsureBalanceReminderDismissed();
            FocusChatInput();
        }

        /// <summary>
        /// Walks from 'from' in steps of delta with wrap-around and returns the first index that
        /// passes the filter. At most count candidates are tried, the last being 'from' itself. The
        /// double modulo keeps the result non-negative because C# % keeps the dividend's sign: with
        /// count 5, from 0 and delta -1, i=1 gives ((-1 % 5) + 5) % 5 = 4. It returns -1 when count
        /// is zero or every candidate is skipped, such as a dictation-only list with the mic
        /// hidden.
        /// </summary>
        private int StepChatHint(int from, int delta)
        {
            bool voiceAvailable = ChatMicButton.Visibility == Visibility.Visible;
            int count = ChatHintKeys.Length;
            for (int i = 1; i <= count; i++)
            {
                int candidate = ((from + delta * i) % count + count) % count;
                if (ChatHintKeys[candidate] == "ChatHint_Dictate" && !voiceAvailable)
                    continue;
                return candidate;
            }
            return -1;
        }

        /// <summary>
        /// Starts from the saved index moved forward by one, so each showing presents the next
        /// hint. Nothing appears once the chat has ended or when no hint qualifies.
        /// </summary>
        private void ShowChatHint()
        {
            if (_chatEnded)
                return;
            int index = StepChatHint(SettingsStore.GetChatHintIndex(), 1);
            if (index < 0)
                return;
            ApplyChatHint(index, crossFade: false);
            Motion.RevealPanel(ChatHintRow);
        }

        /// <summary>
        /// The index goes to the field, which drives the prev/next buttons, and to settings, which
        /// drives ShowChatHint. With crossFade the text is swapped inside the CrossFade callback;
        /// otherwise it changes at once.
        /// </summary>
        private void ApplyChatHint(int index, bool crossFade = false)
        {
            _chatHintIndex = index;
            SettingsStore.SaveChatHintIndex(index);
            string text = Loc.Get(ChatHintKeys[index]);
            if (crossFade)
                Motion.CrossFade(ChatHintText, () => ChatHintText.Text = text);
            else
                ChatHintText.Text = text;
        }

        private void OnChatHintPrevClick(object sender, RoutedEventArgs e) => StepChatHintBy(-1);

        private void OnChatHintNextClick(object sender, RoutedEventArgs e) => StepChatHintBy(1);

        /// <summary>
        /// Steps from the in-memory index, not the stored one. A -1 result leaves the current hint
        /// in place.
        /// </summary>
        private void StepChatHintBy(int delta)
        {
            int index = StepChatHint(_chatHintIndex, delta);
            if (index >= 0)
                ApplyChatHint(index, crossFade: true);
        }

        /// <summary>
        /// The visibility guard keeps the fade-out from running again on a row that is already
        /// collapsed.
        /// </summary>
        private void HideChatHint()
        {
            if (ChatHintRow.Visibility != Visibility.Visible)
                return;
            Motion.FadeOutCollapse(ChatHintRow);
        }

        private void AddChatSystemMessage(string content)
        {
            AddChatSystemMessageReturningText(content);
        }

        /// <summary>
        /// The background is the brushKey color at alpha 30 of 255, while the text uses the brush
        /// itself. The TextBlock is returned so a caller can change the message later.
        /// AddChatSystemMessage discards it.
        /// </summary>
        private TextBlock AddChatSystemMessageReturningText(string content, string brushKey = "LannetecInfoBrush")
        {
            Color accent = ResourceColor(brushKey);
            var border = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(30, accent.R, accent.G, accent.B)),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 8, 12, 8),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 4, 0, 4)
            };
            var text = new TextBlock
            {
                Text = content,
                FontSize = 12,
                Foreground = Application.Current.Resources[brushKey] as Brush,
                TextWrapping = TextWrapping.Wrap
            };
            border.Child = text;
            ChatMessagesPanel.Children.Add(border);
            Motion.PopIn(border, delayMs: 0, fromScale: 0.9);
            ScrollChatToBottom();
            return text;
        }

        /// <summary>
        /// When the latest pill belongs to the same action name, compared ordinally, that pill is
        /// updated in place with new text and brush, an animated wash and a pulse. Otherwise a new
        /// pill is added and becomes the current one. Only the most recent pill can be updated this
        /// way; an earlier pill with the same name stays as it was once another action's pill
        /// follows. With no wash given, the outcome color at alpha 30 is used.
        /// </summary>
        private void WriteActionOutcomePill(string actionName, string finalText, string outcomeKey, Windows.UI.Color? wash = null)
        {
            var accent = ResourceColor(outcomeKey);
            var brush = Application.Current.Resources[outcomeKey] as Brush;
            var washColor = wash ?? Color.FromArgb(30, accent.R, accent.G, accent.B);
            if (_currentActionPillText != null && _currentActionPill != null &&
                string.Equals(_currentActionPillName, actionName, StringComparison.Ordinal))
            {
                _currentActionPillText.Text = finalText;
                _currentActionPillText.Foreground = brush;
                Motion.AnimateBackgroundColor(_currentActionPill, washColor, 260);
                Motion.Pulse(_currentActionPill, 1.03f);
                return;
            }
            var border = new Border
            {
                Background = new SolidColorBrush(washColor),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 8, 12, 8),
                HorizontalAlignment = HorizontalAlignment.Center,
                MinWidth = 220,
                Margin = new Thickness(0, 4, 0, 4),
                Shadow = new ThemeShadow(),
                Translation = new System.Numerics.Vector3(0f, 0f, 16f),
            };
            var label = new TextBlock
            {
                Text = finalText,
                FontSize = 12,
                Foreground = brush,
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Left
            };
            border.Child = label;
            ChatMessagesPanel.Children.Add(border);
            Motion.PopIn(border, delayMs: 0, fromScale: 0.9);
            ScrollChatToBottom();
            _currentActionPill = border;
            _currentActionPillText = label;
            _currentActionPillName = actionName;
        }

        /// <summary>
        /// Built once, and later calls return at the guard. A drop shadow masked by the glow ring's
        /// alpha sits on a sprite visual attached to ChatComposerHalo. SizeChanged keeps the sprite
        /// the size of the halo element, and the shadow is stored so StartComposerGlow and
        /// FlourishComposerGlow can change its color and blur.
        /// </summary>
        private void EnsureComposerHalo()
        {
            if (_composerHalo is not null)
                return;
            var compositor = ElementCompositionPreview.GetElementVisual(ChatComposerHalo).Compositor;
            var drop = compositor.CreateDropShadow();
            drop.Mask = ChatComposerGlowRing.GetAlphaMask();
            drop.Color = ResourceColor("LannetecPrimaryBrush");
            drop.BlurRadius = 24f;
            var haloVisual = compositor.CreateSpriteVisual();
            haloVisual.Shadow = drop;
            haloVisual.Size = new System.Numerics.Vector2((float)ChatComposerHalo.ActualWidth, (float)ChatComposerHalo.ActualHeight);
            ElementCompositionPreview.SetElementChildVisual(ChatComposerHalo, haloVisual);
            ChatComposerHalo.SizeChanged += (_, args) =>
                haloVisual.Size = new System.Numerics.Vector2((float)args.NewSize.Width, (float)args.NewSize.Height);
            _composerHalo = drop;
        }

        /// <summary>
        /// Skips when the card hasn't been laid out (width 0). Otherwise the glow is 4 px larger
        /// than the card in each dimension, so a 300x48 card gives a 304x52 glow.
        /// </summary>
        private void SizeComposerGlow()
        {
            if (ChatComposerCard.ActualWidth <= 0)
                return;
            ChatComposerGlow.Width = ChatComposerCard.ActualWidth + 4;
            ChatComposerGlow.Height = ChatComposerCard.ActualHeight + 4;
        }

        /// <summary>
        /// Label, progress bar and tint are reset on every call. A second call while the row is
        /// visible therefore only updates them; hiding the input and mic and popping in the row
        /// happen on the first call alone.
        /// </summary>
        private void ShowComposerProgress(string actionName)
        {
            ChatProgressStatusText.Text = actionName;
            ChatProgressPercentText.Text = "";
            ChatExecutionProgressBar.IsIndeterminate = true;
            ChatExecutionProgressBar.Value = 0;
            var accent = ResourceColor("LannetecAccentTextBrush");
            Motion.AnimateBackgroundColor(ChatComposerTint, Color.FromArgb(22, accent.R, accent.G, accent.B), 260);
            if (ChatComposerProgressRow.Visibility == Visibility.Visible)
                return;
            ChatInputTextBox.Visibility = Visibility.Collapsed;
            ChatMicButton.Visibility = Visibility.Collapsed;
            ChatComposerProgressRow.Visibility = Visibility.Visible;
            Motion.PopIn(ChatComposerProgressRow, delayMs: 0, fromScale: 0.98);
        }

        /// <summary>
        /// Washes the tint in the outcome color at alpha 30, then fades it to transparent after 700
        /// ms. Any pending timer is stopped first so an earlier wash can't clear this one early.
        /// The Tick handler stops its own timer and clears the field, so the wash runs once.
        /// </summary>
        private void HideComposerProgress(Color outcome)
        {
            Motion.AnimateBackgroundColor(ChatComposerTint, Color.FromArgb(30, outcome.R, outcome.G, outcome.B), 260);
            ResetComposerProgressRow();
            _composerWashTimer?.Stop();
            _composerWashTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
            _composerWashTimer.Tick += (s, _) =>
            {
                (s as DispatcherTimer)?.Stop();
                _composerWashTimer = null;
                Motion.AnimateBackgroundColor(ChatComposerTint, Colors.Transparent, 260);
            };
            _composerWashTimer.Start();
        }

        /// <summary>
        /// Ends at once with no outcome wash. The pending wash timer is cancelled so it can't fire
        /// later on an idle composer.
        /// </summary>
        private void ClearComposerProgress()
        {
            _composerWashTimer?.Stop();
            _composerWashTimer = null;
            ResetComposerProgressRow();
            Motion.AnimateBackgroundColor(ChatComposerTint, Colors.Transparent, 260);
        }

        /// <summary>
        /// Mic visibility goes through ApplyVoiceTypingAvailability rather than being forced
        /// visible, because ShowComposerProgress collapsed it whatever voice typing allowed.
        /// </summary>
        private void ResetComposerProgressRow()
        {
            ChatComposerProgressRow.Visibility = Visibility.Collapsed;
            ChatInputTextBox.Visibility = Visibility.Visible;
            ApplyVoiceTypingAvailability();
            ChatProgressStatusText.Text = string.Empty;
            ChatProgressPercentText.Text = string.Empty;
            ChatExecutionProgressBar.IsIndeterminate = true;
            ChatExecutionProgressBar.Value = 0;
        }

        /// <summary>
        /// A non-null storyboard means the glow is already breathing. The scale reset undoes the
        /// 1.10 left by FlourishComposerGlow, and the halo color is set back to primary after a
        /// success or failure flourish. When Breathe returns null the glow is hidden and no blur
        /// animation starts. Otherwise the halo blur cycles 18→34→18 over the same 1800 ms as the
        /// breathing.
        /// </summary>
        private void StartComposerGlow()
        {
            if (_composerGlowStoryboard is not null)
                return;
            EnsureComposerHalo();
            SizeComposerGlow();
            if (ChatComposerGlow.RenderTransform is CompositeTransform t)
            {
                t.ScaleX = 1d;
                t.ScaleY = 1d;
            }
            if (_composerHalo is not null)
                _composerHalo.Color = ResourceColor("LannetecPrimaryBrush");
            _composerGlowStoryboard = Motion.Breathe(ChatComposerGlow, 0.6, 1.0, 1800);
            if (_composerGlowStoryboard is null)
            {
                ChatComposerGlow.Opacity = 0;
                return;
            }
            if (_composerHalo is not null)
            {
                var blur = _composerHalo.Compositor.CreateScalarKeyFrameAnimation();
                blur.InsertKeyFrame(0f, 18f);
                blur.InsertKeyFrame(0.5f, 34f);
                blur.InsertKeyFrame(1f, 18f);
                blur.Duration = TimeSpan.FromMilliseconds(1800);
                blur.IterationBehavior = AnimationIterationBehavior.Forever;
                _composerHalo.StartAnimation("BlurRadius", blur);
            }
        }

        /// <summary>
        /// Stops both animations and puts the blur back to 24, the value set in EnsureComposerHalo.
        /// </summary>
        private void StopComposerGlow()
        {
            _composerGlowStoryboard?.Stop();
            _composerGlowStoryboard = null;
            if (_composerHalo is not null)
            {
                _composerHalo.StopAnimation("BlurRadius");
                _composerHalo.BlurRadius = 24f;
            }
            ChatComposerGlow.Opacity = 0;
        }

        /// <summary>
        /// Stops the breathing and holds the blur at 34. With Motion disabled the glow is simply
        /// hidden. Otherwise the halo takes one of two fixed colors chosen by success, and the glow
        /// starts at 0.9 opacity, then over 600 ms scales from 1.0 to 1.10 and fades to 0. The
        /// color stays until the next StartComposerGlow.
        /// </summary>
        private void FlourishComposerGlow(bool success)
        {
            var glow = ChatComposerGlow;
            _composerGlowStoryboard?.Stop();
            _composerGlowStoryboard = null;
            var halo = _composerHalo;
            if (halo is not null)
            {
                halo.StopAnimation("BlurRadius");
                halo.BlurRadius = 34f;
            }
            if (!Motion.Enabled)
            {
                glow.Opacity = 0;
                return;
            }
            if (halo is not null)
                halo.Color = success
                    ? Color.FromArgb(255, 16, 185, 129)
                    : Color.FromArgb(255, 239, 68, 68);
            glow.Opacity = 0.9;
            var sb = new Storyboard();

            // Local helper that adds a 600 ms From/To animation on one property of target to the
            // shared storyboard sb, so every part of the flourish runs together.
            void Anim(DependencyObject target, string property, double from, double to)
            {
                var animation = new DoubleAnimation
                {
                    From = from,
                    To = to,
                    Duration = new Duration(TimeSpan.FromMilliseconds(600)),
                    EnableDependentAnimation = true
                };
                Storyboard.SetTarget(animation, target);
                Storyboard.SetTargetProperty(animation, property);
                sb.Children.Add(animation);
            }

            if (glow.RenderTransform is CompositeTransform t)
            {
                Anim(t, nameof(CompositeTransform.ScaleX), 1.0, 1.10);
                Anim(t, nameof(CompositeTransform.ScaleY), 1.0, 1.10);
            }
            Anim(glow, nameof(UIElement.Opacity), 0.9, 0);
            // Makes sure the glow ends fully hidden once the animation is done, and lets go of the
            // 1.10 scale so the next StartComposerGlow's reset to 1 takes effect.
            sb.Completed += (_, _) => { sb.Stop(); glow.Opacity = 0; };
            sb.Begin();
        }

        /// <summary>
        /// Builds a left-aligned error bubble with a 40 px right margin and a report link below it.
        /// Unlike the other chat additions it has no PopIn animation.
        /// </summary>
        private void AddChatErrorWithReportButton(string errorTitle, string errorMessage)
        {
            var panel = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 40, 0),
                Spacing = 4
            };
            // Error badge with a red wash.
            var badge = new Border
            {
                MaxWidth = 600,
                Padding = new Thickness(14, 10, 14, 10),
                CornerRadius = new CornerRadius(16, 16, 16, 4),
                Background = new SolidColorBrush(Color.FromArgb(30, 239, 68, 68)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(80, 239, 68, 68)),
                BorderThickness = new Thickness(1)
            };
            var contentBlock = new TextBlock
            {
                Text = $"{errorTitle}: {errorMessage}",
                FontSize = 14,
                TextWrapping = TextWrapping.Wrap,
                Foreground = Application.Current.Resources["TextFillColorPrimaryBrush"] as Brush
            };
            badge.Child = contentBlock;
            panel.Children.Add(badge);
            var iconGlyph = new FontIcon
            {
                Glyph = "\uEBE8",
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
            var linkContent = new StackPanel
            {
                Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
                Spacing = 0
            };
            linkContent.Children.Add(iconGlyph);
            linkContent.Children.Add(linkText);
            var reportLink = new HyperlinkButton
            {
                Content = linkContent,
                Padding = new Thickness(4, 2, 4, 2),
                Margin = new Thickness(2, 0, 0, 0)
            };
            var capturedTitle = errorTitle;
            var capturedMessage = errorMessage;
            // The click goes to a BugReportLink instance that holds the link, the window, the
            // error title and message, and the link's label and icon. The handler can use them
            // after this method has returned.
            reportLink.Click += new BugReportLink { reportLink = reportLink, window = this, capturedTitle = capturedTitle,
                capturedMessage = capturedMessage, linkText = linkText, iconGlyph = iconGlyph }.OnReportLinkClick;
            panel.Children.Add(reportLink);
            ChatMessagesPanel.Children.Add(panel);
            ScrollChatToBottom();
        }
    }
}
