/*
 * Animates a logo between a wordmark and an icon by setting shape transforms from two 0..1 values:
 * the morph progress and how far the two side dots are blended in. Relayout turns both values into
 * transforms. On its first call it measures the text and builds the shapes through BuildStatics.
 * Two per-frame tweens on CompositionTarget.Rendering drive those values, one for the morph and
 * one for the dots. Changes snap at once until Loaded fires or while Motion.Enabled is false. Once
 * progress settles near 1 with Live set, ApplyLive starts a repeating opacity storyboard, and
 * StopBreath cancels it and lays out again.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Path = Microsoft.UI.Xaml.Shapes.Path;
using Windows.Foundation;

namespace QuataLix.Components;

// Logo morph between the wordmark and the icon. At progress 0 the lowercase word sits between the
// brackets; at 1 only the brackets around the core dot remain. DotCount 3 adds two side dots that
// fade in with the icon; DotCount 1 shows just the core.
public sealed partial class LannetecMorph : UserControl
{
    /// <summary>
    /// Shapes are laid out in a 100-unit box scaled by Size / Unit, so the default Size of 96 gives
    /// a scale of 0.96.
    /// </summary>
    const double Unit = 100;

    /// <summary>
    /// Stroke and foot width are in unit space; the foot width is also added to each bracket's
    /// offset so the feet clear the word or dots.
    /// </summary>
    const double IconBracketTop = 26, IconBracketBot = 74, IconBracketStroke = 7.5, IconBracketFootW = 10.25;
    const double IconLeftInner = 23.75, IconRightInner = 76.25;
    const double IconCoreR = 11;

    /// <summary>
    /// The word gap is this fraction times the font size, about 6.74 units at 42.105.
    /// </summary>
    const double WordBracketHFraction = 1.14, WordGapFraction = 0.16;
    /// <summary>
    /// Side dots sit 17 units either side of the centre with radius 7, so their outer edge reaches
    /// 24.
    /// </summary>
    const double SideR = 7, SideSpread = 17;

    bool _loaded;
    /// <summary>
    /// _progress stays within 0..1 and _dotsAmount blends from the one-dot layout at 0 to the
    /// three-dot layout at 1.
    /// </summary>
    double _progress, _dotsAmount;
    /// <summary>
    /// Each slot holds the Rendering handler it attached, so exactly that handler can be removed.
    /// </summary>
    EventHandler<object>? _renderTween, _dotsTween;
    bool _staticsBuilt;
    /// <summary>
    /// Measured once in BuildStatics and then reused by every Relayout.
    /// </summary>
    double _wordW, _wordH;
    const double WordFontSize = 42.10526315789474;   // 42.105 px at 96dpi, fractional
    Storyboard? _coreBreath;

    /// <summary>
    /// These brushes are shared by the shapes, so changing their colour in place recolours every
    /// shape that uses them; the core brush also fills both side dots.
    /// </summary>
    readonly SolidColorBrush _bracketBrush = new(Colors.White);
    readonly SolidColorBrush _coreBrush = new(Windows.UI.Color.FromArgb(255, 52, 211, 153)); // emerald

    public LannetecMorph()
    {
        InitializeComponent();

        LeftBracket.Stroke = _bracketBrush;
        RightBracket.Stroke = _bracketBrush;
        LeftBracket.StrokeThickness = IconBracketStroke;
        RightBracket.StrokeThickness = IconBracketStroke;
        Core.Fill = _coreBrush;
        DotL.Fill = _coreBrush;
        DotR.Fill = _coreBrush;
        Wordmark.Foreground = _bracketBrush;

        // Snap the dots amount without animating, size the root before laying out, and start the
        // breath last because it depends on the final progress.
        Loaded += (_, _) =>
        {
            _loaded = true; _dotsAmount = DotCount >= 3 ? 1 : 0; UpdateLayoutBox(); Relayout(); ApplyLive();
        };
        // Detaching the handlers keeps frame callbacks off an unloaded control; clearing _loaded
        // makes later changes snap instead of animating.
        Unloaded += (_, _) => { _loaded = false; StopRenderTween(); StopRenderTween(dots: true); StopBreath(); };
    }

    void StartRenderTween(double durationMs, Action<double> onFrame, Action? onDone = null, bool dots = false)
    {
        // Only one tween runs at a time in each slot, the morph's and the dots', so a DotCount
        // change never drops a running morph. A replaced tween is dropped without its onDone ever
        // being invoked.
        StopRenderTween(dots);
        var start = DateTimeOffset.UtcNow;
        EventHandler<object> h = (_, _) =>
        {
            // t is the elapsed fraction of the duration, so 450 ms into a 900 ms tween gives 0.5;
            // the clamp makes the final frame exactly 1.
            var t = Math.Clamp((DateTimeOffset.UtcNow - start).TotalMilliseconds / durationMs, 0, 1);
            onFrame(t);
            // The tween stops before onDone runs, so an onDone that starts a new tween in the same
            // slot is not removed right afterwards.
            if (t >= 1) { StopRenderTween(dots); onDone?.Invoke(); }
        };
        if (dots) _dotsTween = h; else _renderTween = h;
        CompositionTarget.Rendering += h;
    }

    void StopRenderTween(bool dots = false)
    {
        // The ref local selects the field itself, so setting it to null clears the right slot.
        ref var tween = ref dots ? ref _dotsTween : ref _renderTween;
        if (tween != null)
        {
            CompositionTarget.Rendering -= tween;
            tween = null;
        }
    }

    public int DotCount
    {
        get => (int)GetValue(DotCountProperty);
        set => SetValue(DotCountProperty, value);
    }
    public static readonly DependencyProperty DotCountProperty =
        DependencyProperty.Register(nameof(DotCount), typeof(int), typeof(LannetecMorph),
            new PropertyMetadata(1, (d, _) => ((LannetecMorph)d).AnimateDotsAmount()));

    void AnimateDotsAmount()
    {
        // Any count of 3 or more targets the three-dot layout, and any other count targets the
        // single core.
        var target = DotCount >= 3 ? 1.0 : 0.0;
        StopRenderTween(dots: true);
        // The breath pattern depends on DotCount, so it is stopped here and ApplyLive runs as
        // onDone to restart it with the matching pattern.
        StopBreath();
        if (!Motion.Enabled || !_loaded) { _dotsAmount = target; Relayout(); ApplyLive(); return; }
        // Starting from the current blend lets a reversal partway through continue smoothly rather
        // than jump.
        var from = _dotsAmount;
        StartRenderTween(360, t => { _dotsAmount = Lerp(from, target, EaseInOut(t)); Relayout(); },
            ApplyLive, dots: true);
    }

    public double Size
    {
        get => (double)GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }
    public static readonly DependencyProperty SizeProperty =
        DependencyProperty.Register(nameof(Size), typeof(double), typeof(LannetecMorph),
            new PropertyMetadata(96.0, (d, _) => { var m = (LannetecMorph)d; m.UpdateLayoutBox(); m.Relayout(); }));

    void UpdateLayoutBox()
    {
        Root.Width = Size;
        Root.Height = Size;
    }

    public double Progress
    {
        get => _progress;
        // Progress is a plain property and not a dependency property; values are clamped, so 1.3
        // becomes 1.
        set { _progress = Math.Clamp(value, 0, 1); Relayout(); }
    }

    public Windows.UI.Color BracketColor
    {
        get => (Windows.UI.Color)GetValue(BracketColorProperty);
        set => SetValue(BracketColorProperty, value);
    }
    public static readonly DependencyProperty BracketColorProperty =
        DependencyProperty.Register(nameof(BracketColor), typeof(Windows.UI.Color), typeof(LannetecMorph),
            new PropertyMetadata(Colors.White, (d, e) => ((LannetecMorph)d)._bracketBrush.Color = (Windows.UI.Color)e.NewValue));

    public Windows.UI.Color CoreColor
    {
        get => (Windows.UI.Color)GetValue(CoreColorProperty);
        set => SetValue(CoreColorProperty, value);
    }
    public static readonly DependencyProperty CoreColorProperty =
        DependencyProperty.Register(nameof(CoreColor), typeof(Windows.UI.Color), typeof(LannetecMorph),
            new PropertyMetadata(Windows.UI.Color.FromArgb(255, 52, 211, 153),
                (d, e) => ((LannetecMorph)d).TweenCoreColor((Windows.UI.Color)e.NewValue)));

    void TweenCoreColor(Windows.UI.Color to)
    {
        var from = _coreBrush.Color;
        // When the control is not loaded, motion is off, or the colour is unchanged, the colour is
        // set at once.
        if (!Motion.Enabled || !_loaded || from == to) { _coreBrush.Color = to; return; }
        var sb = new Storyboard();
        // The animation has no From, so it runs from the brush's current colour; animating a brush
        // colour is a dependent animation, which WinUI runs only when EnableDependentAnimation is
        // true.
        var anim = new ColorAnimation
        {
            To = to, Duration = new Duration(TimeSpan.FromMilliseconds(280)),
            EnableDependentAnimation = true,
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
        };
        Storyboard.SetTarget(anim, _coreBrush);
        Storyboard.SetTargetProperty(anim, "Color");
        sb.Children.Add(anim);
        sb.Begin();
    }

    public bool Live
    {
        get => (bool)GetValue(LiveProperty);
        set => SetValue(LiveProperty, value);
    }
    public static readonly DependencyProperty LiveProperty =
        DependencyProperty.Register(nameof(Live), typeof(bool), typeof(LannetecMorph),
            new PropertyMetadata(false, (d, _) => ((LannetecMorph)d).ApplyLive()));

    /// <summary>
    /// Cubic ease-in-out: 0.25 maps to 0.0625 and 0.75 maps to 0.9375.
    /// </summary>
    static double EaseInOut(double t) => t < 0.5 ? 4 * t * t * t : 1 - Math.Pow(-2 * t + 2, 3) / 2;
    /// <summary>
    /// Back ease-out starts at 0, overshoots to about 1.05 near t = 0.8, then settles at 1, which
    /// gives the dots a pop.
    /// </summary>
    static double EaseOutBack(double t) =>
        1 + 2.70158 * Math.Pow(t - 1, 3) + 1.70158 * Math.Pow(t - 1, 2);
    static double Lerp(double a, double b, double t) => a + (b - a) * t;
    /// <summary>
    /// Maps p from [a, b] onto 0..1 and clamps outside that range, so Seg(0.35, 0.15, 0.55) is 0.5.
    /// </summary>
    static double Seg(double p, double a, double b) => Math.Clamp((p - a) / (b - a), 0, 1);

    void Relayout()
    {
        var s = Size / Unit;
        RootScale.ScaleX = s;
        RootScale.ScaleY = s;
        RootScale.CenterX = 0;
        RootScale.CenterY = 0;

        BuildStatics();

        var p = _progress;
        var ind = _dotsAmount;

        // The bracket spine offset in the icon state is 11 + 5 + 10.25 = 26.25 with one dot and 24
        // + 5 + 10.25 = 39.25 with three dots.
        var rightInner = Lerp(IconCoreR, SideSpread + SideR, ind) + 5 + IconBracketFootW;
        // The offset in the word state is half the measured width plus the gap plus the foot, so a
        // 200-wide word gives 100 + 6.74 + 10.25 ≈ 116.99.
        var wordInner = _wordW / 2 + WordGapFraction * WordFontSize + IconBracketFootW;
        LeftBracketT.X = -Lerp(wordInner, rightInner, EaseInOut(p));
        RightBracketT.X = Lerp(wordInner, rightInner, EaseInOut(p));

        // The text shrinks to 18% over the first 65% of progress and fades out between 0.15 and
        // 0.55, so it is gone before it gets that small.
        var textScale = Lerp(1.0, 0.18, EaseInOut(Seg(p, 0.0, 0.65)));
        WordmarkT.ScaleX = textScale;
        WordmarkT.ScaleY = textScale;
        Wordmark.Opacity = 1 - EaseInOut(Seg(p, 0.15, 0.55));

        // The dots grow over the last 60% of progress; the guard forces an exact zero scale before
        // 0.4.
        var appearRaw = Seg(p, 0.4, 1.0);
        var appear = appearRaw <= 0 ? 0.0 : EaseOutBack(appearRaw);
        // 0.6363… is 7 / 11, so with three dots the core shrinks from radius 11 to the side-dot
        // radius of 7 while the side dots stay at radius 7.
        var coreScale = Lerp(1.0, 0.6363636363636364, ind);
        var dotScale = 0.6363636363636364;
        var spread = Lerp(0, SideSpread, ind);
        CoreT.ScaleX = appear * coreScale;
        CoreT.ScaleY = appear * coreScale;
        // Opacity reaches full halfway through the growth range, at progress 0.7.
        Core.Opacity = Math.Clamp(appearRaw * 2, 0, 1);
        DotLT.TranslateX = -spread;
        DotLT.ScaleX = appear * dotScale;
        DotLT.ScaleY = appear * dotScale;
        DotRT.TranslateX = spread;
        DotRT.ScaleX = appear * dotScale;
        DotRT.ScaleY = appear * dotScale;
        // Side dots fade with both the dots amount and the growth, so they stay hidden when
        // DotCount is below 3.
        var indOp = ind * Math.Clamp(appearRaw * 2, 0, 1);
        DotL.Opacity = indOp;
        DotR.Opacity = indOp;
    }

    void BuildStatics()
    {
        if (_staticsBuilt) return;

        // The font must be set before Measure so that the measured size matches the rendered text.
        Wordmark.FontSize = WordFontSize;
        Wordmark.FontFamily = new FontFamily("ms-appx:///Fonts/IBMPlexSans-SemiBold.ttf#IBM Plex Sans");
        Wordmark.FontWeight = FontWeights.SemiBold;
        Wordmark.CharacterSpacing = -30;
        // Measuring with infinite space gives the text's natural size, and the Canvas offsets then
        // centre it on the origin.
        Wordmark.Measure(new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
        _wordW = Wordmark.DesiredSize.Width;
        _wordH = Wordmark.DesiredSize.Height;
        Canvas.SetLeft(Wordmark, -_wordW / 2);
        Canvas.SetTop(Wordmark, -_wordH / 2);

        // Brackets span 48 units, from -24 to 24 around the centre.
        var halfH = 24.0;
        BuildBracket(LeftBracket, left: true, halfH);
        BuildBracket(RightBracket, left: false, halfH);

        // A diameter of 22 is twice the core radius; all three circles share this size, and their
        // differences come only from scale and translate.
        const double CoreDia = 22;
        foreach (var el in new[] { Core, DotL, DotR })
        {
            el.Width = CoreDia;
            el.Height = CoreDia;
            Canvas.SetLeft(el, -CoreDia / 2);
            Canvas.SetTop(el, -CoreDia / 2);
        }

        _staticsBuilt = true;
    }

    /// <summary>
    /// Builds an open path of a top foot, a vertical spine and a bottom foot; the spine lies on x =
    /// 0 so the translate X is the spine position, and dir points the feet toward the centre.
    /// </summary>
    void BuildBracket(Path path, bool left, double halfH)
    {
        var footW = IconBracketFootW;
        var dir = left ? 1.0 : -1.0;
        var fig = new PathFigure { IsClosed = false, IsFilled = false, StartPoint = new Point(dir * footW, -halfH) };
        fig.Segments.Add(new LineSegment { Point = new Point(0, -halfH) });
        fig.Segments.Add(new LineSegment { Point = new Point(0, halfH) });
        fig.Segments.Add(new LineSegment { Point = new Point(dir * footW, halfH) });
        var geo = new PathGeometry();
        geo.Figures.Add(fig);
        path.Data = geo;
    }

    // progress 0..1. When it ends at 1 and Live is set, the infinite core breath starts.
    public async Task PlayMorphAsync(double from, double to, int durationMs = 900)
    {
        // The breath is stopped so it does not run during the morph.
        StopBreath();
        // With motion off the morph jumps to the end value, and it starts the breath only when
        // that value is 1.
        if (!Motion.Enabled) { Progress = to; if (Math.Abs(to - 1) < 0.001) ApplyLive(); return; }
        var tcs = new TaskCompletionSource();
        StartRenderTween(durationMs,
            t => Progress = Lerp(from, to, EaseInOut(t)),
            () => { if (Math.Abs(to - 1) < 0.001) ApplyLive(); tcs.TrySetResult(); });
        await tcs.Task;
    }

    void ApplyLive()
    {
        StopBreath();
        // The breath runs only when Live is set, the control is loaded, progress has settled at
        // 0.99 or more, and motion is enabled.
        if (!Live || !_loaded || _progress < 0.99 || !Motion.Enabled) return;
        _coreBreath = new Storyboard();
        if (DotCount >= 3)
        {
            _coreBreath.Children.Add(SequencedDotPulse(DotL, 0));
            _coreBreath.Children.Add(SequencedDotPulse(Core, 200));
            _coreBreath.Children.Add(SequencedDotPulse(DotR, 400));
        }
        else
        {
            // A single core breathes from opacity 1 down to 0.35 and back over 2200 ms, repeating
            // forever.
            var breath = new DoubleAnimationUsingKeyFrames { RepeatBehavior = RepeatBehavior.Forever };
            breath.KeyFrames.Add(new LinearDoubleKeyFrame { KeyTime = KeyTime.FromTimeSpan(TimeSpan.Zero), Value = 1 });
            breath.KeyFrames.Add(new LinearDoubleKeyFrame { KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1100)), Value = 0.35 });
            breath.KeyFrames.Add(new LinearDoubleKeyFrame { KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(2200)), Value = 1 });
            Storyboard.SetTarget(breath, Core);
            Storyboard.SetTargetProperty(breath, "Opacity");
            _coreBreath.Children.Add(breath);
        }
        _coreBreath.Begin();
    }

    /// <summary>
    /// Each pulse dips to 0.3 at 300 ms, recovers by 600 ms and holds until 1200 ms; starting the
    /// three pulses at 0, 200 and 400 ms makes a left-to-right wave.
    /// </summary>
    static DoubleAnimationUsingKeyFrames SequencedDotPulse(UIElement dot, int beginMs)
    {
        var pulse = new DoubleAnimationUsingKeyFrames { RepeatBehavior = RepeatBehavior.Forever, BeginTime = TimeSpan.FromMilliseconds(beginMs) };
        pulse.KeyFrames.Add(new LinearDoubleKeyFrame { KeyTime = KeyTime.FromTimeSpan(TimeSpan.Zero), Value = 1 });
        pulse.KeyFrames.Add(new LinearDoubleKeyFrame { KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(300)), Value = 0.3 });
        pulse.KeyFrames.Add(new LinearDoubleKeyFrame { KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(600)), Value = 1 });
        pulse.KeyFrames.Add(new LinearDoubleKeyFrame { KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1200)), Value = 1 });
        Storyboard.SetTarget(pulse, dot);
        Storyboard.SetTargetProperty(pulse, "Opacity");
        return pulse;
    }

    void StopBreath()
    {
        // Stopping the storyboard drops its animated opacity, and the Relayout below reapplies the
        // settled values.
        _coreBreath?.Stop();
        _coreBreath = null;
        // Restore the settled icon state once the breath has stopped.
        if (_progress >= 0.99 && _loaded) Relayout();
    }
}
