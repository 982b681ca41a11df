/*
 * Plays a looping demo of an automated UI task: a mock window appears, a ghost cursor moves to a
 * text field, double-clicks it and types text one character at a time, then moves to a toggle and
 * clicks it on. A step log beside it lists each action with a spinner that turns into a check
 * mark. RunOnce schedules a whole cycle as a chain of delayed callbacks through After, fades
 * everything out at the end and calls itself again. Loaded starts the loop and Unloaded stops it,
 * and ResetFrame puts every animated value back to its starting state before each cycle.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using QuataLix.Services;
using Windows.Foundation;

namespace QuataLix.Components;

public sealed partial class AutopilotPreview : UserControl
{
    private Storyboard? _activeStoryboard;
    // Every storyboard of the current cycle: each holds its end values until stopped.
    private readonly List<Storyboard> _cycleStoryboards = new();
    /// <summary>
    /// Repeating timer that blinks the caret every 450 ms, an interval not multiplied by TimeScale;
    /// it is not one of the After timers, so BlinkCaret(false) and StopLoop stop it directly.
    /// </summary>
    private DispatcherTimer? _caretTimer;
    /// <summary>
    /// One-shot timers from After that have not ticked yet; each removes itself when it ticks, and
    /// StopLoop and RunOnce stop and clear the rest.
    /// </summary>
    private readonly List<DispatcherTimer> _timers = new();
    private bool _running, _disposed;
    /// <summary>
    /// Cycle counter: After captures it when scheduling and runs the action only if it is unchanged
    /// at tick time, so a callback from an earlier cycle is dropped.
    /// </summary>
    private int _gen;
    /// <summary>
    /// Text typed into the mock field; its length also sets how long RunOnce waits before the
    /// cursor moves on.
    /// </summary>
    private string _typeText = "8.8.4.4";

    /// <summary>
    /// Every millisecond value given to After and to the storyboard helpers is multiplied by this,
    /// so 420 becomes 504 ms.
    /// </summary>
    private const double TimeScale = 1.2;

    /// <summary>
    /// Icons of the step that is still in progress, or null when none is; CompleteStep uses them to
    /// swap the spinner for the check.
    /// </summary>
    private ProgressRing? _pendingRing;
    private FontIcon? _pendingCheck;
    /// <summary>
    /// Created on the first SetToggleOn call and then reused, so toggle ColorAnimations always
    /// target the brushes the track and knob actually paint with.
    /// </summary>
    private SolidColorBrush? _trackBrush, _knobBrush;
    private Storyboard? _toggleStoryboard;
    private static readonly Windows.UI.Color GreenFallback = Windows.UI.Color.FromArgb(255, 4, 120, 87);
    /// <summary>
    /// Horizontal knob offset in pixels when the toggle is on; off is 0.
    /// </summary>
    private const double ToggleKnobTravel = 20;

    public AutopilotPreview()
    {
        InitializeComponent();
        ApplyDefaultLabels();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void ApplyDefaultLabels()
    {
        MockWindowTitle.Text = Loc.Get("Autopilot_PreviewScene_Network");
        Row2Label.Text = Loc.Get("Autopilot_PreviewRow_Network");
        FieldLabel.Text = Loc.Get("Autopilot_PreviewFieldLabel");
        MiniTitleText.Text = Loc.Get("Autopilot_Compact_Title");
    }

    /// <summary>
    /// Blank or whitespace arguments keep the current value; the new text is shown from the next
    /// step that reads it.
    /// </summary>
    public void SetScenario(string windowTitle, string targetRowLabel, string? typeText = null)
    {
        if (!string.IsNullOrWhiteSpace(windowTitle)) MockWindowTitle.Text = windowTitle;
        if (!string.IsNullOrWhiteSpace(targetRowLabel)) Row2Label.Text = targetRowLabel;
        if (!string.IsNullOrWhiteSpace(typeText)) _typeText = typeText;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded again after an unload (a tab switch): the preview runs again.
        _disposed = false;
        StartLoop();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _disposed = true;
        StopLoop();
    }

    /// <summary>
    /// The _running guard keeps a second Loaded without an Unloaded in between from starting a
    /// second chain of callbacks.
    /// </summary>
    private void StartLoop()
    {
        if (_running) return;
        _running = true;
        RunOnce();
    }

    /// <summary>
    /// Stops timers and storyboards but leaves the visuals as they are; the next RunOnce puts them
    /// back with ResetFrame.
    /// </summary>
    private void StopLoop()
    {
        _running = false;
        foreach (var t in _timers) t.Stop();
        _timers.Clear();
        _caretTimer?.Stop();
        _caretTimer = null;
        _activeStoryboard?.Stop();
        _activeStoryboard = null;
        _toggleStoryboard?.Stop();
        _toggleStoryboard = null;
    }

    /// <summary>
    /// Runs action once after ms scaled by TimeScale, for example 95 → 114 ms; nested After calls
    /// count from the moment the outer callback ran.
    /// </summary>
    private void After(int ms, Action action)
    {
        // While _disposed is set (unloaded, until loaded again), this and RunOnce do nothing.
        if (!_running || _disposed) return;
        var gen = _gen;
        // Math.Max keeps the interval at 1 ms or more, so a zero or negative delay still ticks
        // once.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(Math.Max(1, ms * TimeScale)) };
        timer.Tick += (_, _) =>
        {
            // Stopping first makes the timer one-shot; it would tick again every interval
            // otherwise.
            timer.Stop();
            _timers.Remove(timer);
            if (_running && !_disposed && gen == _gen) action();
        };
        _timers.Add(timer);
        timer.Start();
    }

    /// <summary>
    /// Unscaled schedule with the seven-character default text: cursor appears at 420, double-click
    /// at 1060, typing from 1320 to 1985, move to toggle at 2185, click at 2905, exit at 4805, next
    /// cycle 340 later.
    /// </summary>
    private void RunOnce()
    {
        if (!_running || _disposed) return;
        // Bumping the counter before clearing the timers invalidates any callback from the old
        // cycle that still ticks.
        _gen++;
        foreach (var t in _timers) t.Stop();
        _timers.Clear();
        // The last cycle's storyboards still hold their end values (the step log faded out, the
        // cursor on the toggle), which would override the local values ResetFrame sets.
        foreach (var sb in _cycleStoryboards) sb.Stop();
        _cycleStoryboards.Clear();
        // Forces a layout pass so ActualWidth, ActualHeight and element positions are current
        // before the cursor positions are computed.
        UpdateLayout();
        ResetFrame();

        // The cursor starts near the bottom-left of the stage: 10% across the left column and 92%
        // down.
        GhostCursorTransform.TranslateX = ColLeftWidth() * 0.1;
        GhostCursorTransform.TranslateY = StageHeight() * 0.92;
        // Captured by the callbacks below; the first one fills it in and the double-click step
        // reuses it.
        var fieldPt = new Point();

        var enter = new Storyboard();
        Add(enter, MockWindow, nameof(MockWindow.Opacity), 0, 1, 0, 260, EaseOut());
        Add(enter, MockWindowScale, "ScaleX", 0.86, 1, 0, 360, EaseOut());
        Add(enter, MockWindowScale, "ScaleY", 0.86, 1, 0, 360, EaseOut());
        Play(enter);

        After(420, () =>
        {
            fieldPt = CursorFieldPoint();
            AppendStep(Fmt("ComputerUse_Action_MouseMoveFormat", Coord(fieldPt)));
            var showCursor = new Storyboard();
            Add(showCursor, GhostCursor, nameof(GhostCursor.Opacity), 0, 1, 0, 200, EaseOut());
            Add(showCursor, GhostCursorTransform, nameof(GhostCursorTransform.TranslateX), GhostCursorTransform.TranslateX, fieldPt.X, 0, 560, EaseOut());
            Add(showCursor, GhostCursorTransform, nameof(GhostCursorTransform.TranslateY), GhostCursorTransform.TranslateY, fieldPt.Y, 0, 480, EaseInOut());
            Play(showCursor);
        });

        After(420 + 640, () =>
        {
            CompleteStep();
            AppendStep(Fmt("ComputerUse_Action_DoubleClickFormat", Coord(fieldPt)));
            PlayClick(0.8);
            // Typing starts 260 ms after the double-click, with the caret blinking and a new log
            // step added first.
            After(260, () =>
            {
                CompleteStep();
                BlinkCaret(true);
                AppendStep(Fmt("ComputerUse_Action_TypeFormat", _typeText));
                TypeText(0);
            });
        });

        // TypeText takes one 95 ms step per character after starting, so typing ends at 1320 + 95
        // × length; afterType = 1520 + 95 × length, which lands 200 ms after the last character (7
        // characters: 1985 and 2185).
        var typeDurationMs = 320 + _typeText.Length * 95;
        var afterType = 320 + 680 + typeDurationMs + 200;
        After(afterType, () =>
        {
            BlinkCaret(false);
            CompleteStep();

            var dst = CursorTogglePoint();
            AppendStep(Fmt("ComputerUse_Action_MouseMoveFormat", Coord(dst)));
            var moveToToggle = new Storyboard();
            Add(moveToToggle, GhostCursorTransform, nameof(GhostCursorTransform.TranslateX), GhostCursorTransform.TranslateX, dst.X, 0, 620, EaseOut());
            Add(moveToToggle, GhostCursorTransform, nameof(GhostCursorTransform.TranslateY), GhostCursorTransform.TranslateY, dst.Y, 0, 560, EaseInOut());
            Play(moveToToggle);
        });

        // The move to the toggle lasts at most 620 ms, so the click at +720 comes after the cursor
        // has arrived.
        var afterClick = afterType + 720;
        After(afterClick, () =>
        {
            CompleteStep();
            var dst = CursorTogglePoint();
            AppendStep(Fmt("ComputerUse_Action_ClickFormat", Coord(dst)));
            PlayClick(0.76);
            // The toggle flips 150 ms into the click, while the cursor press pulse (110 ms down,
            // 110 ms back) is still playing.
            After(150, () =>
            {
                SetToggleOn(true, true);
                CompleteStep();
            });
        });

        // The finished state stays on screen for 1900 ms before the exit fade.
        var end = afterClick + 1900;
        After(end, () =>
        {
            var exit = new Storyboard();
            Add(exit, MockWindow, nameof(MockWindow.Opacity), 1, 0, 0, 260, EaseIn());
            Add(exit, MockWindowScale, "ScaleX", 1, 0.92, 0, 260, EaseIn());
            Add(exit, MockWindowScale, "ScaleY", 1, 0.92, 0, 260, EaseIn());
            Add(exit, GhostCursor, nameof(GhostCursor.Opacity), 1, 0, 0, 200, EaseIn());
            Add(exit, StepLog, nameof(StepLog.Opacity), 1, 0, 0, 220, EaseIn());
            Play(exit);
            // 340 ms scaled is 408 ms, longer than the 312 ms of the slowest exit animation, so
            // the fade ends before ResetFrame runs.
            After(340, RunOnce);
        });
    }

    /// <summary>
    /// Shrinks the cursor to scale and back over 220 ms unscaled, while a ripple grows from 0.4 to
    /// 1.2 and flashes to 0.45 opacity at 60 ms before fading out by 320 ms.
    /// </summary>
    private void PlayClick(double scale)
    {
        var sb = new Storyboard();
        AddPulse(sb, GhostCursorTransform, nameof(GhostCursorTransform.ScaleX), 1, scale, 0, 110, EaseOut());
        AddPulse(sb, GhostCursorTransform, nameof(GhostCursorTransform.ScaleY), 1, scale, 0, 110, EaseOut());
        AddKeyframes(sb, ClickRipple, nameof(ClickRipple.Opacity), EaseOut(), (0, 0.0), (60, 0.45), (320, 0.0));
        Add(sb, ClickRippleScale, nameof(ClickRippleScale.ScaleX), 0.4, 1.2, 0, 300, EaseOut());
        Add(sb, ClickRippleScale, nameof(ClickRippleScale.ScaleY), 0.4, 1.2, 0, 300, EaseOut());
        Play(sb);
    }

    /// <summary>
    /// Completes any step still pending first, so the log shows at most one spinner at a time. The
    /// new row puts the spinner and a hidden check in the same 14 px cell, with the wrapping text
    /// in the star column.
    /// </summary>
    private void AppendStep(string text)
    {
        CompleteStep();
        var ring = new ProgressRing
        {
            Width = 13,
            Height = 13,
            IsActive = true,
            Foreground = new SolidColorBrush(ResColor("LannetecAccentTextBrush", GreenFallback)),
            VerticalAlignment = VerticalAlignment.Center
        };
        var check = new FontIcon
        {
            Glyph = "\uE73E",
            FontSize = 11,
            Opacity = 0,
            Foreground = new SolidColorBrush(ResColor("LannetecAccentTextBrush", GreenFallback)),
            VerticalAlignment = VerticalAlignment.Center
        };
        var iconSlot = new Grid { Width = 14, VerticalAlignment = VerticalAlignment.Center };
        iconSlot.Children.Add(ring);
        iconSlot.Children.Add(check);

        var tb = new TextBlock
        {
            Text = text,
            FontSize = 10.5,
            FontFamily = new FontFamily("Cascadia Mono, Consolas"),
            Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };

        var grid = new Grid { ColumnSpacing = 7 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(iconSlot, 0);
        Grid.SetColumn(tb, 1);
        grid.Children.Add(iconSlot);
        grid.Children.Add(tb);

        StepLog.Children.Add(grid);
        Motion.FadeRise(grid, 0);

        // Kept so the next CompleteStep or AppendStep can finish this row.
        _pendingRing = ring;
        _pendingCheck = check;
    }

    /// <summary>
    /// Does nothing when no step is pending, so calling it twice in a row is harmless. The check
    /// fade begins directly rather than through Play, so it is not in _cycleStoryboards; ResetFrame
    /// removes the row instead.
    /// </summary>
    private void CompleteStep()
    {
        if (_pendingRing is null || _pendingCheck is null) return;
        _pendingRing.IsActive = false;
        _pendingRing.Opacity = 0;

        var sb = new Storyboard();
        Add(sb, _pendingCheck, nameof(_pendingCheck.Opacity), 0, 1, 0, 200, EaseOut());
        sb.Begin();
        Motion.Pulse(_pendingCheck, 1.3f);

        _pendingRing = null;
        _pendingCheck = null;
    }

    /// <summary>
    /// Shows the first index characters of the text, from empty at 0 up to the full text at Length,
    /// then schedules the next step 95 ms later until the text is complete.
    /// </summary>
    private void TypeText(int index)
    {
        if (!_running || _disposed) return;
        if (index > _typeText.Length) return;
        FieldText.Text = _typeText[..index];
        if (index < _typeText.Length)
            After(95, () => TypeText(index + 1));
    }

    /// <summary>
    /// Each call replaces the previous blink timer; turning the caret off also hides it at once.
    /// </summary>
    private void BlinkCaret(bool on)
    {
        _caretTimer?.Stop();
        _caretTimer = null;
        if (!on)
        {
            Caret.Opacity = 0;
            return;
        }
        Caret.Opacity = 1;
        _caretTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(450) };
        // The 0.5 threshold flips the caret between fully shown and fully hidden on each tick.
        _caretTimer.Tick += (_, _) => Caret.Opacity = Caret.Opacity > 0.5 ? 0 : 1;
        _caretTimer.Start();
    }

    /// <summary>
    /// Colors are read from the app resources on each call, with fixed fallbacks. With animate
    /// false the values are set directly, as ResetFrame does. Otherwise the track, knob and knob
    /// position animate from their current values.
    /// </summary>
    private void SetToggleOn(bool on, bool animate)
    {
        var accentColor = ToColor("LannetecPrimary", Windows.UI.Color.FromArgb(255, 16, 185, 129));
        var offTrackColor = ResColor("ControlAltFillColorSecondaryBrush", Windows.UI.Color.FromArgb(255, 120, 120, 120));
        var offKnobColor = ResColor("TextFillColorSecondaryBrush", Windows.UI.Color.FromArgb(255, 160, 160, 160));
        var knobOnColor = Colors.White;

        if (_trackBrush is null)
        {
            _trackBrush = new SolidColorBrush(offTrackColor);
            ToggleTrack.Background = _trackBrush;
        }
        if (_knobBrush is null)
        {
            _knobBrush = new SolidColorBrush(offKnobColor);
            ToggleKnob.Fill = _knobBrush;
        }

        // A toggle storyboard left running would keep its end values over the local values set
        // below.
        _toggleStoryboard?.Stop();
        _toggleStoryboard = null;

        var trackTarget = on ? accentColor : offTrackColor;
        var knobTarget = on ? knobOnColor : offKnobColor;
        var xTarget = on ? ToggleKnobTravel : 0;

        if (!animate)
        {
            _trackBrush.Color = trackTarget;
            _knobBrush.Color = knobTarget;
            ToggleKnobTransform.X = xTarget;
            return;
        }

        var sb = new Storyboard();
        AddColor(sb, _trackBrush, _trackBrush.Color, trackTarget, 0, 220, EaseOut());
        AddColor(sb, _knobBrush, _knobBrush.Color, knobTarget, 0, 220, EaseOut());
        Add(sb, ToggleKnobTransform, nameof(ToggleKnobTransform.X), ToggleKnobTransform.X, xTarget, 0, 240, EaseOut());
        _toggleStoryboard = sb;
        sb.Begin();
    }

    /// <summary>
    /// Opacity 0 and scale 0.86 match the From values of the enter animation, so it starts without
    /// a jump. The cursor position is not reset here; RunOnce sets it right after.
    /// </summary>
    private void ResetFrame()
    {
        MockWindow.Opacity = 0;
        MockWindowScale.ScaleX = 0.86;
        MockWindowScale.ScaleY = 0.86;
        FieldText.Text = "";
        BlinkCaret(false);
        SetToggleOn(false, false);
        // Dropping the pending icons keeps CompleteStep from touching rows that are about to be
        // removed.
        _pendingRing = null;
        _pendingCheck = null;
        StepLog.Opacity = 1;
        StepLog.Children.Clear();
        GhostCursor.Opacity = 0;
        GhostCursorTransform.ScaleX = 1;
        GhostCursorTransform.ScaleY = 1;
        ClickRipple.Opacity = 0;
        ClickRippleScale.ScaleX = 0.3;
        ClickRippleScale.ScaleY = 0.3;
    }

    /// <summary>
    /// Falls back to 40% across and 38% down the stage while the field has no layout.
    /// </summary>
    private Point CursorFieldPoint()
    {
        return PointInside(FieldBox, 0.18, 0.5, 0.4, 0.38);
    }

    private Point CursorTogglePoint()
    {
        return PointInside(TargetToggle, 0.5, 0.5, 0.55, 0.56);
    }

    /// <summary>
    /// Maps the element's bounds into CursorCanvas coordinates and takes the point at fractions fx,
    /// fy; for bounds at (40, 100) of size 200×30 with fx 0.18 and fy 0.5, the result is (76, 115).
    /// Falls back to fractions of the stage when the width is 0 or the transform throws.
    /// </summary>
    private Point PointInside(FrameworkElement el, double fx, double fy, double fallbackX, double fallbackY)
    {
        try
        {
            var rect = el.TransformToVisual(CursorCanvas).TransformBounds(new Rect(0, 0, el.ActualWidth, el.ActualHeight));
            if (rect.Width > 0)
                return new Point(rect.Left + rect.Width * fx, rect.Top + rect.Height * fy);
        }
        catch
        {
        }

        return new Point(StageWidth() * fallbackX, StageHeight() * fallbackY);
    }

    /// <summary>
    /// Shows the point as screen-like integers, x × 3 + 120 and y × 3 + 80, truncated; (76, 115) is
    /// shown as (348, 425).
    /// </summary>
    private string Coord(Point p) => $"({(int)(p.X * 3 + 120)}, {(int)(p.Y * 3 + 80)})";
    /// <summary>
    /// Fallback sizes apply before the stage has been laid out.
    /// </summary>
    private double StageWidth() => Stage.ActualWidth > 0 ? Stage.ActualWidth : 380;
    private double StageHeight() => Stage.ActualHeight > 0 ? Stage.ActualHeight : 220;
    /// <summary>
    /// Stage width minus 176 and 14, at least 120; the fallback width of 380 gives 190.
    /// </summary>
    private double ColLeftWidth() => Math.Max(120, StageWidth() - 176 - 14);

    /// <summary>
    /// The localized string is a format with one placeholder for arg.
    /// </summary>
    private static string Fmt(string key, string arg) => string.Format(Loc.Get(key), arg);

    /// <summary>
    /// The key has "Brush" appended, so "LannetecPrimary" looks up "LannetecPrimaryBrush".
    /// </summary>
    private static Windows.UI.Color ToColor(string brushKeyPrefix, Windows.UI.Color fallback)
    {
        if (Application.Current.Resources.TryGetValue(brushKeyPrefix + "Brush", out var obj) && obj is SolidColorBrush scb)
            return scb.Color;
        return fallback;
    }

    /// <summary>
    /// Only the most recent storyboard is tracked for StopLoop, which can stop only that one; the
    /// next RunOnce stops all of the cycle's.
    /// </summary>
    private void Play(Storyboard sb)
    {
        _activeStoryboard = sb;
        _cycleStoryboards.Add(sb);
        sb.Begin();
    }

    /// <summary>
    /// Exponent 5 gives a strong slow-down near the end.
    /// </summary>
    private static EasingFunctionBase EaseOut() => new ExponentialEase { EasingMode = EasingMode.EaseOut, Exponent = 5 };
    private static EasingFunctionBase EaseIn() => new CubicEase { EasingMode = EasingMode.EaseIn };
    private static EasingFunctionBase EaseInOut() => new CubicEase { EasingMode = EasingMode.EaseInOut };

    /// <summary>
    /// From is set explicitly, so each animation starts at the given value whatever the property
    /// held; begin time and duration are both scaled by TimeScale.
    /// </summary>
    private static void Add(Storyboard sb, DependencyObject target, string property,
        double from, double to, int beginMs, int durMs, EasingFunctionBase? ease)
    {
        var anim = new DoubleAnimation
        {
            From = from,
            To = to,
            BeginTime = TimeSpan.FromMilliseconds(beginMs * TimeScale),
            Duration = new Duration(TimeSpan.FromMilliseconds(durMs * TimeScale)),
            EasingFunction = ease
        };
        Storyboard.SetTarget(anim, target);
        Storyboard.SetTargetProperty(anim, property);
        sb.Children.Add(anim);
    }

    /// <summary>
    /// EnableDependentAnimation is needed because animating a brush Color is a dependent animation,
    /// which WinUI does not run without it.
    /// </summary>
    private static void AddColor(Storyboard sb, SolidColorBrush brush, Windows.UI.Color from, Windows.UI.Color to,
        int beginMs, int durMs, EasingFunctionBase? ease)
    {
        var anim = new ColorAnimation
        {
            From = from,
            To = to,
            BeginTime = TimeSpan.FromMilliseconds(beginMs * TimeScale),
            Duration = new Duration(TimeSpan.FromMilliseconds(durMs * TimeScale)),
            EasingFunction = ease,
            EnableDependentAnimation = true
        };
        Storyboard.SetTarget(anim, brush);
        Storyboard.SetTargetProperty(anim, "Color");
        sb.Children.Add(anim);
    }

    /// <summary>
    /// Accepts either a brush resource, taking its color, or a plain Color resource; any other type
    /// falls back.
    /// </summary>
    private static Windows.UI.Color ResColor(string key, Windows.UI.Color fallback)
    {
        if (Application.Current.Resources.TryGetValue(key, out var obj))
        {
            if (obj is SolidColorBrush scb) return scb.Color;
            if (obj is Windows.UI.Color c) return c;
        }
        return fallback;
    }

    /// <summary>
    /// Three keyframes go from, to peak at halfMs, and back to from at twice halfMs, all scaled;
    /// halfMs 110 peaks at 132 ms and returns at 264 ms.
    /// </summary>
    private static void AddPulse(Storyboard sb, DependencyObject target, string property,
        double from, double peak, int beginMs, int halfMs, EasingFunctionBase? ease)
    {
        var kf = new DoubleAnimationUsingKeyFrames { BeginTime = TimeSpan.FromMilliseconds(beginMs * TimeScale) };
        kf.KeyFrames.Add(new EasingDoubleKeyFrame { KeyTime = KeyTime.FromTimeSpan(TimeSpan.Zero), Value = from });
        kf.KeyFrames.Add(new EasingDoubleKeyFrame { KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(halfMs * TimeScale)), Value = peak, EasingFunction = ease });
        kf.KeyFrames.Add(new EasingDoubleKeyFrame { KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(2 * halfMs * TimeScale)), Value = from, EasingFunction = ease });
        Storyboard.SetTarget(kf, target);
        Storyboard.SetTargetProperty(kf, property);
        sb.Children.Add(kf);
    }

    /// <summary>
    /// Each stop is (ms, value) with the time scaled by TimeScale; the first stop only sets the
    /// starting value, so only later stops get the easing.
    /// </summary>
    private static void AddKeyframes(Storyboard sb, DependencyObject target, string property,
        EasingFunctionBase ease, params (int ms, double value)[] stops)
    {
        var kf = new DoubleAnimationUsingKeyFrames();
        var first = true;
        foreach (var (ms, v) in stops)
        {
            kf.KeyFrames.Add(new EasingDoubleKeyFrame
            {
                KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(ms * TimeScale)),
                Value = v,
                EasingFunction = first ? null : ease
            });
            first = false;
        }
        Storyboard.SetTarget(kf, target);
        Storyboard.SetTargetProperty(kf, property);
        sb.Children.Add(kf);
    }
}
