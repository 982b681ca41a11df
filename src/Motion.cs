using System;
using System.Diagnostics;
using System.Numerics;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.UI.ViewManagement;
using Microsoft.UI.Windowing;
using Windows.Foundation;
using Windows.Graphics;
using Windows.UI;

namespace QuataLix;

// Fluent motion vocabulary. The key habit: RETARGETABLE transitions.
//  - XAML discrete state (fade show/hide, icon swap, disclose) → Storyboard, interruptible
//    because the property value simply changes mid-flight.
//  - Anything retargeted repeatedly (size changes, pointer hover/press) → Composition
//    animations, which interrupt from the actual current animated value instead of snapping back.
// Every effect honours the system animation setting, read once at startup.
internal static class Motion
{
	public static bool Enabled { get; } = ReadSystemAnimationsEnabled();

	private static bool ReadSystemAnimationsEnabled()
	{
		// If the setting can't be read, animations stay on; the value never changes for the life
		// of the process.
		try { return new UISettings().AnimationsEnabled; }
		catch { return true; }
	}

	// Deceleration-only (ExponentialEase EaseOut ~ cubic-bezier(0.16,1,0.3,1), Expo.easeOut):
	// settles smoothly with no overshoot or bounce — the stock Fluent/WinUI entrance.
	private static EasingFunctionBase EnterEase => new ExponentialEase
	{
		EasingMode = EasingMode.EaseOut,
		Exponent = 6,
	};

	// Accelerate, for exits.
	private static EasingFunctionBase ExitEase => new CubicEase { EasingMode = EasingMode.EaseIn };
	// ~cubic-bezier(0.25,1,0.5,1) — for state changes (fades, icon swaps).
	private static EasingFunctionBase StateEase => new CubicEase { EasingMode = EasingMode.EaseOut };

	// ----- in-flow panels & controls ------------------------------------------------------

	/// <summary>Fade + small settle into place, for an in-flow panel entering.
	/// The caller must have already set the branch visible.</summary>
	public static void EnterPanel(FrameworkElement panel)
	{
		if (!Enabled) { panel.Opacity = 1; return; }
		panel.Opacity = 0;

		var transform = EnsureCompositeTransform(panel);
		// Offset is set before Begin so the first rendered frame already matches the animation's
		// start.
		transform.TranslateY = 16;

		var sb = new Storyboard();
		AddDouble(sb, panel, "Opacity", 0, 1, 300, StateEase);
		AddDouble(sb, transform, "TranslateY", 16, 0, 420, EnterEase);
		sb.Begin();
	}

	/// <summary>When true, reveal helpers skip their entrance animation — the screen is being
	/// restored from a cached snapshot, not entered fresh. Entrances would otherwise re-play
	/// every time you navigate back.</summary>
	public static bool SuppressEntrances { get; set; }

	/// <summary>A floating, self-contained element (tooltip, flyout, pill): scale up slightly +
	/// fade in. The from-values are set explicitly each time, so repeated appearances never
	/// compound with a previous tween. Skipped when a cached screen is being restored
	/// (SuppressEntrances).</summary>
	public static void PopIn(FrameworkElement element, int delayMs = 0, double fromScale = .94)
	{
		if (!Enabled || SuppressEntrances) { element.Opacity = 1; return; }
		element.Opacity = 0;
		// Centre origin makes the scale grow from the middle rather than the top-left corner.
		element.RenderTransformOrigin = new Point(.5, .5);

		var transform = EnsureCompositeTransform(element);
		transform.ScaleX = fromScale;
		transform.ScaleY = fromScale;
		transform.TranslateY = 10;

		// BeginTime delays the whole storyboard; opacity is already 0 during the delay, so the
		// element stays hidden until it starts.
		var sb = new Storyboard { BeginTime = TimeSpan.FromMilliseconds(delayMs) };
		AddDouble(sb, element, "Opacity", 0, 1, 260, StateEase);
		AddDouble(sb, transform, "ScaleX", fromScale, 1, 380, EnterEase);
		AddDouble(sb, transform, "ScaleY", fromScale, 1, 380, EnterEase);
		AddDouble(sb, transform, "TranslateY", 10, 0, 380, EnterEase);
		sb.Begin();
	}

	/// <summary>A card/bubble lifting into place under its surface: fade up with no scale, so it
	/// doesn't look like a layout resize. Skipped when a cached screen is being restored
	/// (SuppressEntrances).</summary>
	public static void FadeRise(FrameworkElement element, int delayMs = 0)
	{
		if (!Enabled || SuppressEntrances) { element.Opacity = 1; return; }
		element.Opacity = 0;
		var transform = EnsureCompositeTransform(element);
		transform.TranslateY = 14;

		var sb = new Storyboard { BeginTime = TimeSpan.FromMilliseconds(delayMs) };
		AddDouble(sb, element, "Opacity", 0, 1, 280, StateEase);
		AddDouble(sb, transform, "TranslateY", 14, 0, 400, EnterEase);
		sb.Begin();
	}

	/// <summary>Sequential reveal: every visible child of <paramref name="panel"/>
	/// fades + rises on its own staggered timer (delayMs, delayMs+step, delayMs+2*step, ...).</summary>
	public static void StaggerChildren(Panel panel, int baseDelayMs = 0, int stepMs = 70)
	{
		// With animations off the children are left untouched; their opacity is not reset here.
		if (!Enabled) return;
		int index = 0;
		foreach (var child in panel.Children)
		{
			// index advances only for visible children, so collapsed children leave no gap: the
			// third visible child starts at baseDelayMs + 2 × stepMs, e.g. 140 ms with the
			// defaults.
			if (child is FrameworkElement el && el.Visibility == Visibility.Visible)
				FadeRise(el, baseDelayMs + stepMs * index++);
		}
	}

	public static void FadeIn(FrameworkElement element, int ms = 260, int delayMs = 0)
	{
		if (!Enabled) { element.Opacity = 1; return; }
		element.Opacity = 0;
		var sb = new Storyboard { BeginTime = TimeSpan.FromMilliseconds(delayMs) };
		AddDouble(sb, element, "Opacity", 0, 1, ms, StateEase);
		sb.Begin();
	}

	/// <summary>Makes the element visible, then fades + rises it 10px into place. When it was
	/// already visible it only resets opacity, so a panel updating an existing message doesn't
	/// re-animate on every refresh. Skipped when a cached screen is being restored
	/// (SuppressEntrances).</summary>
	public static void RevealPanel(FrameworkElement element)
	{
		// Snapshot BEFORE flipping visibility — captures whether this is a first appearance vs an
		// update to an already-visible panel (which deliberately doesn't re-animate).
		bool wasVisible = element.Visibility == Visibility.Visible;
		element.Visibility = Visibility.Visible;
		// An update to an already-visible panel only forces opacity to 1, cancelling any leftover
		// fade.
		if (!Enabled || wasVisible || SuppressEntrances) { element.Opacity = 1; return; }
		element.Opacity = 0;
		var transform = EnsureCompositeTransform(element);
		transform.TranslateY = 10;

		var sb = new Storyboard();
		AddDouble(sb, element, "Opacity", 0, 1, 260, StateEase);
		AddDouble(sb, transform, "TranslateY", 10, 0, 360, EnterEase);
		sb.Begin();
	}

	public static void FadeOut(FrameworkElement element, int ms = 200)
	{
		// With animations off nothing changes, so the element keeps its current opacity.
		if (!Enabled) return;
		var sb = new Storyboard();
		// Starts from the element's current opacity, so it never pops.
		AddDouble(sb, element, "Opacity", element.Opacity, 0, ms, ExitEase);
		// The finished storyboard lets go of the property and leaves the 0 as a local value, which
		// a later local opacity (RevealPanel) can replace.
		sb.Completed += (_, _) => { sb.Stop(); element.Opacity = 0; };
		sb.Begin();
	}

	/// <summary>FadeOut, then collapse Visibility once invisible.</summary>
	public static void FadeOutCollapse(FrameworkElement element, int ms = 200)
	{
		// Collapsing directly keeps the end state the same as the animated path.
		if (!Enabled) { element.Visibility = Visibility.Collapsed; return; }
		var sb = new Storyboard();
		AddDouble(sb, element, "Opacity", element.Opacity, 0, ms, ExitEase);
		sb.Completed += (_, _) =>
		{
			element.Visibility = Visibility.Collapsed;
			// Stopped and reset so the NEXT fade-in or a plain show starts from the element's own
			// value and never inherits a held 0 from this exit.
			sb.Stop();
			element.Opacity = 1;
		};
		sb.Begin();
	}

	/// <summary>Overlay exit: scale/translate down + fade. The caller passes the actual Visibility
	/// flip as the completion callback so the overlay disappears only after the animation ends.</summary>
	public static void PopOut(FrameworkElement element, int ms = 200, Action? onComplete = null)
	{
		// onComplete still runs when animations are off, so the caller's Visibility flip always
		// happens.
		if (!Enabled) { onComplete?.Invoke(); return; }
		element.RenderTransformOrigin = new Point(.5, .5);
		var transform = EnsureCompositeTransform(element);

		var sb = new Storyboard();
		AddDouble(sb, element, "Opacity", element.Opacity, 0, ms, ExitEase);
		// Scale always starts from 1, so a PopOut during an unfinished PopIn jumps to full size
		// before shrinking.
		AddDouble(sb, transform, "ScaleX", 1, .92, ms, ExitEase);
		AddDouble(sb, transform, "ScaleY", 1, .92, ms, ExitEase);
		AddDouble(sb, transform, "TranslateY", 0, 6, ms, ExitEase);
		sb.Completed += (_, _) => onComplete?.Invoke();
		sb.Begin();
	}

	/// <summary>Hover-grow + press-pop, both springs, both interrupting mid-flight (Composition,
	/// not Storyboard — see the class comment).</summary>
	/// <param name="hoverScale">Resting hover-grow (default 1.04). For larger buttons pass a lower
	/// value (e.g. 1.008).</param>
	/// <param name="pressScale">Scale while pressed (default 0.96 — a little "pop"). Pass a number
	/// closer to 1.0 for a subtler press down.</param>
	public static void AttachInteractiveScale(UIElement element, float hoverScale = 1.04f, float pressScale = .96f)
	{
		void UpdateCenterPoint(object _, SizeChangedEventArgs __)
			=> TrySetCenterPoint(element, element as FrameworkElement);
		void Animate(float scale)
		{
			// Re-checks the centre on every trigger, because the size may have changed or a
			// transform may have been cleared since the last one.
			if (element is FrameworkElement fe && !TrySetCenterPoint(element, fe)) return;
			var compositor = Microsoft.UI.Xaml.Media.CompositionTarget.GetCompositorForCurrentThread();
			var animation = compositor.CreateSpringVector3Animation();
			animation.Target = "Scale";
			animation.FinalValue = new System.Numerics.Vector3(scale, scale, 1);
			// A subtle spring finish (0.7): a hint of life without a bouncy overshoot.
			animation.DampingRatio = 0.7f;
			// A short period keeps the spring quick, so repeated enter/press/release retargets
			// feel immediate.
			animation.Period = TimeSpan.FromMilliseconds(45);
			try { element.StartAnimation(animation); }
			catch (UnauthorizedAccessException) { } // element already has a manual RenderTransform
		}

		// Local functions are declared above this check, so nothing is hooked when animations are
		// off.
		if (!Enabled) return;

		// Keeps the CenterPoint at the middle when the element is resized after attaching.
		if (element is FrameworkElement f) f.SizeChanged += UpdateCenterPoint;
		element.PointerEntered += (_, _) => Animate(hoverScale);
		element.PointerExited += (_, _) => Animate(1f);
		// handledEventsToo is true so press, release and cancel are still seen when a Button or
		// other control marks the pointer event as handled; plain += handlers would miss them.
		element.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler((_, _) => Animate(pressScale)), true);
		element.AddHandler(UIElement.PointerReleasedEvent, new PointerEventHandler((_, _) => Animate(hoverScale)), true);
		element.AddHandler(UIElement.PointerCanceledEvent, new PointerEventHandler((_, _) => Animate(1f)), true);
	}

	/// <summary>Glide the element (and its whole visual subtree, via Offset) whenever its layout
	/// position changes AFTER first layout, instead of snapping. Implicit animations attach after
	/// first layout, so this doesn't apply to the initial mount.</summary>
	public static void AttachSmoothLayoutShift(FrameworkElement element, int ms = 250)
	{
		if (!Enabled) return;
		// Already laid out: attach immediately.
		if (element.ActualWidth > 0) { AttachOffsetGlide(element, ms); return; }
		// Not laid out yet: hook the first real SizeChanged, then attach on the next dispatcher
		// tick at low priority, after that layout pass settles.
		SizeChangedEventHandler? once = null;
		// Runs only for the first SizeChanged with a positive width; zero-width passes leave the
		// handler in place.
		once = (_, e) =>
		{
			if (e.NewSize.Width <= 0) return;
			// Unsubscribes itself before queuing, so the glide is attached once, not on every
			// later resize.
			element.SizeChanged -= once;
			// Low priority lets the current layout pass finish first, so the first placement isn't
			// tweened from the origin.
			element.DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () => AttachOffsetGlide(element, ms));
		};
		element.SizeChanged += once;
	}

	private static void AttachOffsetGlide(UIElement element, int ms)
	{
		var visual = ElementCompositionPreview.GetElementVisual(element);
		var compositor = visual.Compositor;
		var offsetAnimation = compositor.CreateVector3KeyFrameAnimation();
		offsetAnimation.Target = "Offset";
		// "this.FinalValue" makes each layout move animate from the visual's current offset to the
		// new one, so a move during a glide retargets smoothly.
		offsetAnimation.InsertExpressionKeyFrame(
			1f, "this.FinalValue",
			compositor.CreateCubicBezierEasingFunction(new Vector2(.25f, 1), new Vector2(.5f, 1)));
		offsetAnimation.Duration = TimeSpan.FromMilliseconds(ms);
		var implicitAnimations = compositor.CreateImplicitAnimationCollection();
		implicitAnimations["Offset"] = offsetAnimation;
		// Replaces any existing implicit collection, so ResumeLayoutShift can call this again
		// without stacking animations.
		visual.ImplicitAnimations = implicitAnimations;
	}

	/// <summary>Hold back the glide while content swaps — without this the implicit Offset
	/// animation tweens the element from its old position on every content change.</summary>
	public static void SuspendLayoutShift(UIElement element)
	{
		if (!Enabled) return;
		var visual = ElementCompositionPreview.GetElementVisual(element);
		// Clearing leaves an empty collection; ResumeLayoutShift builds a fresh one.
		if (visual.ImplicitAnimations is not null) visual.ImplicitAnimations.Clear();
	}

	public static void ResumeLayoutShift(FrameworkElement element, int ms = 250)
	{
		// An element with no width yet is left without a glide; AttachSmoothLayoutShift handles
		// that first-layout case.
		if (!Enabled || element.ActualWidth <= 0) return;
		AttachOffsetGlide(element, ms);
	}

	/// <summary>Quick up-then-settle scale ping — reads as "look at this again".</summary>
	public static void Pulse(UIElement element, float peak = 1.05f)
	{
		if (!Enabled) return;
		if (element is FrameworkElement frameworkElement && !TrySetCenterPoint(element, frameworkElement))
			return;
		var compositor = Microsoft.UI.Xaml.Media.CompositionTarget.GetCompositorForCurrentThread();
		var animation = compositor.CreateVector3KeyFrameAnimation();
		animation.Target = "Scale";
		var ease = compositor.CreateCubicBezierEasingFunction(new Vector2(.25f, 1), new Vector2(.5f, 1));
		// The peak lands at 0.4 × 320 = 128 ms; the remaining 192 ms settle back to 1.
		animation.InsertKeyFrame(.4f, new Vector3(peak, peak, 1), ease);
		animation.InsertKeyFrame(1f, Vector3.One, ease);
		animation.Duration = TimeSpan.FromMilliseconds(320);
		// A failed start is swallowed, leaving the element at its current scale.
		try { element.StartAnimation(animation); }
		catch (UnauthorizedAccessException) { } // element already has an animation/transform source
	}

	/// <summary>A one-shot scale pop (0 → 1.5 → 1), followed — if the element is still visible —
	/// by a repeating soft grow-and-settle loop (1 → 1.25 → 1) every <paramref name="pulsePeriodMs"/>.
	/// Returns the loop so the caller can stop it.</summary>
	public static Storyboard? BadgeAttention(FrameworkElement element, int pulsePeriodMs = 2200)
	{
		if (!Enabled) return null;

		element.RenderTransformOrigin = new Point(.5, .5);
		var transform = EnsureCompositeTransform(element);
		var sb = new Storyboard();
		// The loop is created here but started only from sb.Completed, so the returned Storyboard
		// is not yet running when the caller receives it.
		var pulse = new Storyboard { RepeatBehavior = RepeatBehavior.Forever };
		foreach (var prop in new[] { "ScaleX", "ScaleY" })
		{
			var scaleAnimation = new DoubleAnimationUsingKeyFrames();
			// Starts at 0 regardless of the current scale, so every call replays the full pop from
			// nothing.
			scaleAnimation.KeyFrames.Add(new DiscreteDoubleKeyFrame { KeyTime = TimeSpan.Zero, Value = 0 });
			scaleAnimation.KeyFrames.Add(new EasingDoubleKeyFrame { KeyTime = TimeSpan.FromMilliseconds(320), Value = 1.5, EasingFunction = StateEase });
			scaleAnimation.KeyFrames.Add(new EasingDoubleKeyFrame { KeyTime = TimeSpan.FromMilliseconds(550), Value = 1, EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut } });
			Storyboard.SetTarget(scaleAnimation, transform);
			Storyboard.SetTargetProperty(scaleAnimation, prop);
			sb.Children.Add(scaleAnimation);

			// The loop peaks 450ms into each period, then settles.
			var backAnimation = new DoubleAnimationUsingKeyFrames { Duration = new Duration(TimeSpan.FromMilliseconds(pulsePeriodMs)) };
			backAnimation.KeyFrames.Add(new DiscreteDoubleKeyFrame { KeyTime = TimeSpan.Zero, Value = 1 });
			backAnimation.KeyFrames.Add(new EasingDoubleKeyFrame { KeyTime = TimeSpan.FromMilliseconds(450), Value = 1.25, EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } });
			backAnimation.KeyFrames.Add(new EasingDoubleKeyFrame { KeyTime = TimeSpan.FromMilliseconds(900), Value = 1, EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } });
			Storyboard.SetTarget(backAnimation, transform);
			Storyboard.SetTargetProperty(backAnimation, prop);
			pulse.Children.Add(backAnimation);
		}
		sb.Completed += (_, _) =>
		{
			// If the element was hidden during the pop, the loop never starts; the caller still
			// holds it and may Begin or Stop it.
			if (element.Visibility == Visibility.Visible) pulse.Begin();
		};
		sb.Begin();

		return pulse;
	}

	/// <summary>Looping soft opacity breath between two values. Easing the breath rather than
	/// flashing keeps it feeling alive without competing for attention.</summary>
	public static Storyboard? Breathe(FrameworkElement element, double from = .15, double to = .85, int periodMs = 1800)
	{
		if (!Enabled) return null;
		var animation = new DoubleAnimationUsingKeyFrames { Duration = new Duration(TimeSpan.FromMilliseconds(periodMs)) };
		// The discrete keyframe at 0 snaps to from at every repeat, so the loop restarts cleanly
		// even if opacity had been changed elsewhere.
		animation.KeyFrames.Add(new DiscreteDoubleKeyFrame { KeyTime = TimeSpan.Zero, Value = from });
		animation.KeyFrames.Add(new EasingDoubleKeyFrame
		{
			KeyTime = TimeSpan.FromMilliseconds(periodMs / 2), Value = to,
			EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
		});
		animation.KeyFrames.Add(new EasingDoubleKeyFrame
		{
			KeyTime = TimeSpan.FromMilliseconds(periodMs), Value = from,
			EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
		});
		Storyboard.SetTarget(animation, element);
		Storyboard.SetTargetProperty(animation, "Opacity");
		var sb = new Storyboard { RepeatBehavior = RepeatBehavior.Forever };
		sb.Children.Add(animation);
		sb.Begin();
		return sb;
	}

	/// <summary>Crossfades a Border's Background colour via a dependent ColorAnimation, starting
	/// from the current colour. The Border needs a SolidColorBrush Background for this to have a
	/// colour to animate from; otherwise the colour is simply set.</summary>
	public static void AnimateBackgroundColor(Border target, Windows.UI.Color to, int ms = 260)
	{
		// A missing or non-solid brush, or one already at the target colour, is replaced with a
		// new solid brush immediately.
		if (!Enabled || target.Background is not SolidColorBrush { Color: var from } || from == to)
		{
			target.Background = new SolidColorBrush(to);
			return;
		}
		// Clone-on-first-write: animate a fresh brush, never a possibly shared one.
		var clone = new SolidColorBrush(from);
		// Swapping in the clone before starting means the animation targets only this Border's
		// brush.
		target.Background = clone;
		var animation = new ColorAnimation
		{
			To = to,
			Duration = new Duration(TimeSpan.FromMilliseconds(ms)),
			EnableDependentAnimation = true,
			EasingFunction = StateEase,
		};
		Storyboard.SetTarget(animation, clone);
		Storyboard.SetTargetProperty(animation, "Color");
		var sb = new Storyboard();
		sb.Children.Add(animation);
		sb.Begin();
	}

	/// <summary><see cref="AnimateBackgroundColor"/>'s BorderBrush twin.</summary>
	public static void AnimateBorderColor(Border target, Windows.UI.Color to, int ms = 260)
	{
		if (!Enabled || target.BorderBrush is not SolidColorBrush { Color: var from } || from == to)
		{
			target.BorderBrush = new SolidColorBrush(to);
			return;
		}
		// Clone-on-first-write: animate a fresh brush, never a possibly shared one.
		var clone = new SolidColorBrush(from);
		target.BorderBrush = clone;
		var animation = new ColorAnimation
		{
			To = to,
			Duration = new Duration(TimeSpan.FromMilliseconds(ms)),
			EnableDependentAnimation = true,
			EasingFunction = StateEase,
		};
		Storyboard.SetTarget(animation, clone);
		Storyboard.SetTargetProperty(animation, "Color");
		var sb = new Storyboard();
		sb.Children.Add(animation);
		sb.Begin();
	}

	/// <summary>Fade the content out, swap it at fully-transparent, fade back in — the classic
	/// Fluent content-switch.</summary>
	public static void CrossFade(FrameworkElement element, Action swapWhileHidden, int outMs = 120, int inMs = 200)
	{
		if (!Enabled) { swapWhileHidden(); return; }
		// Retarget-safe fade-out (see FadeOut): starts from the current opacity.
		var sb = new Storyboard();
		AddDouble(sb, element, "Opacity", element.Opacity, 0, outMs, ExitEase);
		sb.Completed += (_, _) =>
		{
			// The swap runs only after opacity reaches 0; the fade-in then always starts from 0,
			// not from the pre-swap value.
			swapWhileHidden();
			var fadeIn = new Storyboard();
			AddDouble(fadeIn, element, "Opacity", 0, 1, inMs, StateEase);
			fadeIn.Begin();
		};
		sb.Begin();
	}

	/// <summary>Swaps a FontIcon's glyph with a quick fade + quarter-turn out, then fade + turn
	/// back in with the new glyph.</summary>
	public static void SwapIcon(FontIcon icon, string newGlyph)
	{
		if (!Enabled || icon.Glyph == newGlyph) { icon.Glyph = newGlyph; return; }
		icon.RenderTransformOrigin = new Point(.5, .5);
		// Any other RenderTransform on the icon, including a CompositeTransform, is replaced by a
		// RotateTransform.
		if (icon.RenderTransform is not RotateTransform rotate)
		{
			rotate = new RotateTransform();
			icon.RenderTransform = rotate;
		}

		var sb = new Storyboard();
		// Fade-out starts from 1, not the current opacity, so a second swap during the first jumps
		// back to full opacity.
		AddDouble(sb, icon, "Opacity", 1, 0, 90, ExitEase);
		AddDouble(sb, rotate, "Angle", 0, 90, 90, ExitEase);
		sb.Completed += (_, _) =>
		{
			icon.Glyph = newGlyph;
			var swapIn = new Storyboard();
			AddDouble(swapIn, icon, "Opacity", 0, 1, 140, StateEase);
			// Enters from -90 rather than continuing past 90, so the new glyph appears to turn
			// into place from the other side.
			AddDouble(swapIn, rotate, "Angle", -90, 0, 160, EnterEase);
			swapIn.Begin();
		};
		sb.Begin();
	}

	// ----- window / geometry ---------------------------------------------------------------

	/// <summary>Per-frame geometry tween (X/Y/W/H together). Position can't be a transform on a
	/// native window, so this drives the AppWindow directly on every CompositionTarget.Rendering
	/// frame for <paramref name="durationMs"/>.</summary>
	public static void AnimateWindowGeometry(AppWindow appWindow, int targetX, int targetY, int targetW, int targetH,
		int durationMs = 300, Action? onComplete = null)
	{
		void Finish()
		{
			try { appWindow.MoveAndResize(new RectInt32(targetX, targetY, targetW, targetH)); } catch { } // window being closed
		}

		// With animations off the window jumps straight to the target, and onComplete still runs
		// synchronously so callers see the same sequence.
		if (!Enabled) { Finish(); onComplete?.Invoke(); return; }

		var startX = appWindow.Position.X;
		var startY = appWindow.Position.Y;
		var startW = appWindow.Size.Width;
		var startH = appWindow.Size.Height;
		var sw = Stopwatch.StartNew();
		EventHandler<object>? onRendering = null;
		onRendering = (_, _) =>
		{
			// Exponential ease-out progress (1 - 2^(-6t)); the final frame lands exactly on the target.
			double tickProgress = Math.Min(1, sw.Elapsed.TotalMilliseconds / durationMs);
			// Below t = 1 the curve never quite reaches 1 (t = 0.5 gives 1 - 2^-3 = 0.875; t just
			// under 1 gives about 0.984), so the last tick forces k to 1.
			double k = tickProgress >= 1 ? 1 : 1 - Math.Pow(2, -6 * tickProgress);
			// Casting to int truncates toward zero, so intermediate frames can sit up to a pixel
			// short of the exact interpolated value.
			int newX = (int)(startX + (targetX - startX) * k);
			int newY = (int)(startY + (targetY - startY) * k);
			int newW = (int)(startW + (targetW - startW) * k);
			int newH = (int)(startH + (targetH - startH) * k);
			try { appWindow.MoveAndResize(new RectInt32(newX, newY, newW, newH)); } catch { } // window being closed

			if (tickProgress >= 1)
			{
				// Unhooked before Finish and onComplete, so this handler can never run again after
				// completion, even if the callback starts a new tween.
				Microsoft.UI.Xaml.Media.CompositionTarget.Rendering -= onRendering;
				// Finish repeats the exact target rectangle; the try/catch around each
				// MoveAndResize keeps a closing window from throwing out of the render loop.
				Finish();
				onComplete?.Invoke();
			}
		};
		Microsoft.UI.Xaml.Media.CompositionTarget.Rendering += onRendering;
	}

	/// <summary>Rubber-band settle — overshoots the target width past `to` (by `overshootPx`, signed
	/// toward the growth direction) and eases back once, using a two-keyframe Width animation.</summary>
	public static Storyboard? AnimateWidthRubberBand(FrameworkElement element, double from, double to,
		double overshootPx, int ms = 380, Action? onComplete = null)
	{
		if (!Enabled) { element.Width = to; onComplete?.Invoke(); return null; }
		element.Width = from;
		// Example: from 100 to 200 with overshootPx 12 gives 212 at 0.62 × 380 ≈ 236 ms, then
		// settles to 200 at 380 ms. When from equals to, Math.Sign is 0 and there is no overshoot.
		double overshootTarget = to + Math.Sign(to - from) * overshootPx;
		// Width is a layout property, so the animation only runs when marked dependent.
		var anim = new DoubleAnimationUsingKeyFrames { EnableDependentAnimation = true };
		anim.KeyFrames.Add(new EasingDoubleKeyFrame
		{
			KeyTime = TimeSpan.FromMilliseconds(ms * .62),
			Value = overshootTarget,
			EasingFunction = new ExponentialEase { EasingMode = EasingMode.EaseOut, Exponent = 5 },
		});
		anim.KeyFrames.Add(new EasingDoubleKeyFrame
		{
			KeyTime = TimeSpan.FromMilliseconds(ms),
			Value = to,
			EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
		});
		Storyboard.SetTarget(anim, element);
		Storyboard.SetTargetProperty(anim, "Width");
		var sb = new Storyboard();
		sb.Children.Add(anim);
		if (onComplete != null) sb.Completed += (_, _) => onComplete();
		sb.Begin();
		return sb;
	}

	/// <summary>Animates the card's Width and the content's Height together; when the height
	/// animation completes, both are released back to automatic sizing.</summary>
	public static void DiscloseCard(FrameworkElement card, double toCardWidth,
		FrameworkElement content, double fromContentHeight, double toContentHeight,
		int ms, Action? onContentSettled = null)
	{
		// Starts from the card's current rendered width, so a disclose triggered mid-animation
		// continues from where the card is.
		var widthAnimation = AnimateWidth(card, card.ActualWidth, toCardWidth, ms);
		// Only the height completion releases the sizes; both animations use the same ms, so the
		// width is finished by then too.
		AnimateHeight(content, fromContentHeight, toContentHeight, ms, () =>
		{
			// Content height is released before the callback, but the card width stays pinned at
			// toCardWidth until after it returns. The width storyboard is stopped so that it no
			// longer holds the width over the automatic one.
			content.Height = double.NaN;
			onContentSettled?.Invoke();
			widthAnimation?.Stop();
			card.Width = double.NaN;
		});
	}

	public static void AnimateHeight(FrameworkElement element, double from, double to, int ms = 200, Action? onComplete = null)
	{
		if (!Enabled) { element.Height = to; onComplete?.Invoke(); return; }
		// Setting the start value first avoids a one-frame flash at the old layout height before
		// the animation applies.
		element.Height = from;
		var anim = new DoubleAnimation { From = from, To = to, Duration = new Duration(TimeSpan.FromMilliseconds(ms)), EasingFunction = StateEase, EnableDependentAnimation = true };
		Storyboard.SetTarget(anim, element);
		Storyboard.SetTargetProperty(anim, "Height");
		var sb = new Storyboard();
		sb.Children.Add(anim);
		// Stopped before the callback, so the height the callback sets (or clears) is not held
		// over by the finished animation.
		if (onComplete != null) sb.Completed += (_, _) => { sb.Stop(); onComplete(); };
		sb.Begin();
	}

	public static Storyboard? AnimateWidth(FrameworkElement element, double from, double to, int ms = 200, Action? onComplete = null)
	{
		// Returns null when disabled, so callers must null-check before stopping the storyboard.
		if (!Enabled) { element.Width = to; onComplete?.Invoke(); return null; }
		element.Width = from;
		var anim = new DoubleAnimation { From = from, To = to, Duration = new Duration(TimeSpan.FromMilliseconds(ms)), EasingFunction = StateEase, EnableDependentAnimation = true };
		Storyboard.SetTarget(anim, element);
		Storyboard.SetTargetProperty(anim, "Width");
		var sb = new Storyboard();
		sb.Children.Add(anim);
		if (onComplete != null) sb.Completed += (_, _) => onComplete();
		sb.Begin();
		return sb;
	}

	public static void RotateTo(RotateTransform transform, double toAngle, int ms = 180)
	{
		if (!Enabled) { transform.Angle = toAngle; return; }
		var sb = new Storyboard();
		// Starts from the current angle, so a rotation during another rotation continues without a
		// jump.
		AddDouble(sb, transform, "Angle", transform.Angle, toAngle, ms, StateEase);
		sb.Begin();
	}

	private static CompositeTransform EnsureCompositeTransform(UIElement element)
	{
		// Reuses an existing CompositeTransform; any other RenderTransform is replaced.
		if (element.RenderTransform is CompositeTransform existing) return existing;
		var composite = new CompositeTransform();
		element.RenderTransform = composite;
		return composite;
	}

	/// <summary>Sets the Composition CenterPoint to the element's centre so scale animations grow
	/// from the middle. Returns false when the element has no size yet or carries a RenderTransform.
	/// An identity CompositeTransform is cleared so a later call can set the CenterPoint.</summary>
	private static bool TrySetCenterPoint(UIElement element, FrameworkElement? fe)
	{
		// With no measured size there is no centre to compute, so callers skip their animation
		// rather than scaling from the top-left corner.
		if (fe is null || fe.ActualWidth <= 0 || fe.ActualHeight <= 0) return false;
		if (element.RenderTransform is CompositeTransform composite)
		{
			// A non-identity transform is in use elsewhere and must not be replaced.
			if (composite.TranslateX != 0 || composite.TranslateY != 0 || composite.ScaleX != 1 ||
				composite.ScaleY != 1 || composite.Rotation != 0)
				return false;
			// An identity CompositeTransform (typically left behind by a Storyboard helper such as
			// PopIn) is removed, but this call still returns false, so the current hover or pulse
			// is skipped. The next call finds no RenderTransform and can set CenterPoint.
			element.RenderTransform = null;
			return false;
		}
		// Any other RenderTransform means the element is driven from XAML transforms, so the
		// Composition scale is not started on top of it.
		if (element.RenderTransform is not null) return false;
		try
		{
			element.CenterPoint = new Vector3((float)fe.ActualWidth / 2, (float)fe.ActualHeight / 2, 0);
			return true;
		}
		catch (UnauthorizedAccessException) { return false; } // element already has a manual RenderTransform
	}

	/// <summary>
	/// The from value is always explicit, so the animation never depends on whatever value a
	/// previous storyboard left behind.
	/// </summary>
	private static void AddDouble(Storyboard sb, DependencyObject target, string property, double from, double to, int ms, EasingFunctionBase? ease)
	{
		var anim = new DoubleAnimation
		{
			From = from,
			To = to,
			Duration = new Duration(TimeSpan.FromMilliseconds(ms)),
			EasingFunction = ease,
		};
		Storyboard.SetTarget(anim, target);
		Storyboard.SetTargetProperty(anim, property);
		sb.Children.Add(anim);
	}
}
