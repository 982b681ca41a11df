/*
 * Runs a step-by-step spotlight tour over a host view. A dimmed scrim with a rounded hole is drawn
 * around each step's target element, a tip card is placed beside the hole, and progress dots mark
 * the current step. Start keeps only the steps whose target can be located, then ApplyStep drives
 * each step: it tweens the hole frame by frame, moves the card with a storyboard, swaps the card
 * text and announces it to screen readers. Buttons and the Escape, Left and Right keys move
 * between steps. End fades out and raises Finished, while Cancel hides at once; animations are
 * skipped whenever Motion.Enabled is false.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.Foundation;

namespace QuataLix.Components;

public sealed partial class GuidedTour : UserControl
{
    /// <summary>
    /// Layout sizes in pixels: CardGap separates card from hole and EdgeMargin keeps the card off
    /// the root edges. HoleTweenMs is shared by the hole tween and the card move, so both land
    /// together.
    /// </summary>
    private const double SpotlightPadding = 8;
    private const double CardGap = 16;
    private const double EdgeMargin = 24;
    private const int HoleTweenMs = 420;

    private readonly List<TourStep> _steps = new();
    private readonly List<Border> _dots = new();
    private int _index = -1;
    private bool _running;
    /// <summary>
    /// The hole as currently drawn, rewritten on every tween frame. Until a first step is shown it
    /// is Empty, which has no positive size, so BuildScrimGeometry draws a scrim with no hole.
    /// </summary>
    private Rect _currentHole = Rect.Empty;
    /// <summary>
    /// The hole the card was last placed for, with null meaning centred; lets OnTipCardSizeChanged
    /// re-place the card without resolving the target again.
    /// </summary>
    private Rect? _currentStepHole;
    /// <summary>
    /// Rendering handler of the running hole tween, kept so it can be unsubscribed; null when no
    /// tween runs.
    /// </summary>
    private EventHandler<object>? _holeTweenFrame;
    private string _nextLabel = "Next";
    private string _doneLabel = "Got it";
    private string _stepCounterFormat = "{0} of {1}";
    /// <summary>
    /// Running storyboards are kept so each can be stopped before a replacement starts and when the
    /// tour ends.
    /// </summary>
    private Storyboard? _glowBreath;
    private Storyboard? _cardMove;
    private Storyboard? _ringFade;
    private const double HoleCornerRadius = 10;

    /// <summary>
    /// Raised after End's fade-out with true when Next is pressed on the last step and false for
    /// Skip or Escape; Cancel never raises it.
    /// </summary>
    public event EventHandler<bool>? Finished;

    public GuidedTour()
    {
        InitializeComponent();
        // Root size changes redraw the scrim and re-place everything; card size changes re-place
        // the card, since its height feeds ComputeCardPosition.
        SizeChanged += OnTourSizeChanged;
        KeyDown += OnTourKeyDown;
        TipCard.SizeChanged += OnTipCardSizeChanged;
    }

    public bool IsRunning => _running;

    /// <summary>
    /// Back and Skip text apply at once, while next and done are stored because ApplyStep picks one
    /// per step. The counter format receives the 1-based step number as {0} and the step count as
    /// {1}.
    /// </summary>
    public void SetLabels(string back, string skip, string next, string done, string stepCounterFormat)
    {
        BackButtonText.Text = back;
        SkipButtonText.Text = skip;
        _nextLabel = next;
        _doneLabel = done;
        _stepCounterFormat = stepCounterFormat;
        AutomationProperties.SetName(BackButton, back);
        AutomationProperties.SetName(SkipButton, skip);
    }

    public void Start(IReadOnlyList<TourStep> steps)
    {
        // A call while running or with no steps is ignored.
        if (_running || steps.Count == 0) return;

        // Made visible and laid out first so TourRoot and the targets report actual sizes before
        // ResolveTargetRect measures them.
        Visibility = Visibility.Visible;
        UpdateLayout();
        RedrawScrim();

        _steps.Clear();
        // Steps without a target are kept and show a centred card with no hole. Steps whose target
        // is zero-sized, hidden, outside the root or not transformable are dropped. For example,
        // three steps whose middle target is collapsed become two, and the counter reads "1 of 2".
        foreach (var s in steps)
            if (s.Target == null || ResolveTargetRect(s.Target) != null)
                _steps.Add(s);
        if (_steps.Count == 0)
        {
            Visibility = Visibility.Collapsed;
            return;
        }

        _running = true;
        _index = 0;
        BuildDots();
        // The first step is placed without motion so the entrance fade reveals it already in
        // position.
        ApplyStep(_index, animate: false);
        PlayEntrance();
    }

    /// <summary>
    /// Same teardown as End, but immediate, with no fade and no Finished event.
    /// </summary>
    public void Cancel()
    {
        if (!_running) return;
        _running = false;
        StopHoleTween();
        _glowBreath?.Stop(); _glowBreath = null;
        _cardMove?.Stop(); _cardMove = null;
        _ringFade?.Stop(); _ringFade = null;
        Visibility = Visibility.Collapsed;
        ScrimPath.Opacity = 0;
        TipCard.Opacity = 0;
        SpotlightRing.Opacity = 0;
        SpotlightGlow.Opacity = 0;
    }

    private void OnNextClick(object sender, RoutedEventArgs e)
    {
        // Next on the last step finishes the tour as completed.
        if (_index >= _steps.Count - 1) End(completed: true);
        else ApplyStep(_index + 1, animate: true);
    }

    private void OnBackClick(object sender, RoutedEventArgs e)
    {
        if (_index > 0) ApplyStep(_index - 1, animate: true);
    }

    private void OnSkipClick(object sender, RoutedEventArgs e) => End(completed: false);

    private void OnTourKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Keys act only while running. Right on the last step does nothing, unlike the Next
        // button, which ends the tour there.
        if (!_running) return;
        switch (e.Key)
        {
            case Windows.System.VirtualKey.Escape:
                End(false); e.Handled = true; break;
            case Windows.System.VirtualKey.Left:
                if (_index > 0) ApplyStep(_index - 1, animate: true);
                e.Handled = true; break;
            case Windows.System.VirtualKey.Right:
                if (_index < _steps.Count - 1) ApplyStep(_index + 1, animate: true);
                e.Handled = true; break;
        }
    }

    private void ApplyStep(int index, bool animate)
    {
        _index = index;
        var step = _steps[index];
        bool last = index == _steps.Count - 1;

        // On the last step Next shows the done label and Skip is hidden; Back is hidden on the
        // first step.
        NextButtonText.Text = last ? _doneLabel : _nextLabel;
        AutomationProperties.SetName(NextButton, NextButtonText.Text);
        BackButton.Visibility = index > 0 ? Visibility.Visible : Visibility.Collapsed;
        SkipButton.Visibility = last ? Visibility.Collapsed : Visibility.Visible;

        UpdateDots(index);

        // The target is resolved again on each step because layout may have moved since Start. A
        // null result collapses the spotlight and centres the card.
        var hole = step.Target != null ? ResolveTargetRect(step.Target) : null;

        void ChangeContent()
        {
            StepIcon.Glyph = step.Glyph;
            StepTitleText.Text = step.Title;
            StepBodyText.Text = step.Body;
            StepCounterText.Text = string.Format(_stepCounterFormat, index + 1, _steps.Count);
        }

        // The spotlight moves immediately, while the text swap and card move are passed together
        // as the CrossFade callback so new content and new position appear at once.
        MoveSpotlight(hole, animate);
        if (animate && Motion.Enabled)
        {
            Motion.CrossFade(CardContent, () =>
            {
                ChangeContent();
                MoveCard(hole, animate: true);
            }, 120, 200);
        }
        else
        {
            ChangeContent();
            MoveCard(hole, animate: false);
        }

        AutomationProperties.SetName(TipCard, $"{step.Title}. {step.Body}");
        // Focus on Next lets Enter continue the tour and keeps keys inside the control, so
        // OnTourKeyDown receives Escape and the arrows.
        NextButton.Focus(FocusState.Programmatic);
        AnnounceStep(step);
    }

    private void End(bool completed)
    {
        if (!_running) return;
        // The flag is cleared and running motion stopped before fading, so frames from a
        // half-finished tween cannot redraw the hole during the fade.
        _running = false;
        StopHoleTween();
        _glowBreath?.Stop(); _glowBreath = null;
        _cardMove?.Stop(); _cardMove = null;
        _ringFade?.Stop(); _ringFade = null;

        if (!Motion.Enabled)
        {
            CompleteEnd();
            return;
        }

        var sb = new Storyboard();
        // Each fade starts from the element's current opacity, so ending mid-transition does not
        // jump.
        AddDouble(sb, ScrimPath, "Opacity", ScrimPath.Opacity, 0, 220);
        AddDouble(sb, TipCard, "Opacity", TipCard.Opacity, 0, 180);
        AddDouble(sb, CardTransform, "ScaleX", 1, 0.96, 180);
        AddDouble(sb, CardTransform, "ScaleY", 1, 0.96, 180);
        AddDouble(sb, SpotlightRing, "Opacity", SpotlightRing.Opacity, 0, 180);
        AddDouble(sb, SpotlightGlow, "Opacity", SpotlightGlow.Opacity, 0, 180);
        // Finished is raised only after the fade completes, or at once when motion is off; the
        // flag is already cleared, so a second End or Cancel does nothing.
        // Stopped first, so the held fade-out does not override the next tour's values.
        sb.Completed += (_, _) => { sb.Stop(); CompleteEnd(); };
        sb.Begin();

        void CompleteEnd()
        {
            Visibility = Visibility.Collapsed;
            ScrimPath.Opacity = 0;
            TipCard.Opacity = 0;
            SpotlightRing.Opacity = 0;
            SpotlightGlow.Opacity = 0;
            Finished?.Invoke(this, completed);
        }
    }

    private Rect? ResolveTargetRect(FrameworkElement target)
    {
        // Only the element's own Visibility is checked here.
        if (target.ActualWidth <= 0 || target.ActualHeight <= 0) return null;
        if (target.Visibility != Visibility.Visible) return null;
        try
        {
            var origin = target.TransformToVisual(TourRoot)
                .TransformPoint(new Point(0, 0));
            // The hole starts SpotlightPadding (8) up and left of the target and grows by twice that
            // (16), so it reaches 8 past each far edge; a 100x40 control at (50,20) gives a 116x56
            // hole at (42,12).
            var rect = new Rect(
                origin.X - SpotlightPadding,
                origin.Y - SpotlightPadding,
                target.ActualWidth + SpotlightPadding * 2,
                target.ActualHeight + SpotlightPadding * 2);
            // Only a hole lying wholly outside the root is rejected; a partly visible one is kept
            // unclipped.
            if (rect.Right <= 0 || rect.Bottom <= 0 ||
                rect.X >= TourRoot.ActualWidth || rect.Y >= TourRoot.ActualHeight)
                return null;
            return rect;
        }
        catch
        {
            return null;
        }
    }

    private void MoveSpotlight(Rect? hole, bool animate)
    {
        // With no target, the hole shrinks to a zero-size point at the root centre and the ring
        // fades out.
        var target = hole ?? CollapsedHoleAtCenter();
        bool hasTarget = hole != null;

        if (!animate || !Motion.Enabled)
        {
            StopHoleTween();
            _currentHole = target;
            ApplyHole(target);
            SetRingVisible(hasTarget, animate: false);
            return;
        }

        // The tween starts from the hole as drawn, which mid-tween is the interrupted position, so
        // rapid presses carry on smoothly.
        TweenHole(_currentHole.IsEmpty ? target : _currentHole, target, HoleTweenMs);
        SetRingVisible(hasTarget, animate: true);
    }

    private void MoveCard(Rect? hole, bool animate)
    {
        // Recorded before anything else so later card-size changes re-place the card against the
        // same hole.
        _currentStepHole = hole;
        var target = ComputeCardPosition(hole);
        double fromX = CardTransform.TranslateX;
        double fromY = CardTransform.TranslateY;

        _cardMove?.Stop();
        _cardMove = null;

        if (!animate || !Motion.Enabled)
        {
            CardTransform.TranslateX = target.X;
            CardTransform.TranslateY = target.Y;
            return;
        }

        // The move starts from the current translation, so an interrupted move continues from
        // where the card is.
        var sb = new Storyboard();
        AddDouble(sb, CardTransform, "TranslateX", fromX, target.X, HoleTweenMs);
        AddDouble(sb, CardTransform, "TranslateY", fromY, target.Y, HoleTweenMs);
        sb.Begin();
        _cardMove = sb;
    }

    private Rect CollapsedHoleAtCenter()
        => new(TourRoot.ActualWidth / 2, TourRoot.ActualHeight / 2, 0, 0);

    private void ApplyHole(Rect rect)
    {
        // The ring sits exactly on the hole, and the glow extends 4 pixels past each side; Max(0)
        // keeps widths non-negative while a collapsed hole is tweening.
        ScrimPath.Data = BuildScrimGeometry(rect);
        SpotlightRing.Margin = new Thickness(rect.X, rect.Y, 0, 0);
        SpotlightRing.Width = rect.Width;
        SpotlightRing.Height = rect.Height;
        SpotlightGlow.Margin = new Thickness(rect.X - 4, rect.Y - 4, 0, 0);
        SpotlightGlow.Width = System.Math.Max(0, rect.Width + 8);
        SpotlightGlow.Height = System.Math.Max(0, rect.Height + 8);
    }

    private PathGeometry BuildScrimGeometry(Rect hole)
    {
        // EvenOdd leaves the area inside both figures unfilled, which cuts the hole out of the
        // full-size rectangle.
        var group = new PathGeometry { FillRule = FillRule.EvenOdd };

        var outer = new PathFigure
        {
            StartPoint = new Point(0, 0),
            IsClosed = true,
            IsFilled = true,
        };
        double w = TourRoot.ActualWidth, h = TourRoot.ActualHeight;
        outer.Segments.Add(new LineSegment { Point = new Point(w, 0) });
        outer.Segments.Add(new LineSegment { Point = new Point(w, h) });
        outer.Segments.Add(new LineSegment { Point = new Point(0, h) });
        group.Figures.Add(outer);

        // A zero-size hole is skipped, so the scrim covers the whole root.
        if (hole.Width > 0 && hole.Height > 0)
        {
            group.Figures.Add(BuildRoundedRectFigure(hole, HoleCornerRadius));
        }
        return group;
    }

    private static PathFigure BuildRoundedRectFigure(Rect r, double radius)
    {
        // The radius is capped at half the shorter side; a 30x12 hole gets radius 6 so opposite
        // arcs meet instead of overlapping.
        radius = System.Math.Min(radius, System.Math.Min(r.Width, r.Height) / 2);
        var corner = new Size(radius, radius);
        var figure = new PathFigure
        {
            StartPoint = new Point(r.X + radius, r.Y),
            IsClosed = true,
            IsFilled = true,
        };
        void LineTo(double x, double y) =>
            figure.Segments.Add(new LineSegment { Point = new Point(x, y) });
        void ArcTo(double x, double y) =>
            figure.Segments.Add(new ArcSegment
            {
                Point = new Point(x, y),
                Size = corner,
                SweepDirection = SweepDirection.Clockwise,
            });
        // Traced clockwise from the top edge, each straight edge followed by a quarter arc to the
        // next side.
        LineTo(r.Right - radius, r.Y);
        ArcTo(r.Right, r.Y + radius);
        LineTo(r.Right, r.Bottom - radius);
        ArcTo(r.Right - radius, r.Bottom);
        LineTo(r.X + radius, r.Bottom);
        ArcTo(r.X, r.Bottom - radius);
        LineTo(r.X, r.Y + radius);
        ArcTo(r.X + radius, r.Y);
        return figure;
    }

    private void TweenHole(Rect from, Rect to, int durationMs)
    {
        StopHoleTween();
        // Progress is read from the stopwatch rather than counted in frames, so the tween lasts
        // durationMs at any frame rate.
        var sw = System.Diagnostics.Stopwatch.StartNew();

        _holeTweenFrame = (_, _) =>
        {
            double t = System.Math.Min(1, sw.Elapsed.TotalMilliseconds / durationMs);
            // Exponential ease-out: about 94% of the way by t = 0.67 and snapped to exactly 1 at
            // the end, matching the ExponentialEase with Exponent 6 used by the card storyboards.
            double e = t >= 1 ? 1 : 1 - System.Math.Pow(2, -6 * t);
            var cur = new Rect(
                from.X + (to.X - from.X) * e,
                from.Y + (to.Y - from.Y) * e,
                System.Math.Max(0, from.Width + (to.Width - from.Width) * e),
                System.Math.Max(0, from.Height + (to.Height - from.Height) * e));
            _currentHole = cur;
            ApplyHole(cur);
            // The last frame snaps to the exact target and unsubscribes, so _currentHole ends
            // equal to to.
            if (t >= 1)
            {
                StopHoleTween();
                _currentHole = to;
                ApplyHole(to);
            }
        };
        CompositionTarget.Rendering += _holeTweenFrame;
    }

    private void StopHoleTween()
    {
        if (_holeTweenFrame == null) return;
        CompositionTarget.Rendering -= _holeTweenFrame;
        _holeTweenFrame = null;
    }

    /// <summary>
    /// Tries below the hole, then above, then right, then left, and clamps the result inside the
    /// margins. With a 1000x800 root, a 320x200 card and a 116x56 hole at (100,650): below needs
    /// 922 but only 776 fits, above gives y = 434, and x = 100 + (116 - 320) / 2 = -2 clamps to 24.
    /// </summary>
    private Point ComputeCardPosition(Rect? hole)
    {
        double rootW = TourRoot.ActualWidth;
        double rootH = TourRoot.ActualHeight;
        double cardW = TipCard.Width;
        // Before the card has been laid out its ActualHeight is 0, so its desired height is used
        // instead.
        double cardH = TipCard.ActualHeight > 0 ? TipCard.ActualHeight : TipCard.DesiredSize.Height;

        if (hole == null)
            return new Point((rootW - cardW) / 2, (rootH - cardH) / 2);

        var h = hole.Value;
        double x = h.X + (h.Width - cardW) / 2;
        double y;

        if (h.Bottom + CardGap + cardH <= rootH - EdgeMargin)
            y = h.Bottom + CardGap;
        else if (h.Top - CardGap - cardH >= EdgeMargin)
            y = h.Top - CardGap - cardH;
        else if (h.Right + CardGap + cardW <= rootW - EdgeMargin)
        {
            x = h.Right + CardGap;
            y = h.Top + (h.Height - cardH) / 2;
        }
        else
        {
            // The left placement is not checked for fit; the final clamp pulls it back inside the
            // margins.
            x = h.X - CardGap - cardW;
            y = h.Top + (h.Height - cardH) / 2;
        }

        // Max keeps each upper bound at least EdgeMargin, so a root smaller than card plus margins
        // pins the card to the margin.
        return new Point(
            Clamp(x, EdgeMargin, System.Math.Max(EdgeMargin, rootW - cardW - EdgeMargin)),
            Clamp(y, EdgeMargin, System.Math.Max(EdgeMargin, rootH - cardH - EdgeMargin)));
    }

    private static double Clamp(double value, double min, double max)
        => value < min ? min : value > max ? max : value;

    private void OnTipCardSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (!_running) return;
        // Changed card text can change its height, so the card is re-placed at once against the
        // stored hole.
        MoveCard(_currentStepHole, animate: false);
    }

    private void OnTourSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The scrim rectangle is rebuilt at the new root size even when no tour runs.
        RedrawScrim();
        if (_running && _index >= 0)
        {
            var step = _steps[_index];
            // Targets may have moved with the resize, so the hole is resolved again and both parts
            // snap without animation.
            var h = step.Target != null ? ResolveTargetRect(step.Target) : null;
            MoveSpotlight(h, animate: false);
            MoveCard(h, animate: false);
        }
    }

    private void RedrawScrim()
    {
        ScrimPath.Data = BuildScrimGeometry(_currentHole);
    }

    private void PlayEntrance()
    {
        // Without motion only scrim and card are shown here; ring and glow opacities come from
        // SetRingVisible in ApplyStep.
        if (!Motion.Enabled)
        {
            ScrimPath.Opacity = 1;
            TipCard.Opacity = 1;
            return;
        }

        var sb = new Storyboard();
        AddDouble(sb, ScrimPath, "Opacity", 0, 1, 260);
        AddDouble(sb, TipCard, "Opacity", 0, 1, 300);
        // Scale rises from 0.96, undoing the shrink End leaves on CardTransform.
        AddDouble(sb, CardTransform, "ScaleX", 0.96, 1, 360);
        AddDouble(sb, CardTransform, "ScaleY", 0.96, 1, 360);
        sb.Begin();
    }

    private void SetRingVisible(bool visible, bool animate)
    {
        // Hiding stops the breathing glow and clears its opacity, so the next visible step starts
        // it afresh.
        if (!visible)
        {
            _glowBreath?.Stop();
            _glowBreath = null;
            SpotlightGlow.Opacity = 0;
            FadeRing(0, 160, animate);
            return;
        }

        FadeRing(1, 220, animate);

        if (!Motion.Enabled)
        {
            SpotlightGlow.Opacity = 0.35;
            return;
        }

        // The breathing glow is started once and reused across steps that all have targets.
        if (_glowBreath == null)
            _glowBreath = Motion.Breathe(SpotlightGlow, from: 0.15, to: 0.55, periodMs: 2400);
    }

    private void FadeRing(double to, int ms, bool animate)
    {
        // The fade starts from the ring's current opacity, so reversing mid-fade does not jump.
        double from = SpotlightRing.Opacity;
        _ringFade?.Stop();
        _ringFade = null;
        if (!animate || !Motion.Enabled)
        {
            SpotlightRing.Opacity = to;
            return;
        }
        var sb = new Storyboard();
        AddDouble(sb, SpotlightRing, "Opacity", from, to, ms);
        sb.Begin();
        _ringFade = sb;
    }

    private void BuildDots()
    {
        // Dots are rebuilt from the filtered steps, one 6x6 circle each.
        StepDots.Children.Clear();
        _dots.Clear();
        for (int i = 0; i < _steps.Count; i++)
        {
            var dot = new Border
            {
                Width = 6,
                Height = 6,
                CornerRadius = new CornerRadius(3),
                Background = (Brush)Application.Current.Resources["TextFillColorTertiaryBrush"],
                VerticalAlignment = VerticalAlignment.Center,
            };
            _dots.Add(dot);
            StepDots.Children.Add(dot);
        }
        // Raw view keeps the dots out of the screen-reader tree; the counter text and the step
        // announcement carry progress.
        AutomationProperties.SetAccessibilityView(StepDots,
            Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
    }

    private void UpdateDots(int activeIndex)
    {
        var on = (Brush)Application.Current.Resources["AccentFillColorDefaultBrush"];
        var off = (Brush)Application.Current.Resources["TextFillColorTertiaryBrush"];
        for (int i = 0; i < _dots.Count; i++)
        {
            bool active = i == activeIndex;
            _dots[i].Background = active ? on : off;
            // The active dot stretches to an 18-pixel pill and the others return to 6.
            double targetWidth = active ? 18 : 6;
            if (Motion.Enabled && _dots[i].Width != targetWidth)
                Motion.AnimateWidth(_dots[i], _dots[i].Width, targetWidth, 240);
            else
                _dots[i].Width = targetWidth;
        }
    }

    private void AnnounceStep(TourStep step)
    {
        try
        {
            var peer = FrameworkElementAutomationPeer.FromElement(TipCard);
            // MostRecent processing lets only the latest step be read when the user moves quickly.
            // Failures are swallowed so an announcement error cannot interrupt the tour.
            peer?.RaiseNotificationEvent(
                Microsoft.UI.Xaml.Automation.Peers.AutomationNotificationKind.Other,
                Microsoft.UI.Xaml.Automation.Peers.AutomationNotificationProcessing.MostRecent,
                $"{step.Title}. {step.Body}",
                "LannetecGuidedTourStep");
        }
        catch
        {
        }
    }

    private static void AddDouble(Storyboard sb, DependencyObject target,
        string property, double from, double to, int ms)
    {
        var anim = new DoubleAnimation
        {
            From = from,
            To = to,
            Duration = new Duration(System.TimeSpan.FromMilliseconds(ms)),
            EasingFunction = new ExponentialEase { EasingMode = EasingMode.EaseOut, Exponent = 6 },
        };
        Storyboard.SetTarget(anim, target);
        Storyboard.SetTargetProperty(anim, property);
        sb.Children.Add(anim);
    }
}
