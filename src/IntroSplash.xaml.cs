using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Animation;
using QuataLix.Components;

namespace QuataLix;

/// <summary>
/// The splash laid over the window at start: the logo fades and grows in, a status line can be
/// shown under it, and <see cref="AnimationCompleted"/> is raised once that short intro has played.
/// </summary>
public sealed partial class IntroSplash : UserControl
{
    private const int IntroMs = 900;
    private const int FadeOutMs = 250;
    private bool _started;

    /// <summary>Raised once, when the intro animation has finished.</summary>
    public event EventHandler? AnimationCompleted;

    public IntroSplash()
    {
        InitializeComponent();
    }

    /// <summary>The logo, the element the connected animation carries into the title bar.</summary>
    public BracketLogo LogoElement => Logo;

    public void ShowStatus(string status) => StatusText.Text = status;

    /// <summary>
    /// Prepares the "LogoAnimation" connected animation from the splash's logo; the window starts
    /// it on its own title-bar logo.
    /// </summary>
    public void PrepareLogoConnectedAnimation() =>
        ConnectedAnimationService.GetForCurrentView().PrepareToAnimate("LogoAnimation", Logo);

    /// <summary>Fades the whole splash out; completes when the fade has ended.</summary>
    public Task FadeOutAsync()
    {
        var done = new TaskCompletionSource();
        var storyboard = new Storyboard();
        Add(storyboard, this, "Opacity", 0, Motion.Enabled ? FadeOutMs : 0);
        storyboard.Completed += (_, _) => done.TrySetResult();
        storyboard.Begin();
        return done.Task;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded fires again if the splash is re-parented; the intro plays once.
        if (_started) return;
        _started = true;

        // With animations off the logo is shown at once and the intro counts as played.
        int ms = Motion.Enabled ? IntroMs : 0;
        var storyboard = new Storyboard();
        Add(storyboard, Logo, "Opacity", 1, ms);
        Add(storyboard, LogoScale, "ScaleX", 1, ms);
        Add(storyboard, LogoScale, "ScaleY", 1, ms);
        storyboard.Completed += (_, _) => AnimationCompleted?.Invoke(this, EventArgs.Empty);
        storyboard.Begin();
    }

    private static void Add(Storyboard storyboard, DependencyObject target, string property, double to, int ms)
    {
        var animation = new DoubleAnimation
        {
            To = to,
            Duration = TimeSpan.FromMilliseconds(ms),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
        };
        Storyboard.SetTarget(animation, target);
        Storyboard.SetTargetProperty(animation, property);
        storyboard.Children.Add(animation);
    }
}
