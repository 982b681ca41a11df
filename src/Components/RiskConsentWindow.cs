/*
 * Opens a separate dialog-style window around a caller-supplied card and reports the outcome
 * through a TaskCompletionSource. Show measures the card to choose a height, then wraps it in a
 * themed, padded scroll viewer. It sizes the window in physical pixels from the window's DPI,
 * centres it on the owner's display and makes the owner its Win32 owner. Escape and closing both
 * complete the task with false. Completing the task, from any thread, closes the window through
 * its dispatcher queue.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System.Threading.Tasks;
using QuataLix.Services;
using Windows.System;
using WinRT.Interop;

namespace QuataLix.Components
{
    /// <summary>
    /// Modal, always-on-top consent window that hosts a caller-supplied card and
    /// closes once the decision is made.
    /// </summary>
    internal static class RiskConsentWindow
    {
        /// <summary>
        /// These sizes are device-independent units and are scaled by DPI before being applied to
        /// the window.
        /// </summary>
        private const int CardWidth = 520;
        private const int CardMargin = 20;
        private const int MinCardHeight = 120;
        private const int MaxCardHeight = 460;
        /// <summary>
        /// Index passed to SetWindowLongPtrW to replace the window's owner handle.
        /// </summary>
        private const int GWLP_HWNDPARENT = -8;

        public static Window Show(Window owner, FrameworkElement card, TaskCompletionSource<bool> decision)
        {
            var window = new Window { Title = Loc.Get("RiskConsent_Title") };

            // Measure the card at its final width so the window height fits the wrapped content
            card.Width = CardWidth;
            // Infinite height lets the card report its full wrapped height, and the clamp bounds
            // it; taller content scrolls. Example: a DesiredSize.Height of 87.2 rounds up to 88
            // and is then raised to 120.
            card.Measure(new Windows.Foundation.Size(CardWidth, double.PositiveInfinity));
            var cardHeight = System.Math.Clamp(
                (int)System.Math.Ceiling(card.DesiredSize.Height), MinCardHeight, MaxCardHeight);

            var overlay = new Grid
            {
                Background = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["SolidBackgroundFillColorBaseBrush"],
                RequestedTheme = SettingsStore.GetTheme() switch
                {
                    "Light" => ElementTheme.Light,
                    "Dark" => ElementTheme.Dark,
                    _ => ElementTheme.Default
                }
            };
            overlay.Children.Add(new ScrollViewer
            {
                Content = card,
                Padding = new Microsoft.UI.Xaml.Thickness(CardMargin),
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            });
            overlay.KeyDown += (_, e) =>
            {
                if (e.Key == VirtualKey.Escape)
                {
                    e.Handled = true;
                    // TrySetResult ignores a decision that is already set, so Escape after a
                    // choice changes nothing.
                    decision.TrySetResult(false);
                }
            };
            window.Content = overlay;

            // Closing the window any way counts as declining
            window.Closed += (_, _) => decision.TrySetResult(false);

            var hwnd = WindowNative.GetWindowHandle(window);
            var appWindow = AppWindow.GetFromWindowId(Win32Interop.GetWindowIdFromWindow(hwnd));
            var presenter = OverlappedPresenter.CreateForDialog();
            presenter.IsAlwaysOnTop = true;
            presenter.SetBorderAndTitleBar(true, false);
            appWindow.SetPresenter(presenter);
            appWindow.IsShownInSwitchers = false;

            // 96 DPI is 100% scale. At 144 DPI the scale is 1.5, making the client area (520 + 40)
            // × 1.5 = 840 pixels wide.
            var dpiScale = GetDpiForWindow(hwnd) / 96.0;
            appWindow.ResizeClient(new Windows.Graphics.SizeInt32(
                (int)((CardWidth + 2 * CardMargin) * dpiScale),
                (int)((cardHeight + 2 * CardMargin) * dpiScale)));

            var work = DisplayArea.GetFromWindowId(
                Win32Interop.GetWindowIdFromWindow(WindowNative.GetWindowHandle(owner)),
                DisplayAreaFallback.Primary).WorkArea;
            // Centring uses the outer window size after the resize, within the work area of the
            // owner's display, falling back to the primary display.
            appWindow.Move(new Windows.Graphics.PointInt32(
                work.X + (work.Width - appWindow.Size.Width) / 2,
                work.Y + (work.Height - appWindow.Size.Height) / 2));

            // Make the launcher window the owner of this one
            SetWindowLongPtrW(hwnd, GWLP_HWNDPARENT, WindowNative.GetWindowHandle(owner));

            // Close the window once the decision resolves
            var queue = window.DispatcherQueue;
            // The continuation runs on the default scheduler, off the UI thread, so Close is
            // queued onto the window's dispatcher.
            decision.Task.ContinueWith(_ => queue.TryEnqueue(window.Close), TaskScheduler.Default);

            window.Activate();
            WindowActivation.BringToFront(window);
            // The window is returned while the decision is still pending; the outcome arrives
            // through decision.Task.
            return window;
        }

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetDpiForWindow")]
        private static extern uint GetDpiForWindow(System.IntPtr hWnd);

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW", SetLastError = true)]
        private static extern System.IntPtr SetWindowLongPtrW(System.IntPtr hWnd, int index, System.IntPtr value);
    }
}
