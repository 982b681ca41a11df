/*
 * Drives a status card for an automated computer-use session: a banner whose colors, glyph,
 * headline and subline reflect the current phase, a step log of finished actions plus at most one
 * spinning in-progress row, and a script progress panel. A running script owns the banner.
 * SetState is ignored from EnterScriptMode until ExitScriptMode's delayed revert or ShowFinished's
 * teardown, and a generation counter makes any stale revert timer do nothing. The log viewport is
 * capped to the newest rows and re-pinned to the bottom whenever the panel resizes while
 * _followLog is set. All timers are DispatcherTimers on the UI thread, each replaced and stopped
 * through its own field.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

using QuataLix.Services;

namespace QuataLix.Components;

public sealed partial class ComputerUseCard : UserControl
{
	/// <summary>
	/// Toggles the banner icon's opacity every 600 ms while paused; null whenever the icon is not
	/// blinking.
	/// </summary>
	private DispatcherTimer? _pauseBlinkTimer;
	/// <summary>
	/// Set together with _inProgressRing in SetActionDescription and cleared together in
	/// RemoveInProgressRow, so a non-null row implies a non-null ring.
	/// </summary>
	private StackPanel? _inProgressRow;
	private ProgressRing? _inProgressRing;
	private DispatcherTimer? _scriptElapsedTimer;
	/// <summary>
	/// Non-null exactly while a wait countdown is ticking; IsWaiting is derived from this field.
	/// </summary>
	private DispatcherTimer? _waitCountdownTimer;
	private DateTime _scriptStartedAt;
	private const int ScriptExitDwellMs = 1500;
	private DispatcherTimer? _scriptRevertTimer;
	/// <summary>
	/// Bumped by EnterScriptMode, ExitScriptMode and TeardownScriptMode; the revert tick compares
	/// its captured value against this, so a later phase change turns an older revert into a no-op.
	/// </summary>
	private int _scriptPhaseGen;
	/// <summary>
	/// True from ExitScriptMode until its revert tick runs; blocks further progress updates and a
	/// second exit while the result is on screen.
	/// </summary>
	private bool _scriptDwell;
	private const int StepWindowRows = 3;
	/// <summary>
	/// Counts rows added by AppendActionLog; it drives the steps header text, the singular/plural
	/// choice, and whether the summary shows the expander at all.
	/// </summary>
	private int _completedStepCount;
	private const string HardStopCombo = "Shift + Esc";
	private const string CheckGlyph = "\uE73E";
	private const string CrossGlyph = "\uE711";
	private const string AlertGlyph = "\uE7BA";
	private const string PauseGlyph = "\uE769";
	private const string WrenchGlyph = "\uE90F";

	/// <summary>
	/// Stays true through the exit dwell, and only goes false in the revert tick or in
	/// TeardownScriptMode.
	/// </summary>
	public bool IsScriptRunning { get; private set; }

	public bool IsWaiting => _waitCountdownTimer != null;

	/// <summary>
	/// While true, the panel's SizeChanged handler keeps re-snapping to the newest row;
	/// RenderFromSummary clears it and ScrollLogToBottom sets it.
	/// </summary>
	private bool _followLog = true;
	private bool _stepsExpanded = true;

	public ComputerUseCard()
	{
		InitializeComponent();
		// Must follow InitializeComponent because it writes into named elements created there.
		ApplyLocalizedStrings();
		// Fires on every append, scroll and container resize — while following the log,
		// re-calibrate the viewport and snap to the newest row.
		ActionLogPanel.SizeChanged += (_, _) => { if (_followLog) { CalibrateViewport(); SnapNewestRowToBottom(); } };
		Unloaded += (_, _) => StopWaitCountdown(); // don't leave a 1 Hz timer ticking after closure
	}

	// Cap height to the bottom StepWindowRows rows, measured live from the rendered panel
	// so e.g. a narrow window with wrapped text still shows exactly three rows.
	private void CalibrateViewport()
	{
		// Walks backward from the last child, summing the heights of up to StepWindowRows rows
		// plus the spacing between them. Example: three 20-px rows with spacing 4 give 20 + 24 +
		// 24 = 68. With fewer rows, only those present are summed.
		int n = ActionLogPanel.Children.Count;
		if (n == 0) return;
		double spacing = ActionLogPanel.Spacing;
		double total = 0;
		int counted = 0;
		for (int i = n - 1; i >= 0 && counted < StepWindowRows; i--)
		{
			if (ActionLogPanel.Children[i] is not FrameworkElement fe) continue;
			double h = fe.ActualHeight;
			if (h <= 0) return; // not laid out yet — skip, SizeChanged fires later
			total += h + (counted > 0 ? spacing : 0);
			counted++;
		}
		// Reached when no child is a FrameworkElement; MaxHeight is then left as it was.
		if (counted == 0) return;
		ActionLogScroller.MaxHeight = total;
	}

	private void OnStepsToggleClick(object sender, RoutedEventArgs e)
	{
		SetStepsExpanded(!_stepsExpanded, animate: true);
	}

	/// <summary>
	/// Chevron angle 0 means expanded and 180 means collapsed. The instant path clears any explicit
	/// Height left over from an animation so that MaxHeight alone limits the scroller again.
	/// </summary>
	private void SetStepsExpanded(bool expanded, bool animate = false)
	{
		_stepsExpanded = expanded;
		double target = expanded ? 0 : 180;
		if (!animate)
		{
			ActionLogScroller.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
			ActionLogScroller.ClearValue(FrameworkElement.HeightProperty);
			StepsChevronRotation.Angle = target;
			if (expanded) ScrollLogToBottom();
			return;
		}

		Motion.RotateTo(StepsChevronRotation, target, 180);
		if (expanded)
		{
			ActionLogScroller.Visibility = Visibility.Visible;
			// Measuring with infinite height yields the panel's natural height before it renders;
			// the target is capped by the MaxHeight from CalibrateViewport. Example: a desired
			// height of 200 with MaxHeight 68 animates from 0 to 68.
			ActionLogPanel.Measure(new Windows.Foundation.Size(ActionLogScroller.ActualWidth, double.PositiveInfinity));
			double fromHeight = 0, toHeight = Math.Min(ActionLogPanel.DesiredSize.Height, ActionLogScroller.MaxHeight);
			Motion.AnimateHeight(ActionLogScroller, fromHeight, toHeight, 200, () =>
			{
				// Dropping the animated Height hands sizing back to MaxHeight, so later rows can
				// still grow the viewport.
				ActionLogScroller.ClearValue(FrameworkElement.HeightProperty);
				ScrollLogToBottom();
			});
		}
		else
		{
			// Collapses from the currently rendered height, and only hides the scroller once the
			// height animation finishes.
			double fromHeight = ActionLogScroller.ActualHeight;
			Motion.AnimateHeight(ActionLogScroller, fromHeight, 0, 180, () =>
			{
				ActionLogScroller.Visibility = Visibility.Collapsed;
				ActionLogScroller.ClearValue(FrameworkElement.HeightProperty);
			});
		}
	}

	// Position the scroller on a row boundary so the newest rows sit bottom-flushed in the
	// viewport, without animation.
	private bool SnapNewestRowToBottom()
	{
		// Returns false only when the log is empty; otherwise it always repositions.
		int n = ActionLogPanel.Children.Count;
		if (n == 0) return false;
		ActionLogScroller.UpdateLayout();
		double scrollable = ActionLogScroller.ScrollableHeight;
		// When everything fits, there is nothing to align, so the view resets to the top.
		if (scrollable <= 0) { ActionLogScroller.ChangeView(null, 0, null, disableAnimation: true); return true; }
		// The viewport is calibrated to a whole number of rows, so scrolling to the top of the
		// last row that starts at or before the scrollable extent keeps the newest rows visible.
		double spacing = ActionLogPanel.Spacing;
		double visibleBottom = scrollable;
		double rowTop = 0;
		double offset = 0;
		// Offset ends at the top of the last row whose top is at or above the scrollable extent.
		// Example: five 20-px rows with spacing 4 in a 68-px viewport give scrollable 48; row tops
		// are 0, 24, 48, 72, so the loop stops at 72 and the offset is 48.
		for (int i = 0; i < n; i++)
		{
			if (ActionLogPanel.Children[i] is not FrameworkElement fe) continue;
			if (rowTop > visibleBottom) break;
			offset = rowTop;
			rowTop += fe.ActualHeight + spacing;
		}
		ActionLogScroller.ChangeView(null, offset, null, disableAnimation: true);
		return true;
	}

	private void UpdateLiveStepsHeader()
	{
		// With no completed steps, a plain running caption is shown, because a count of zero has
		// no format.
		StepsExpanderHeader.Text = _completedStepCount == 0
			? Loc.Get("ComputerUse_StepsRunning")
			: string.Format(StepsCountFormat("ComputerUse_StepsRunningCountFormat"), _completedStepCount);
	}

	private string StepsCountFormat(string pluralKey)
	{
		// Picks the "Singular" variant of the key only when exactly one step was completed.
		return _completedStepCount == 1 ? Loc.Get(pluralKey + "Singular") : Loc.Get(pluralKey);
	}

	private void CollapseStepsToSummary()
	{
		// A finished run with no completed steps hides the expander entirely rather than showing
		// an empty count.
		if (_completedStepCount == 0)
		{
			StepsExpander.Visibility = Visibility.Collapsed;
			return;
		}
		StepsExpander.Visibility = Visibility.Visible;
		StepsExpanderHeader.Text = string.Format(
			StepsCountFormat("ComputerUse_StepsTakenCountFormat"), _completedStepCount);
		// Collapses instantly, without animation, because the card is switching to its final
		// summary.
		SetStepsExpanded(false);
	}

	private void ApplyLocalizedStrings()
	{
		HeaderText.Text = Loc.Get("ComputerUse_CardHeaderActive");
		TrustBannerText.Text = string.Format(Loc.Get("ComputerUse_TrustBanner"), HardStopCombo);
	}

	/// <summary>
	/// Replays a stored log without animation and then shows the final banner. _followLog is
	/// cleared first so the SizeChanged handler does not snap on every replayed row. Each entry
	/// increments _completedStepCount, so any rows already present are added to the total.
	/// </summary>
	public void RenderFromSummary(ComputerUseOutcome outcome,
		IReadOnlyList<(string Description, bool Success)> actionLog, string headline, string subline)
	{
		_followLog = false;
		foreach ((string description, bool success) in actionLog)
			AppendActionLog(description, success, animate: false);
		ShowFinished(outcome, headline, subline, animate: false);
	}

	public void ShowFinished(ComputerUseOutcome outcome,
		string headline, string subline, bool animate = true)
	{
		// Tearing down first bumps the generation, so a pending revert from ExitScriptMode cannot
		// later call SetState(Active) over the finished banner.
		TeardownScriptMode();
		RemoveInProgressRow();
		(Windows.UI.Color bg, Windows.UI.Color border, Windows.UI.Color iconColor,
			Windows.UI.Color headlineColor, Windows.UI.Color sublineColor) = outcome switch
			{
				ComputerUseOutcome.Completed => (BannerDoneBg, BannerDoneBorder,
					BannerDoneIcon, BannerDoneText, BannerDoneText),
				ComputerUseOutcome.Error => (BannerStoppedBg, BannerStoppedBorder,
					BannerStoppedIcon, BannerStoppedHead, BannerStoppedBody),
				_ => (BannerNeutralBg, BannerNeutralBorder,
					BannerNeutralIcon, BannerNeutralHead, BannerNeutralBody),
			};
		// Only Completed gets the check glyph; Error and every other outcome get the cross, though
		// they use different palettes.
		string glyph = outcome == ComputerUseOutcome.Completed ? CheckGlyph : CrossGlyph;
		ApplyBannerState(bg, border, iconColor, glyph, headlineColor, headline, sublineColor, subline, animate);
		StopPauseBlink();
		BannerIcon.Opacity = 1;
		CollapseStepsToSummary();
	}

	public void SetCompactMode(bool compact)
	{
		// Compact mode strips the card's background, rounding, padding and size limits and hides
		// the banner; the other branch restores fixed card values.
		if (compact)
		{
			OuterCard.Background = new SolidColorBrush(Colors.Transparent);
			OuterCard.MaxWidth = double.PositiveInfinity;
			OuterCard.MinWidth = 0;
			OuterCard.CornerRadius = new CornerRadius(0);
			ContentStack.Padding = new Thickness(0);
			ContentStack.RowSpacing = 8;
			TrustBanner.Visibility = Visibility.Collapsed;
		}
		else
		{
			OuterCard.Background = (Brush)Application.Current.Resources["CardBackgroundFillColorDefaultBrush"];
			OuterCard.MaxWidth = 600;
			OuterCard.MinWidth = 280;
			OuterCard.CornerRadius = new CornerRadius(12);
			ContentStack.Padding = new Thickness(16);
			ContentStack.RowSpacing = 10;
			TrustBanner.Visibility = Visibility.Visible;
		}
	}

	public void SetState(ComputerUseCardState state)
	{
		// Never overwrite a running script's presentation. The revert timer's ExitScriptMode
		// restores the banner once the script's dwell is over.
		if (IsScriptRunning) return;

		// Active keeps the in-progress row, so a pending action stays visible; every other state
		// removes it.
		if (state != ComputerUseCardState.Active)
			RemoveInProgressRow();
		string warnText = string.Format(Loc.Get("ComputerUse_TrustBanner"), HardStopCombo);
		// States other than Active and Paused leave the banner untouched, but they still remove
		// the row and stop the blink below.
		switch (state)
		{
			case ComputerUseCardState.Active:
				ApplyBannerState(BannerRunningBg, BannerRunningBorder, BannerRunningIcon,
					AlertGlyph, BannerRunningHead, Loc.Get("ComputerUse_CardHeaderActive"),
					BannerRunningBody, warnText, animate: true);
				break;
			case ComputerUseCardState.Paused:
				ApplyBannerState(BannerRunningBg, BannerRunningBorder, BannerRunningIcon,
					PauseGlyph, BannerRunningHead, Loc.Get("ComputerUse_CardHeaderPaused"),
					BannerRunningBody, warnText, animate: true);
				break;
		}
		if (state == ComputerUseCardState.Paused) StartPauseBlink();
		else StopPauseBlink();
	}

	// One animated swap for the whole banner: the palette interpolates (background + border)
	// and headline/subline/icon cross-fade when their content changes.
	private void ApplyBannerState(Windows.UI.Color bg, Windows.UI.Color border, Windows.UI.Color iconColor,
		string glyph, Windows.UI.Color headlineColor, string headline,
		Windows.UI.Color sublineColor, string subline, bool animate)
	{
		// Colors are always reapplied, even when the text and glyph are unchanged.
		void swapContent()
		{
			BannerIcon.Foreground = new SolidColorBrush(iconColor);
			BannerIcon.Glyph = glyph;
			HeaderText.Foreground = new SolidColorBrush(headlineColor);
			HeaderText.Text = headline;
			// A null or empty subline hides the subline element instead of showing a blank line.
			if (string.IsNullOrEmpty(subline))
				TrustBannerText.Visibility = Visibility.Collapsed;
			else
			{
				TrustBannerText.Text = subline;
				TrustBannerText.Foreground = new SolidColorBrush(sublineColor);
				TrustBannerText.Visibility = Visibility.Visible;
			}
		}

		if (!animate)
		{
			TrustBanner.Background = new SolidColorBrush(bg);
			TrustBanner.BorderBrush = new SolidColorBrush(border);
			swapContent();
			return;
		}

		Motion.AnimateBackgroundColor(TrustBanner, bg, 300);
		Motion.AnimateBorderColor(TrustBanner, border, 300);
		// When glyph, headline and subline would all stay the same, the content is swapped
		// directly rather than cross-faded, while the palette still animates.
		bool contentUnchanged = BannerIcon.Glyph == glyph
			&& HeaderText.Text == headline
			&& (string.IsNullOrEmpty(subline)
				? TrustBannerText.Visibility == Visibility.Collapsed
				: TrustBannerText.Text == subline && TrustBannerText.Visibility == Visibility.Visible);
		if (!contentUnchanged)
			Motion.CrossFade(TrustBannerContent, swapContent, outMs: 120, inMs: 200);
		else
			swapContent();
	}

	/// <summary>
	/// Safe to call during an exit dwell: the bumped generation and the stopped revert timer cancel
	/// the pending revert, and the bar row hidden by a failed exit is shown again.
	/// </summary>
	public void EnterScriptMode(string displayName)
	{
		// Cancel any in-flight exit dwell and invalidate its revert (it no-ops on the gen check)
		_scriptPhaseGen++;
		_scriptRevertTimer?.Stop();
		_scriptRevertTimer = null;
		_scriptDwell = false;
		IsScriptRunning = true;
		ScriptNameText.Text = displayName;
		ScriptBarRow.Visibility = Visibility.Visible;
		ScriptProgressBar.IsIndeterminate = true;
		ScriptProgressBar.Value = 0;   // honest until a percent arrives
		ScriptPercentText.Text = "";   // no fake percent
		_scriptStartedAt = DateTime.UtcNow;
		UpdateScriptElapsedText();     // show elapsed from the first tick, not after 1s of blankness
		// The script panel takes the steps' place while a script runs; the revert tick shows the
		// steps again.
		StepsExpander.Visibility = Visibility.Collapsed;
		Motion.RevealPanel(ScriptProgressPanel);
		ApplyBannerState(BannerDoneBg, BannerDoneBorder, BannerDoneIcon, WrenchGlyph,
			BannerDoneText, Loc.Get("ComputerUse_ScriptBannerHeader"),
			BannerDoneText, string.Format(Loc.Get("ComputerUse_ScriptBannerSub"), HardStopCombo), animate: true);
		StopPauseBlink();
		// Stops any previous ticker so only one elapsed timer runs, even when a script is entered
		// twice.
		_scriptElapsedTimer?.Stop();
		_scriptElapsedTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
		_scriptElapsedTimer.Tick += (_, _) => UpdateScriptElapsedText();
		_scriptElapsedTimer.Start();
	}

	// 0 / 100 / out-of-range → indeterminate bar + NO percent text (never a stuck or fake percentage).
	public void SetScriptProgress(int percent)
	{
		// Ignored outside a script or during the dwell, so a late percent cannot overwrite the
		// completed or failed display.
		if (!IsScriptRunning || _scriptDwell) return;
		// Example: 42 gives a determinate bar at 42 and the text "42%", while 0, 100 or 150 give
		// an indeterminate bar and no text.
		bool valid = percent > 0 && percent < 100;
		ScriptProgressBar.IsIndeterminate = !valid;
		if (valid) ScriptProgressBar.Value = percent;
		ScriptPercentText.Text = valid ? $"{percent}%" : "";
	}

	// Dwell then revert. success=true fills the bar and shows the completed status, false
	// hides the bar and shows the failed status.
	public void ExitScriptMode(bool success = true)
	{
		// Repeated exits during the dwell are no-ops, and an exit without a running script does
		// nothing.
		if (!IsScriptRunning || _scriptDwell) return;
		_scriptDwell = true;
		_scriptElapsedTimer?.Stop();
		_scriptElapsedTimer = null;
		if (success)
		{
			ScriptProgressBar.IsIndeterminate = false;
			ScriptProgressBar.Value = 100;
			ScriptPercentText.Text = "";
			ScriptElapsedText.Text = Loc.Get("Exec_CompletedStatus");
		}
		else
		{
			// On failure only the bar row is hidden; the panel stays visible to show the failed
			// status for the dwell.
			ScriptBarRow.Visibility = Visibility.Collapsed;
			ScriptElapsedText.Text = Loc.Get("Exec_FailedStatus");
		}
		// The captured generation lets the revert tell whether EnterScriptMode or
		// TeardownScriptMode has run since.
		int gen = ++_scriptPhaseGen;
		var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(ScriptExitDwellMs) };
		_scriptRevertTimer = timer;
		timer.Tick += (_, _) =>
		{
			// Stopping first makes the timer fire once, even when the generation check bails out.
			timer.Stop();
			if (gen != _scriptPhaseGen) return;
			_scriptRevertTimer = null;
			_scriptDwell = false;
			// Must be cleared before the SetState call below, which otherwise returns early while
			// a script is running.
			IsScriptRunning = false;
			// Collapse the dwell panel, THEN re-show the restored steps.
			Motion.FadeOutCollapse(ScriptProgressPanel, ms: 200);
			// The steps come back only if they have content: completed rows or a pending
			// in-progress row.
			if (_completedStepCount > 0 || _inProgressRow != null)
			{
				StepsExpander.Visibility = Visibility.Visible;
				if (_stepsExpanded) ScrollLogToBottom();
			}
			SetState(ComputerUseCardState.Active); // restore banner + lower caption
		};
		timer.Start();
	}

	private void TeardownScriptMode()
	{
		// An immediate exit with no dwell or fade, used when the whole run finishes.
		_scriptPhaseGen++;
		_scriptRevertTimer?.Stop();
		_scriptRevertTimer = null;
		_scriptDwell = false;
		IsScriptRunning = false;
		_scriptElapsedTimer?.Stop();
		_scriptElapsedTimer = null;
		ScriptProgressPanel.Visibility = Visibility.Collapsed;
	}

	private void UpdateScriptElapsedText()
	{
		// The int cast truncates, so 59.9 s shows as 59; Math.Max keeps a backward clock step from
		// producing a negative value.
		int total = Math.Max(0, (int)(DateTime.UtcNow - _scriptStartedAt).TotalSeconds);
		ScriptElapsedText.Text = string.Format(Loc.Get("Exec_StillRunningFormat"), FormatScriptElapsed(total));
	}

	private static string FormatScriptElapsed(int totalSeconds)
	{
		// Example: 45 gives "45s", 120 gives "2m", and 125 gives "2m 5s".
		if (totalSeconds < 60) return $"{totalSeconds}s";
		int m = totalSeconds / 60, s = totalSeconds % 60;
		return s == 0 ? $"{m}m" : $"{m}m {s}s";
	}

	public void SetActionDescription(string description, double? waitSeconds = null)
	{
		// Shown and expanded without checking IsScriptRunning, unlike AppendActionLog.
		StepsExpander.Visibility = Visibility.Visible;
		if (!_stepsExpanded) SetStepsExpanded(true);
		UpdateLiveStepsHeader();
		// Replaces any previous pending row and its countdown, so at most one in-progress row
		// exists.
		RemoveInProgressRow();
		// Created inactive; the queued callback below starts it after layout.
		var ring = new ProgressRing { Width = 16, Height = 16, IsActive = false };
		ring.Foreground = (Brush)Application.Current.Resources["LannetecAccentTextBrush"];
		ring.VerticalAlignment = VerticalAlignment.Center;
		var textBlock = new TextBlock
		{
			Text = description,
			FontSize = 12,
			FontFamily = new FontFamily("Cascadia Mono, Consolas"),
			Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
			TextTrimming = TextTrimming.CharacterEllipsis,
			VerticalAlignment = VerticalAlignment.Center
		};
		var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
		row.Children.Add(ring);
		row.Children.Add(textBlock);
		_inProgressRing = ring;
		_inProgressRow = row;
		ActionLogPanel.Children.Add(row);
		// No exit animation: the row is removed wholesale on the next event.
		Motion.FadeRise(row);
		// Only positive waits start a countdown, rounded up, so 2.3 s counts from 3. The label
		// keeps the description until the first tick one second later.
		if (waitSeconds is > 0)
			StartWaitCountdown(textBlock, (int)Math.Ceiling(waitSeconds.Value));

		// Defer IsActive slightly so the row has laid out before the ring spins in
		DispatcherQueue.TryEnqueue(() =>
		{
			ring.IsActive = true;
			// Always snap to the newest row so the still-spinning in-progress row stays in view.
			ScrollLogToBottom();
		});
	}

	public void AppendActionLog(string description, bool success)
		=> AppendActionLog(description, success, animate: true);

	/// <summary>
	/// Removing the in-progress row first makes the completed row take its place at the end of the
	/// log.
	/// </summary>
	private void AppendActionLog(string description, bool success, bool animate)
	{
		RemoveInProgressRow();
		// During a running script the dwell panel replaces StepsExpander — showing it here
		// would float a bare steps header over the progress bar.
		if (!IsScriptRunning && !_scriptDwell) StepsExpander.Visibility = Visibility.Visible;
		var icon = new FontIcon
		{
			Glyph = success ? CheckGlyph : "\uE783",
			FontSize = 11,
			Foreground = (Brush)Application.Current.Resources[success ? "LannetecAccentTextBrush" : "LannetecErrorForegroundBrush"]
		};
		var textBlock = new TextBlock
		{
			Text = success ? description : description + " — " + Loc.Get("ComputerUse_ActionLogFailed"),
			FontSize = 12,
			FontFamily = new FontFamily("Cascadia Mono, Consolas"),
			Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
			TextTrimming = TextTrimming.CharacterEllipsis
		};
		var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
		row.Children.Add(icon);
		row.Children.Add(textBlock);
		ActionLogPanel.Children.Add(row);
		// Counted even when not animated, so replayed summaries report the right total.
		_completedStepCount++;
		UpdateLiveStepsHeader();
		// The replay path also skips scrolling, leaving _followLog as RenderFromSummary set it.
		if (!animate) return; // summary replay: a multi-row stagger would look frantic
		Motion.FadeRise(row);
		// Pop the icon once it has loaded.
		icon.Loaded += (_, _) => Motion.Pulse(icon, 1.3f);
		ScrollLogToBottom();
	}

	// Scroll the step log to its bottom, and keep it pinned while it grows: _followLog lets
	// the panel's SizeChanged handler re-snap rows that lay out late.
	private void ScrollLogToBottom()
	{
		_followLog = true;
		// Forces layout so that the newly added row has an ActualHeight before the viewport is
		// calibrated.
		ActionLogScroller.UpdateLayout();
		CalibrateViewport(); // fold the new row into the step-window cap
		SnapNewestRowToBottom();
		// A low-priority pass catches rows whose final size arrives after this layout.
		DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () => { CalibrateViewport(); SnapNewestRowToBottom(); });
	}

	private void RemoveInProgressRow()
	{
		// Always stops the countdown, even when there is no row to remove.
		StopWaitCountdown();
		if (_inProgressRow != null)
		{
			_inProgressRing!.IsActive = false;
			ActionLogPanel.Children.Remove(_inProgressRow);
			_inProgressRow = null;
			_inProgressRing = null;
		}
	}

	private void StartWaitCountdown(TextBlock label, int seconds)
	{
		StopWaitCountdown();
		// The deadline is fixed once and each tick recomputes from the clock, so late ticks do not
		// drift. Example: with 3 s, the ticks show about 2, 1, then 0.
		var endsAt = DateTime.UtcNow.AddSeconds(seconds);
		_waitCountdownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
		_waitCountdownTimer.Tick += (_, _) =>
		{
			// Clamped at 0, and the timer keeps ticking until RemoveInProgressRow or Unloaded
			// stops it.
			int remaining = Math.Max(0, (int)Math.Ceiling((endsAt - DateTime.UtcNow).TotalSeconds));
			label.Text = string.Format(Loc.Get("ComputerUse_Action_WaitFormat"), remaining);
		};
		_waitCountdownTimer.Start();
	}

	private void StopWaitCountdown()
	{
		_waitCountdownTimer?.Stop();
		_waitCountdownTimer = null;
	}

	private void StartPauseBlink()
	{
		_pauseBlinkTimer?.Stop();
		// Restarting replaces the old timer, and each timer gets its own fresh dim flag, so the
		// first tick always dims to 0.4.
		_pauseBlinkTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
		bool dim = false;
		_pauseBlinkTimer.Tick += (_, _) => { dim = !dim; BannerIcon.Opacity = dim ? 0.4 : 1.0; };
		_pauseBlinkTimer.Start();
	}

	private void StopPauseBlink()
	{
		_pauseBlinkTimer?.Stop();
		_pauseBlinkTimer = null;
		// Restores full opacity, since the blink may have stopped on a dimmed tick.
		BannerIcon.Opacity = 1.0;
	}

	/// <summary>
	/// Four banner palettes follow: running, done, neutral and stopped, each with background,
	/// border, icon, headline and body colors; the done palette shares one text color for headline
	/// and body.
	/// </summary>
	private static readonly Windows.UI.Color BannerRunningBg = Windows.UI.Color.FromArgb(255, 254, 243, 199);
	private static readonly Windows.UI.Color BannerRunningBorder = Windows.UI.Color.FromArgb(255, 245, 158, 11);
	private static readonly Windows.UI.Color BannerRunningIcon = Windows.UI.Color.FromArgb(255, 180, 83, 9);
	private static readonly Windows.UI.Color BannerRunningHead = Windows.UI.Color.FromArgb(255, 120, 53, 15);
	private static readonly Windows.UI.Color BannerRunningBody = Windows.UI.Color.FromArgb(255, 146, 64, 14);
	private static readonly Windows.UI.Color BannerDoneBg = Windows.UI.Color.FromArgb(255, 209, 250, 229);
	private static readonly Windows.UI.Color BannerDoneBorder = Windows.UI.Color.FromArgb(255, 16, 185, 129);
	private static readonly Windows.UI.Color BannerDoneIcon = Windows.UI.Color.FromArgb(255, 5, 150, 105);
	private static readonly Windows.UI.Color BannerDoneText = Windows.UI.Color.FromArgb(255, 6, 95, 70);
	private static readonly Windows.UI.Color BannerNeutralBg = Windows.UI.Color.FromArgb(255, 243, 244, 246);
	private static readonly Windows.UI.Color BannerNeutralBorder = Windows.UI.Color.FromArgb(255, 156, 163, 175);
	private static readonly Windows.UI.Color BannerNeutralIcon = Windows.UI.Color.FromArgb(255, 107, 114, 128);
	private static readonly Windows.UI.Color BannerNeutralHead = Windows.UI.Color.FromArgb(255, 55, 65, 81);
	private static readonly Windows.UI.Color BannerNeutralBody = Windows.UI.Color.FromArgb(255, 75, 85, 99);
	private static readonly Windows.UI.Color BannerStoppedBg = Windows.UI.Color.FromArgb(255, 254, 242, 242);
	private static readonly Windows.UI.Color BannerStoppedBorder = Windows.UI.Color.FromArgb(255, 239, 68, 68);
	private static readonly Windows.UI.Color BannerStoppedIcon = Windows.UI.Color.FromArgb(255, 220, 38, 38);
	private static readonly Windows.UI.Color BannerStoppedHead = Windows.UI.Color.FromArgb(255, 153, 27, 27);
	private static readonly Windows.UI.Color BannerStoppedBody = Windows.UI.Color.FromArgb(255, 127, 29, 29);
}
