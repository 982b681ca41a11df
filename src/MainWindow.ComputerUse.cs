/*
 * Runs the chat window's side of a computer-use run. It creates a progress card in the chat and
 * feeds it action events that arrive from a background task. It shows pause, resume and
 * long-running states, and at the end records the run as a summary in the current session. While a
 * run is active, the window shrinks into a compact always-on-top panel near the bottom-right of
 * the work area. Window geometry, presenter flags and caption colours are saved on entry and
 * restored on exit. The per-run fields (_cuCard, _cuActionLog, _cuActionsExecuted, _cuLastOutcome)
 * are set up by CreateComputerUseCard and reset by FinalizeComputerUseSession, so action events
 * only reach a card between those two calls.
 */
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.Graphics;
using Windows.UI;
using QuataLix.Agent;
using QuataLix.Components;
using QuataLix.Services;
using Windows.ApplicationModel.DataTransfer;
using Windows.System;
using Microsoft.UI.Windowing;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Shapes;
using Path = System.IO.Path;
using DispatcherQueuePriority = Microsoft.UI.Dispatching.DispatcherQueuePriority;
using WinRT.Interop;
using Windows.Storage.Streams;

namespace QuataLix
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Starts a run. The per-run lists and outcome are cleared here, so a new run never counts
        /// actions from an earlier one. The card is added to the chat panel before
        /// EnterCompactAutopilotMode runs, because that method moves the current _cuCard out of its
        /// parent panel into the compact host.
        /// </summary>
        private void CreateComputerUseCard()
        {
            _cuCard = new ComputerUseCard();
            _cuActionsExecuted.Clear();
            _cuActionLog.Clear();
            _cuLastOutcome = null;
            ChatMessagesPanel.Children.Add(_cuCard);
            // The layout is updated first so that ScrollableHeight includes the new card; the
            // scroll then lands at the real bottom.
            ChatScrollViewer.UpdateLayout();
            ChatScrollViewer.ChangeView(null, ChatScrollViewer.ScrollableHeight, null);
            // Chat input stays disabled for the whole run and is re-enabled in
            // FinalizeComputerUseSession. Mic availability is re-evaluated after the input is
            // disabled.
            ChatInputTextBox.IsEnabled = false;
            UpdateMicAvailability();
            ChatInputTextBox.PlaceholderText = Loc.Get("ComputerUse_InputPlaceholderActive");
            SetChatHeader(
                Loc.Get("ComputerUse_ChatStatus"),
                Loc.Get("ComputerUse_ChatSubtext")
            );
            RegisterAutopilotStopHotkey();
            EnterCompactAutopilotMode();
        }

        /// <summary>
        /// Each event is added to both the visible card and _cuActionLog. Only successful cursor
        /// actions go into _cuActionsExecuted, and that count becomes the "done so far" number when
        /// a run is interrupted.
        /// </summary>
        private void OnAgentComputerUseAction(object sender, ComputerUseActionEvent ev)
        {
            // event is fired on a background task; marshal onto UI thread
            DispatcherQueue.TryEnqueue(() =>
            {
                // Events that are still queued after FinalizeComputerUseSession has nulled _cuCard
                // are dropped here, so they never touch the next run's lists.
                if (_cuCard == null) return;
                // The screen flash plays only for events that carry a screenshot, and only while
                // the compact panel is showing.
                if (ev.ScreenshotBytes != null && _inCompactMode)
                    ScreenFlash.Play();
                _cuCard.AppendActionLog(ev.ActionName, ev.Success);
                _cuActionLog.Add(new ComputerUseLogEntry { Name = ev.ActionName, Success = ev.Success });
                if (ev.Success && ev.IsCursorAction)
                    _cuActionsExecuted.Add(ev.ActionName);
                ChatScrollViewer.UpdateLayout();
                ChatScrollViewer.ChangeView(null, ChatScrollViewer.ScrollableHeight, null);
            });
        }

        /// <summary>
        /// Pausing changes the card state and header text, and recolours the compact status dot.
        /// The dot's pulse animation keeps running in the paused colour.
        /// </summary>
        private void OnComputerUsePaused()
        {
            _cuCard?.SetState(ComputerUseCardState.Paused);
            SetChatHeader(
                Loc.Get("ComputerUse_ChatStatusPaused"),
                Loc.Get("ComputerUse_ChatSubtextPaused")
            );
            if (_inCompactMode)
            {
                CompactStatusDot.Fill = new SolidColorBrush(_glowPausedColor);
                CompactTitleText.Text = Loc.Get("ComputerUse_CardHeaderPaused");
            }
        }

        /// <summary>
        /// Reverses OnComputerUsePaused. The dot goes back to the running colour and the compact
        /// title goes back to the autopilot title.
        /// </summary>
        private void OnComputerUseResumed()
        {
            _cuCard?.SetState(ComputerUseCardState.Active);
            SetChatHeader(
                Loc.Get("ComputerUse_ChatStatus"),
                Loc.Get("ComputerUse_ChatSubtext")
            );
            if (_inCompactMode)
            {
                CompactStatusDot.Fill = new SolidColorBrush(_glowRunningColor);
                CompactTitleText.Text = Loc.Get("Autopilot_Compact_Title");
            }
        }

        private void OnComputerUseLongRunning()
        {
            // The long-wait message is shown only when the card is neither running a script nor
            // waiting, so it never replaces those more specific descriptions.
            if (_cuCard != null && !_cuCard.IsScriptRunning && !_cuCard.IsWaiting)
                _cuCard.SetActionDescription(Loc.Get("ComputerUse_WaitingLongMessage"));
        }

        /// <summary>
        /// Ends a run. Compact mode is exited first, so the card is back in the chat panel before
        /// ShowFinished renders its final state. The returned task completes only after the window
        /// geometry has been restored, and it is passed to FocusChatInput.
        /// </summary>
        private void FinalizeComputerUseSession()
        {
            UnregisterAutopilotStopHotkey();
            var exitTask = ExitCompactAutopilotMode();
            // If no outcome was recorded during the run, the run is treated as Completed, which
            // gives the card no subline.
            var outcome = _cuLastOutcome ?? ComputerUseOutcome.Completed;
            _cuCard?.ShowFinished(
                outcome,
                CuFinishedHeadlineFor(outcome),
                CuFinishedSublineFor(outcome, _cuActionsExecuted.Count)
            );
            // A summary is written only when a card existed and a session is open. A second
            // finalize call after _cuCard was nulled saves nothing.
            if (_cuCard != null && _sessionStore.HasSession)
            {
                _sessionStore.CurrentSession.AddComputerUseSummary(new ComputerUseSummary
                {
                    Outcome = outcome.ToString(),
                    ActionLog = new List<ComputerUseLogEntry>(_cuActionLog),
                    ExecutedActions = new List<string>(_cuActionsExecuted)
                });
                // The save task is not awaited, so finalizing continues on the UI thread while
                // saving proceeds.
                _sessionStore.SaveCurrentSessionAsync();
            }
            _cuCard = null;
            _cuActionsExecuted.Clear();
            _cuActionLog.Clear();
            _cuLastOutcome = null;
            ComputerUseSettings.ClearIfSessionOnly();
            ChatInputTextBox.IsEnabled = true;
            ChatInputTextBox.IsReadOnly = false;
            ChatInputTextBox.Opacity = 1.0;
            ChatInputTextBox.PlaceholderText = Loc.Get("Chat_InputPlaceholder");
            _chatInputBusyGeneration++;
            UpdateMicAvailability();
            SetChatHeader(
                Loc.Get("Chat_StatusIdle"),
                Loc.Get("Chat_SubtextIdle")
            );
            // refocus the chat input after the window settles back into the expanded chat layout
            FocusChatInput(exitTask);
        }

        /// <summary>
        /// Outcomes without their own headline, such as any value added later, fall back to the
        /// generic abort headline.
        /// </summary>
        private static string CuFinishedHeadlineFor(ComputerUseOutcome outcome) => outcome switch
        {
            ComputerUseOutcome.Completed   => Loc.Get("ComputerUse_CardHeaderComplete"),
            ComputerUseOutcome.Cancelled   => Loc.Get("ComputerUse_AbortHeadlineCancelled"),
            ComputerUseOutcome.DeniedByUser => Loc.Get("ComputerUse_AbortHeadlineDenied"),
            ComputerUseOutcome.Error        => Loc.Get("ComputerUse_AbortHeadlineError"),
            _                               => Loc.Get("ComputerUse_AbortHeadlineGeneric"),
        };

        // subline for an interrupted run: how much was done before it stopped
        private static string? CuFinishedSublineFor(ComputerUseOutcome outcome, int changeCount)
        {
            if (outcome == ComputerUseOutcome.Completed) return null;
            // Examples: a Cancelled run with 0 counted actions gets the no-actions text. With 1 it
            // uses the singular format. With 3 it formats the plural text with 3.
            if (changeCount == 0) return Loc.Get("ComputerUse_AbortNoActions");
            return string.Format(
                Loc.Get(changeCount == 1
                    ? "ComputerUse_AbortDoneSoFarCountFormatSingular"
                    : "ComputerUse_AbortDoneSoFarCountFormat"),
                changeCount);
        }

        /// <summary>
        /// Rebuilds a finished card from a stored summary. The alignment and margin match those
        /// used when ExitCompactAutopilotMode puts a live card back into the chat, so old and new
        /// runs look the same.
        /// </summary>
        private void RebuildComputerUseCard(ComputerUseSummary summary)
        {
            var card = new ComputerUseCard
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Microsoft.UI.Xaml.Thickness(0, 0, 40, 0),
            };
            ChatMessagesPanel.Children.Add(card);
            // An outcome string that cannot be parsed falls back to Completed, which shows the
            // completion headline and no subline.
            if (!Enum.TryParse<ComputerUseOutcome>(summary.Outcome, out var outcome))
                outcome = ComputerUseOutcome.Completed;
            var rows = summary.ActionLog
                .Select(e => (e.Name, e.Success))
                .ToList();
            // The subline count comes from ExecutedActions, not from the full action log, which
            // matches how a live run counts its actions.
            card.RenderFromSummary(outcome, rows, CuFinishedHeadlineFor(outcome),
                CuFinishedSublineFor(outcome, summary.ExecutedActions.Count));
        }

        /// <summary>
        /// Switches the window into the compact autopilot panel. The guard makes repeat calls, or
        /// calls before _appWindow exists, do nothing. The rect is read after
        /// WindowActivation.RestoreForGeometry, and the state it returns decides whether exit will
        /// re-maximize.
        /// </summary>
        private void EnterCompactAutopilotMode()
        {
            if (_inCompactMode || _appWindow == null) return;
            _inCompactMode = true;
            _chatPaneAutoSizeSuspended = true;

            _savedWasMaximized = WindowActivation.RestoreForGeometry(this) == OverlappedPresenterState.Maximized;
            _savedWindowRect = new RectInt32(_appWindow.Position.X, _appWindow.Position.Y, _appWindow.Size.Width, _appWindow.Size.Height);

            if (_cuCard != null)
            {
                // A XAML element can have only one parent, so the card is detached from the chat
                // panel before it becomes the compact host's content.
                if (_cuCard.Parent is Panel parent)
                    parent.Children.Remove(_cuCard);
                _cuCard.SetCompactMode(true);
                CompactCardHost.Content = _cuCard;
            }

            MainContentArea.Visibility       = Visibility.Collapsed;
            AppTitleBar.Visibility           = Visibility.Collapsed;
            CompactAutopilotPanel.Visibility = Visibility.Visible;

            // A failure to set the compact title bar is ignored so that entering compact mode
            // still goes ahead.
            try { SetTitleBar(CompactTitleBar); } catch { }

            _compactWindowMode = true;

            var windowHandle = WindowNative.GetWindowHandle(this);
            var dpi = GetDpiForWindow(windowHandle);
            // Compact sizes and the 20-unit margin are scaled from 96-DPI units to pixels. At 144
            // DPI the scale is 1.5, so the margin is 30 px. A work area starting at X 0 that is
            // 1920 px wide then places the left edge at 1890 minus the scaled width.
            double scale = dpi / 96.0;
            int compactW = (int)(CompactWindowWidth * scale);
            int compactH = (int)(CompactWindowHeight * scale);

            var windowId = Win32Interop.GetWindowIdFromWindow(windowHandle);
            // If the window's own display cannot be resolved, the primary display's work area is
            // used.
            var displayArea = DisplayArea.GetFromWindowId(windowId, DisplayAreaFallback.Primary);
            int margin = (int)(20 * scale);
            int x = displayArea.WorkArea.X + displayArea.WorkArea.Width  - compactW - margin;
            int y = displayArea.WorkArea.Y + displayArea.WorkArea.Height - compactH - margin;

            AnimateWindowResize(_appWindow, x, y, compactW, compactH, 300);

            // The presenter's flags are saved before they change so exit can restore them. A
            // window without an overlapped presenter keeps its settings untouched.
            if (_appWindow.Presenter is OverlappedPresenter presenter)
            {
                _savedAlwaysOnTop  = presenter.IsAlwaysOnTop;
                _savedHasBorder    = presenter.HasBorder;
                _savedHasTitleBar  = presenter.HasTitleBar;
                _savedIsResizable  = presenter.IsResizable;
                _savedIsMinimizable = presenter.IsMinimizable;
                _savedIsMaximizable = presenter.IsMaximizable;

                presenter.IsAlwaysOnTop   = true;
                presenter.IsResizable     = false;
                presenter.IsMinimizable   = false;
                presenter.IsMaximizable   = false;
                // Keeps the border but removes the system title bar; CompactTitleBar now serves as
                // the drag area.
                presenter.SetBorderAndTitleBar(true, false);
            }

            AppWindowTitleBar? captionCtrl = null;
            // Caption buttons are made fully transparent in the compact panel. Only the background
            // colours are restored from saved values on exit; the foreground is recomputed from
            // the theme there. Any failure here is ignored.
            try
            {
                captionCtrl = _appWindow.TitleBar;
                _savedCaptionBg         = captionCtrl.ButtonBackgroundColor;
                _savedCaptionInactiveBg = captionCtrl.ButtonInactiveBackgroundColor;
                _savedCaptionFg         = captionCtrl.ButtonForegroundColor;

                captionCtrl.ButtonBackgroundColor         = Microsoft.UI.Colors.Transparent;
                captionCtrl.ButtonInactiveBackgroundColor = Microsoft.UI.Colors.Transparent;
                captionCtrl.ButtonForegroundColor         = Microsoft.UI.Colors.Transparent;
                captionCtrl.ButtonHoverBackgroundColor    = Microsoft.UI.Colors.Transparent;
                captionCtrl.ButtonPressedBackgroundColor  = Microsoft.UI.Colors.Transparent;
            }
            catch { }

            // Rounded corners for the compact window, default corners again on exit; any failure
            // is left to the helper.
            SetWindowCornerPreference(windowHandle, DWMWCP_ROUND);

            // The cursor badge receives the same DPI scale used to size the window.
            CompactTitleText.Text = Loc.Get("Autopilot_Compact_Title");
            AnimateCompactPanelEntry();
            StartCompactGlow();
            StartCompactStatusDotPulse();
            CursorBadge.Show(scale);
        }

        /// <summary>
        /// Leaves compact mode and returns a task that completes once the window is back at its
        /// saved size and maximize state. When compact mode is not active, the flags are still
        /// cleared and a completed task is returned, so callers can always await the result.
        /// </summary>
        private Task ExitCompactAutopilotMode()
        {
            if (!_inCompactMode || _appWindow == null)
            {
                _inCompactMode = false;
                _chatPaneAutoSizeSuspended = false;
                return Task.CompletedTask;
            }

            _inCompactMode = false;

            StopCompactGlow();
            StopCompactStatusDotPulse();
            CursorBadge.Hide();
            TaskbarProgress.Clear(WindowNative.GetWindowHandle(this));

            if (_cuCard != null)
            {
                // The card is removed from the compact host before it is added back to the chat,
                // because of the single-parent rule.
                if (CompactCardHost.Content is UIElement)
                    CompactCardHost.Content = null;
                _cuCard.SetCompactMode(false);

                // The Parent check covers a card that already sits in a panel. A card hosted in
                // the compact content control has already been detached above.
                if (_cuCard.Parent is Panel parent)
                    parent.Children.Remove(_cuCard);
                _cuCard.HorizontalAlignment = HorizontalAlignment.Left;
                _cuCard.Margin              = new Microsoft.UI.Xaml.Thickness(0, 0, 40, 0);
                ChatMessagesPanel.Children.Add(_cuCard);
            }

            CompactAutopilotPanel.Visibility = Visibility.Collapsed;
            MainContentArea.Visibility       = Visibility.Visible;
            AppTitleBar.Visibility           = Visibility.Visible;

            // A failure to restore the normal title bar is ignored, as on entry.
            try { SetTitleBar(AppTitleBar); } catch { }

            _compactWindowMode = false;

            if (_appWindow.Presenter is OverlappedPresenter presenter)
            {
                presenter.IsAlwaysOnTop   = _savedAlwaysOnTop;
                presenter.IsResizable     = _savedIsResizable;
                presenter.IsMinimizable   = _savedIsMinimizable;
                presenter.IsMaximizable   = _savedIsMaximizable;
                presenter.SetBorderAndTitleBar(_savedHasBorder, _savedHasTitleBar);
            }

            try
            {
                var captionCtrl = _appWindow.TitleBar;
                captionCtrl.ButtonBackgroundColor         = _savedCaptionBg;
                captionCtrl.ButtonInactiveBackgroundColor = _savedCaptionInactiveBg;
                // Caption glyph colours are derived from the current saved theme rather than the
                // colour saved on entry, so they match a theme changed during the run.
                ApplyCaptionButtonTheme(SavedElementTheme());
            }
            catch { }

            SetWindowCornerPreference(WindowNative.GetWindowHandle(this), DWMWCP_DEFAULT);

            WindowActivation.BringToFront(this);

            // windowSettled completes once the animated geometry restore finishes - so the caller can refocus
            // chat input only after the window is genuinely back at a usable size.
            var windowSettled = new TaskCompletionSource();

            // The saved geometry is copied to locals and the fields are cleared before animating.
            // The completion callback then uses this run's values, and a later
            // EnterCompactAutopilotMode stores fresh ones.
            var savedRect       = _savedWindowRect;
            var remaximize      = _savedWasMaximized;
            _savedWindowRect    = null;
            _savedWasMaximized  = false;

            if (savedRect.HasValue)
            {
                var r = savedRect.Value;
                AnimateWindowResize(_appWindow, r.X, r.Y, r.Width, r.Height, 300, () =>
                {
                    // Maximizing waits until the resize animation ends so it does not fight the
                    // animated geometry. Chat-pane auto-sizing stays suspended until that point.
                    if (remaximize)
                        WindowActivation.Maximize(this);
                    _chatPaneAutoSizeSuspended = false;
                    windowSettled.TrySetResult();
                });
            }
            else
            {
                // Without a saved rect there is nothing to animate, so the window is settled
                // straight away.
                if (remaximize)
                    WindowActivation.Maximize(this);
                _chatPaneAutoSizeSuspended = false;
                windowSettled.TrySetResult();
            }

            // The chat scrolls to the bottom right away, without waiting for the resize animation.
            ChatScrollViewer?.UpdateLayout();
            ChatScrollViewer?.ChangeView(null, ChatScrollViewer.ScrollableHeight, null);
            return windowSettled.Task;
        }

        private void OnCompactStopClick(object sender, RoutedEventArgs e)
        {
            // The compact panel's stop button uses the same stop path as the autopilot stop hotkey
            // registered during the run.
            StopAutopilotNow();
        }

        /// <summary>
        /// Applies the saved theme to the window's content and its caption buttons; any value other
        /// than Light or Dark follows the app's theme.
        /// </summary>
        private void ApplySavedTheme()
        {
            ElementTheme theme = SavedElementTheme();
            if (Content is FrameworkElement root)
                root.RequestedTheme = theme;
            ApplyCaptionButtonTheme(theme);
        }

        /// <summary>
        /// Maps the stored theme name to an ElementTheme. Only the exact strings "Light" and "Dark"
        /// are recognised; anything else, including a missing value, becomes Default.
        /// </summary>
        private static ElementTheme SavedElementTheme() => SettingsStore.GetTheme() switch
        {
            "Light" => ElementTheme.Light,
            "Dark"  => ElementTheme.Dark,
            _       => ElementTheme.Default
        };

        /// <summary>
        /// The content extends into the title bar, so the caption buttons' glyphs are coloured to
        /// stand out on the theme's background: white on dark, black on light.
        /// </summary>
        private void ApplyCaptionButtonTheme(ElementTheme theme)
        {
            // Default is resolved against the application's requested theme, so a window that
            // follows a dark app theme still gets white glyphs.
            bool dark = theme == ElementTheme.Dark
                || (theme == ElementTheme.Default && Application.Current.RequestedTheme == ApplicationTheme.Dark);
            var titleBar = AppWindow.TitleBar;
            titleBar.ButtonForegroundColor = dark ? Microsoft.UI.Colors.White : Microsoft.UI.Colors.Black;
            titleBar.ButtonHoverForegroundColor = dark ? Microsoft.UI.Colors.White : Microsoft.UI.Colors.Black;
        }

        private void StartCompactGlow()
        {
            // The glow runs at low dispatcher priority. Each storyboard is stopped before it is
            // replaced, so calling this twice never leaves two animations driving the same
            // element.
            DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
            {
                _glowOuterStoryboard?.Stop();
                // The outer glow breathes between 0.25 and 0.75 opacity, 1600 ms each way.
                _glowOuterStoryboard = BuildBreathingStoryboard(CompactGlowOuter, 0.25, 0.75, 1600);
                _glowOuterStoryboard.Begin();
                _glowInnerStoryboard?.Stop();
                // The inner glow breathes from 0.55 up to fully opaque, over 1600 ms each way.
                _glowInnerStoryboard = BuildBreathingStoryboard(CompactGlowInner, 0.55, 1.0, 1600);
                _glowInnerStoryboard.Begin();
            });
        }

        /// <summary>
        /// Fields are nulled after stopping, so a second stop does nothing and the next start
        /// builds new storyboards.
        /// </summary>
        private void StopCompactGlow()
        {
            _glowOuterStoryboard?.Stop();
            _glowOuterStoryboard = null;
            _glowInnerStoryboard?.Stop();
            _glowInnerStoryboard = null;
        }

        /// <summary>
        /// Builds an endless opacity animation that reverses at each end. One full breath takes
        /// twice durationMs, for example 3200 ms for 1600. The sine ease slows the motion near both
        /// ends.
        /// </summary>
        private static Storyboard BuildBreathingStoryboard(UIElement target, double fromOpacity, double toOpacity, int durationMs)
        {
            var anim = new DoubleAnimation
            {
                From = fromOpacity,
                To = toOpacity,
                Duration = new Duration(TimeSpan.FromMilliseconds(durationMs)),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };
            Storyboard.SetTarget(anim, target);
            Storyboard.SetTargetProperty(anim, "Opacity");

            var storyboard = new Storyboard();
            storyboard.Children.Add(anim);
            return storyboard;
        }
   
        private void StartCompactStatusDotPulse()
        {
            // The fill is reset to the running colour each time, which also undoes a paused colour
            // left from an earlier pause.
            CompactStatusDot.Fill = new SolidColorBrush(_glowRunningColor);
            _statusDotStoryboard?.Stop();
            var storyboard = new Storyboard();
            // ScaleX and ScaleY get identical animations, so the dot grows evenly from 1.0 to 1.6
            // and back, 900 ms each way.
            foreach (var prop in new[] { "ScaleX", "ScaleY" })
            {
                var anim = new DoubleAnimation
                {
                    From           = 1.0,
                    To             = 1.6,
                    Duration       = new Duration(TimeSpan.FromMilliseconds(900)),
                    AutoReverse    = true,
                    RepeatBehavior = RepeatBehavior.Forever,
                    EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
                };
                Storyboard.SetTarget(anim, CompactStatusDotScale);
                Storyboard.SetTargetProperty(anim, prop);
                storyboard.Children.Add(anim);
            }
            _statusDotStoryboard = storyboard;
            storyboard.Begin();
        }

        private void StopCompactStatusDotPulse()
        {
            _statusDotStoryboard?.Stop();
            _statusDotStoryboard = null;
            // Both scales are set back to 1.0 so the dot is left at its rest size once the pulse
            // stops.
            CompactStatusDotScale.ScaleX = 1.0;
            CompactStatusDotScale.ScaleY = 1.0;
        }

        /// <summary>
        /// The animations set only To values, so they start from the 0.92 scale and zero opacity
        /// assigned just above. The panel grows to full size and fades in over 260 ms with a sharp
        /// ease-out (exponent 6).
        /// </summary>
        private void AnimateCompactPanelEntry()
        {
            CompactPanelTransform.ScaleX = 0.92;
            CompactPanelTransform.ScaleY = 0.92;
            CompactAutopilotPanel.Opacity = 0;

            var ease     = new ExponentialEase { EasingMode = EasingMode.EaseOut, Exponent = 6 };
            var duration = new Duration(TimeSpan.FromMilliseconds(260));

            var fadeAnim = new DoubleAnimation { To = 1, Duration = duration, EasingFunction = ease };
            Storyboard.SetTarget(fadeAnim, CompactAutopilotPanel);
            Storyboard.SetTargetProperty(fadeAnim, "Opacity");

            var scaleXAnim = new DoubleAnimation { To = 1.0, Duration = duration, EasingFunction = ease };
            Storyboard.SetTarget(scaleXAnim, CompactPanelTransform);
            Storyboard.SetTargetProperty(scaleXAnim, "ScaleX");

            var scaleYAnim = new DoubleAnimation { To = 1.0, Duration = duration, EasingFunction = ease };
            Storyboard.SetTarget(scaleYAnim, CompactPanelTransform);
            Storyboard.SetTargetProperty(scaleYAnim, "ScaleY");

            // 120ms delay so the panel appears while the window is shrinking toward compact size
            var storyboard = new Storyboard { BeginTime = TimeSpan.FromMilliseconds(120) };
            storyboard.Children.Add(fadeAnim);
            storyboard.Children.Add(scaleXAnim);
            storyboard.Children.Add(scaleYAnim);
            storyboard.Begin();
        }

        /// <summary>
        /// Passes onComplete to Motion.AnimateWindowGeometry unchanged. ExitCompactAutopilotMode
        /// relies on that callback to complete its settle task and to resume chat-pane auto-sizing.
        /// </summary>
        private void AnimateWindowResize(AppWindow appWindow, int targetX, int targetY, int targetW, int targetH, int durationMs, Action? onComplete = null)
        {
            Motion.AnimateWindowGeometry(appWindow, targetX, targetY, targetW, targetH, durationMs, onComplete);
        }
    }
}
