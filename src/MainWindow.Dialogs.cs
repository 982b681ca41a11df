/*
 * Shows the main window's modal dialogs, each attached to the window's XamlRoot: a top-up reminder
 * when the last known balance is zero, a feedback dialog that briefly shows a thanks tip after a
 * submission, and a plain alert. It also declares sequential-layout structs and a subclass
 * callback delegate shaped for native window interop, plus a helper that moves keyboard focus to
 * the chat input.
 */
using System;
using System.CodeDom.Compiler;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using QuataLix.Services;

namespace QuataLix;

partial class MainWindow
{
    [StructLayout(LayoutKind.Sequential)]
    private struct POINT
    {
        public int x;
        public int y;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int left;
        public int top;
        public int right;
        public int bottom;
    }

    /// <summary>
    /// Sequential layout maps fields by position, so their order must stay as declared.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MINMAXINFO
    {
        public POINT ptReserved;
        public POINT ptMaxSize;
        public POINT ptMaxPosition;
        public POINT ptMinTrackSize;
        public POINT ptMaxTrackSize;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MONITORINFO
    {
        /// <summary>
        /// The native monitor query expects cbSize to hold this struct's size before it fills in
        /// the other fields.
        /// </summary>
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
    }

    private delegate nint SUBCLASSPROC(
        nint hWnd,
        uint uMsg,
        nint wParam,
        nint lParam,
        nint uIdSubclass,
        nint dwRefData
    );

    private async Task EnsureBalanceReminderDismissed()
    {
        // Only an exact zero triggers the reminder; any other value, negative included, returns at
        // once.
        if (LannetecApiService.LastKnownBalance != 0) return;
        try
        {
            var dialog = new ContentDialog
            {
                Title = Services.Loc.Get("FundReminder_Title"),
                Content = Services.Loc.Get("FundReminder_Body"),
                PrimaryButtonText = Services.Loc.Get("SettingsPage_TopUp"),
                CloseButtonText = Services.Loc.Get("FundReminder_Later"),
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = Content.XamlRoot,
            };
            // Only the primary top-up button opens the pricing page; the close button or other
            // dismissal does nothing.
            if (await dialog.ShowAsync() == ContentDialogResult.Primary)
                OpenPricingPage();
        }
        catch
        {
        }
    }

    private async Task OpenGeneralFeedbackButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Components.GeneralFeedbackDialog(_apiService)
        {
            XamlRoot = Content.XamlRoot,
        };
        await dialog.ShowAsync();
        if (dialog.SubmittedAnything)
        {
            GeneralFeedbackThanksTip.IsOpen = true;
            // The timer is created once and reused, and its handler stops itself, so the tip
            // closes one interval after the latest start.
            if (_generalThanksTimer == null)
            {
                _generalThanksTimer = new()
                {
                    Interval = TimeSpan.FromSeconds(2.5),
                };
                _generalThanksTimer.Tick += (_, _) =>
                {
                    _generalThanksTimer.Stop();
                    GeneralFeedbackThanksTip.IsOpen = false;
                };
            }
            // Stopping before starting restarts the countdown, so a second submission one second
            // later keeps the tip open a full 2.5 seconds from then.
            _generalThanksTimer.Stop();
            _generalThanksTimer.Start();
        }
    }

    private async Task ShowAlertDialog(string message)
    {
        var dialog = new ContentDialog
        {
            Title = Services.Loc.Get("Speech_Dialog_Title"),
            Content = message,
            CloseButtonText = Services.Loc.Get("Button_OK"),
            XamlRoot = Content.XamlRoot,
        };
        await dialog.ShowAsync();
    }

    private async Task<bool> EnsurePreferredChatFocusAsync()
    {
        // Returns true without awaiting when focus is already there, and false when the input
        // cannot take focus.
        if (IsChatInputFocused()) return true;
        if (!CanFocusChatInput()) return false;

        var result = await FocusManager.TryFocusAsync(
            ChatInputTextBox,
            FocusState.Programmatic);
        // A null result counts as failure, and focus must still be on the chat input after the
        // call.
        return result?.Succeeded == true && IsChatInputFocused();
    }
}
