using System;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using WinRT.Interop;

namespace QuataLix;

/// <summary>
/// Standalone window that plays the first-launch intro animation,
/// so it can be replayed or tested.
/// </summary>
public sealed partial class IntroPreviewWindow : Window
{
    public IntroPreviewWindow()
    {
        InitializeComponent();

        // Force a reasonable size.
        var hwnd = WindowNative.GetWindowHandle(this);
        // The HWND is turned into an AppWindow because WinUI's Window has no direct size setter.
        var windowId = Microsoft.UI.Win32Interop.GetWindowIdFromWindow(hwnd);
        var appWindow = AppWindow.GetFromWindowId(windowId);
        // 800 by 600 is in physical pixels, so the window looks smaller on high-DPI displays.
        appWindow.Resize(new Windows.Graphics.SizeInt32(800, 600));

        // Auto-fade out the animation and show instruction overlay
        IntroAnimation.AnimationCompleted += OnAnimationCompleted;
    }

    private async void OnAnimationCompleted(object? sender, EventArgs e)
    {
        // The overlay appears only after the fade completes, so the buttons never show over a
        // visible animation.
        await IntroAnimation.FadeOutAsync();

        // Show the instructions overlay.
        InstructionsOverlay.Visibility = Visibility.Visible;
    }

    private void OnReplayClick(object sender, RoutedEventArgs e)
    {
        InstructionsOverlay.Visibility = Visibility.Collapsed;

        // Remove the old animation and insert a fresh one.
        var grid = (Microsoft.UI.Xaml.Controls.Grid)Content;
        // The finished splash is thrown away rather than restarted; a new instance replays from
        // its start state.
        grid.Children.Remove(IntroAnimation);

        var newAnimation = new IntroSplash();
        // Subscribed before insertion so a completion raised as soon as the splash loads is not
        // missed.
        newAnimation.AnimationCompleted += OnAnimationCompleted;
        // Index 0 keeps the splash behind the overlay Border in the Grid's draw order.
        grid.Children.Insert(0, newAnimation);
        // The field is repointed so the next completion fades out the current splash, not the
        // removed one.
        IntroAnimation = newAnimation;
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
