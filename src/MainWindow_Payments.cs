using System;
using System.CodeDom.Compiler;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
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
        // Only a balance of exactly zero triggers the reminder.
        if (LannetecApiService.LastKnownBalance != 0) return;
        // Failures from showing the dialog are swallowed, for example when another ContentDialog
        // is already open on this XamlRoot.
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
            // The timer is created once and reused, so repeated submissions do not each add
            // another Tick handler.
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
            // Stopping before starting restarts the full 2.5-second interval, so a new submission
            // extends how long the thanks tip stays open.
            _generalThanksTimer.Stop();
            _generalThanksTimer.Start();
        }
    }

    private async Task MaybeShowRestartToUpdatePrompt(System.Version required)
    {
        // Guards against stacking a second copy of this prompt; the flag is cleared in the finally
        // below whether the dialog ends normally or throws.
        if (_restartToUpdatePromptOpen) return;
        _restartToUpdatePromptOpen = true;

        // Version.Minor and Build are -1 when the version has fewer parts, so they are clamped to
        // 0; a version of "2.1" shows as "2.1.0".
        var requiredText = $"{required.Major}.{Math.Max(required.Minor, 0)}.{Math.Max(required.Build, 0)}";

        var statusText = new TextBlock
        {
            Text = string.Format(Services.Loc.Get("RestartToUpdate_Body"), requiredText),
            TextWrapping = TextWrapping.Wrap,
        };
        var progressBar = new ProgressBar
        {
            Minimum = 0,
            Maximum = 1,
            Visibility = Visibility.Collapsed,
            Margin = new Thickness(0, 12, 0, 0),
        };
        // Gives screen readers an accessible name for the progress bar, which has no visible
        // label.
        AutomationProperties.SetName(progressBar, Services.Loc.Get("Updates_StatusDownloading"));

        var progressPanel = new StackPanel();
        progressPanel.Children.Add(statusText);
        progressPanel.Children.Add(progressBar);

        var dialog = new ContentDialog
        {
            XamlRoot = RootGrid.XamlRoot,
            Title = Services.Loc.Get("RestartToUpdate_Title"),
            Content = progressPanel,
            PrimaryButtonText = Services.Loc.Get("RestartToUpdate_Button"),
            DefaultButton = ContentDialogButton.Primary,
        };

        bool allowClose = false;
        // Blocks every way of dismissing the dialog, including Escape and the primary button,
        // until the update path sets allowClose to true.
        dialog.Closing += (_, args) => args.Cancel = !allowClose;

        string? outcomeMessage = null;
        dialog.PrimaryButtonClick += async (s, args) =>
        {
            // Keeps the dialog open while the update runs; without this the primary click would
            // close it before the awaits below finish.
            args.Cancel = true;
            dialog.IsPrimaryButtonEnabled = false;
            dialog.IsSecondaryButtonEnabled = false;
            progressBar.IsIndeterminate = true;
            progressBar.Visibility = Visibility.Visible;
            statusText.Text = Services.Loc.Get("Updates_StatusDownloading");
            try
            {
                // Fire-and-forget watchdog: after 15 seconds, if the update has not yet allowed
                // the dialog to close, the status changes to a still-working message. The text
                // change is marshalled back through DispatcherQueue because this runs off the UI
                // thread.
                _ = Task.Run(async () =>
                {
                    await Task.Delay(TimeSpan.FromSeconds(15));
                    if (!allowClose)
                    {
                        DispatcherQueue.TryEnqueue(() =>
                        {
                            statusText.Text = Services.Loc.Get("Updates_StatusStillWorking");
                        });
                    }
                });

                var checkJson = await LannetecApiService.MsixInstallHelper.ApiCall("/check_for_update/", new());
                var checkResult = checkJson?.Deserialize<ApiResult>(ApiService.jsonSerializerOptions);
                // A failed call, a null or unparsable response, or missing data all end with the
                // busy message, and the dialog stays open.
                if (checkResult?.success != true || checkResult.data == null)
                {
                    outcomeMessage = Services.Loc.Get("RestartToUpdate_Busy");
                    return;
                }

                var result = await Updates.Updater.PerformUpdateAsync(
                    checkResult.data.Value, LannetecApiService.MsixInstallHelper, null);
                if (result.Success)
                {
                    allowClose = true;
                    // Setting allowClose before Hide matters: the Closing handler cancels every
                    // close while allowClose is false, so Hide alone would leave the dialog open.
                    dialog.Hide();
                    // AppLifecycle re-checks the live state; the portable
                    // install's relaunch will then find its file replaced.
                    AppLifecycle.AllowClosingOnce = true;
                    AppLifecycle.RelaunchApplication();
                    return;
                }
                statusText.Text = Services.Loc.Get("Updates_StatusFailed");
                outcomeMessage = string.IsNullOrWhiteSpace(result.ErrorMessage)
                    ? Services.Loc.Get("Updates_StatusFailed")
                    : result.ErrorMessage;
            }
            catch (Exception)
            {
                // Keeps a message already set by a failed update and only falls back to the busy
                // text when none was recorded.
                outcomeMessage ??= Services.Loc.Get("RestartToUpdate_Busy");
            }
        };

        try
        {
            await dialog.ShowAsync();
        }
        catch (Exception)
        {
            outcomeMessage ??= Services.Loc.Get("RestartToUpdate_Busy");
        }
        finally
        {
            _restartToUpdatePromptOpen = false;
        }

        // Posted after the dialog has closed, so the result of a failed or refused update remains
        // visible in the chat.
        if (outcomeMessage != null) AddChatSystemMessage(outcomeMessage);
    }

    private async Task MaybeShowUpdateRequiredModal(System.Version required)
    {
        var statusText = new TextBlock
        {
            Text = Services.Loc.Get("UpdateRequired_Body"),
            TextWrapping = TextWrapping.Wrap,
        };
        var progressBar = new ProgressBar
        {
            Minimum = 0,
            Maximum = 1,
            Visibility = Visibility.Collapsed,
            Margin = new Thickness(0, 12, 0, 0),
        };
        AutomationProperties.SetName(progressBar, Services.Loc.Get("Updates_StatusDownloading"));

        var progressPanel = new StackPanel();
        progressPanel.Children.Add(statusText);
        progressPanel.Children.Add(progressBar);

        var dialog = new ContentDialog
        {
            XamlRoot = RootGrid.XamlRoot,
            Title = Services.Loc.Get("UpdateRequired_Title"),
            Content = progressPanel,
            PrimaryButtonText = Services.Loc.Get("UpdateRequired_Button"),
            DefaultButton = ContentDialogButton.Primary,
        };

        bool allowClose = false;
        dialog.Closing += (_, args) => args.Cancel = !allowClose;

        dialog.PrimaryButtonClick += async (s, args) =>
        {
            args.Cancel = true;
            dialog.IsPrimaryButtonEnabled = false;
            dialog.IsSecondaryButtonEnabled = false;
            progressBar.IsIndeterminate = true;
            progressBar.Visibility = Visibility.Visible;
            statusText.Text = Services.Loc.Get("Updates_StatusDownloading");
            try
            {
                _ = Task.Run(async () =>
                {
                    await Task.Delay(TimeSpan.FromSeconds(15));
                    if (!allowClose)
                    {
                        DispatcherQueue.TryEnqueue(() =>
                        {
                            statusText.Text = Services.Loc.Get("Updates_StatusStillWorking");
                        });
                    }
                });

                var checkJson = await LannetecApiService.MsixInstallHelper.ApiCall("/check_for_update/", new());
                var checkResult = checkJson?.Deserialize<ApiResult>(ApiService.jsonSerializerOptions);
                // When no update data comes back, the modal is released and closed instead of
                // being left blocking.
                if (checkResult?.success != true || checkResult.data == null)
                {
                    statusText.Text = Services.Loc.Get("Updates_StatusUpToDate");
                    allowClose = true;
                    dialog.Hide();
                    return;
                }

                var result = await Updates.Updater.PerformUpdateAsync(
                    checkResult.data.Value, LannetecApiService.MsixInstallHelper, null);
                // Relaunches only when the update succeeded and AppLifecycle.AllowClosingOnce is
                // already set; otherwise the body text is restored and the dialog stays open, so
                // the user can retry.
                if (result.Success && AppLifecycle.AllowClosingOnce)
                {
                    allowClose = true;
                    dialog.Hide();
                    AppLifecycle.RelaunchApplication();
                }
                else
                {
                    statusText.Text = Services.Loc.Get("UpdateRequired_Body");
                }
            }
            catch
            {
                statusText.Text = Services.Loc.Get("UpdateRequired_Body");
            }
        };

        try
        {
            await dialog.ShowAsync();
        }
        catch
        {
        }
        finally
        {
            // This clears _updateRequiredPromptShown, although this method never sets it or checks
            // it.
            _updateRequiredPromptShown = false;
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
        // Returns true without moving focus when the chat input already has it.
        if (IsChatInputFocused()) return true;
        if (!CanFocusChatInput()) return false;

        var result = await FocusManager.TryFocusAsync(
            ChatInputTextBox,
            FocusState.Programmatic);
        // Rechecks focus after the attempt, because TryFocusAsync can report success while focus
        // still ends up elsewhere.
        return result?.Succeeded == true && IsChatInputFocused();
    }
}
