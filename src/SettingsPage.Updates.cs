/*
 * Drives the Updates panel from UpdateService and VersionChannel. The auto-update toggle loads its
 * stored value and then saves and reports each user change. State, download progress and
 * version-channel changes arrive through events that are queued onto the UI thread. Each one
 * re-renders the panel or moves the progress bar, and the panel is also rendered once from the
 * current state. RenderUpdateState sets the icon, status text, action button label, style and
 * enabled flag, and the progress bar, from the state and VersionChannel.IsBehindLatest.
 * OnUpdateActionClick makes the same three-way choice.
 */
using System;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using QuataLix.Services;

namespace QuataLix
{
  /// <summary>
  /// Partial class leaf for SettingsPage — the Updates panel:
  /// auto-update toggle and the UpdateService-driven status/progress UI.
  /// </summary>
  public sealed partial class SettingsPage : UserControl
  {
    private bool _autoUpdateInitializing;

    private void InitializeUpdatesSection()
    {
      _autoUpdateInitializing = true;
      // The flag guards the initial IsOn assignment. The handler is also attached only after this
      // line.
      try { AutoUpdateToggle.IsOn = SettingsStore.GetAutoUpdateEnabled(); }
      finally { _autoUpdateInitializing = false; }

      AutoUpdateToggle.Toggled += OnAutoUpdateToggled;

      UpdateService.Instance.StateChanged += (_, state) =>
        DispatcherQueue.TryEnqueue(() => RenderUpdateState(state));

      // The progress value is scaled by 100 for the bar, so 0.25 shows as 25.
      UpdateService.Instance.DownloadProgressChanged += (_, progress) =>
        DispatcherQueue.TryEnqueue(() => UpdateProgressBar.Value = progress * 100);

      // Channel / version changes must re-render the status and the Check/Update
      // button without waiting for the next update-service state transition.
      VersionChannel.Changed += () =>
        DispatcherQueue.TryEnqueue(() => RenderUpdateState(UpdateService.Instance.State));

      // Seed with the current state; the subscriptions above keep it current afterward.
      RenderUpdateState(UpdateService.Instance.State);
    }

    private void OnAutoUpdateToggled(object sender, RoutedEventArgs e)
    {
      if (_autoUpdateInitializing) return;
      SettingsStore.SaveAutoUpdateEnabled(AutoUpdateToggle.IsOn);
      // Let the update service pick the change up immediately.
      UpdateService.Instance.NotifyAutoUpdatePreferenceChanged(AutoUpdateToggle.IsOn);
    }

    private async void OnUpdateActionClick(object sender, RoutedEventArgs e)
    {
      // The branches match the button labels in RenderUpdateState: Ready restarts, being behind
      // the latest version updates now, and anything else checks.
      if (UpdateService.Instance.State == UpdateState.Ready)
      {
        // If ApplyAndRestart returns false the app keeps running, so the panel is re-rendered from
        // the service's current state.
        if (!UpdateService.Instance.ApplyAndRestart())
          RenderUpdateState(UpdateService.Instance.State);
      }
      else if (VersionChannel.IsBehindLatest)
      {
        // Behind the latest version: stage the required update now and restart into it.
        if (await UpdateService.Instance.TryStageForRequiredUpdateAsync())
          UpdateService.Instance.ApplyAndRestart();
        else
          RenderUpdateState(UpdateService.Instance.State);
      }
      else
      {
        // Not awaited. The outcome reaches the panel through StateChanged.
        UpdateService.Instance.CheckAndStageAsync(allowDownload: true);
      }
    }

    private void SetIconBrush(string resourceKey)
    {
      // A missing key or a resource that is not a Brush leaves the icon's current foreground
      // unchanged.
      if (Microsoft.UI.Xaml.Application.Current.Resources.TryGetValue(resourceKey, out var res) && res is Brush brush)
      {
        UpdateStateIcon.Foreground = brush;
      }
    }

    private void RenderUpdateState(UpdateState state)
    {
      // Status icon and spinner swap places while checking or downloading.
      bool busy = state is UpdateState.Checking or UpdateState.Downloading;
      // While busy, only the spinner is visible, and the icon keeps its last glyph and brush.
      UpdateStateSpinner.IsActive = busy;
      UpdateStateSpinner.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
      UpdateStateIcon.Visibility = busy ? Visibility.Collapsed : Visibility.Visible;

      switch (state)
      {
        case UpdateState.Checking:
          UpdateStatusTitle.Text = Loc.Get("Updates_StatusChecking");
          UpdateStatusSub.Text = Loc.Get("Updates_StatusCheckingSub");
          break;
        case UpdateState.Downloading:
          UpdateStatusTitle.Text = Loc.Get("Updates_StatusDownloading");
          UpdateStatusSub.Text = Loc.Get("Updates_StatusDownloadingSub");
          break;
        case UpdateState.Ready:
          Motion.SwapIcon(UpdateStateIcon, "\uE777"); // Download
          SetIconBrush("UpdateBadgeBrush");
          UpdateStatusTitle.Text = Loc.Get("Updates_StatusReady");
          UpdateStatusSub.Text =
            string.Format(Loc.Get("Updates_StatusReadySub"),
              UpdateService.Instance.AvailableVersion?.ToString(3) ?? "");
          break;
        case UpdateState.Failed:
          Motion.SwapIcon(UpdateStateIcon, "\uE783"); // Warning
          SetIconBrush("SystemFillColorCautionBrush");
          UpdateStatusTitle.Text = Loc.Get("Updates_StatusFailed");
          UpdateStatusSub.Text = Loc.Get("Updates_StatusFailedSub");
          break;
        default:
          // Any state not named above lands here. Whether it reads as available or up to date
          // depends only on VersionChannel.
          if (VersionChannel.IsBehindLatest)
          {
            Motion.SwapIcon(UpdateStateIcon, "\uE777"); // Download
            SetIconBrush("UpdateBadgeBrush");
            UpdateStatusTitle.Text = Loc.Get("Updates_StatusAvailable");
            UpdateStatusSub.Text =
              string.Format(Loc.Get("Updates_StatusAvailableSub"),
                VersionChannel.Latest?.ToString(3) ?? "");
          }
          else
          {
            Motion.SwapIcon(UpdateStateIcon, "\uE73E"); // CheckMark
            SetIconBrush("SystemFillColorSuccessBrush");
            UpdateStatusTitle.Text = Loc.Get("Updates_StatusUpToDate");
            UpdateStatusSub.Text =
              string.Format(Loc.Get("Updates_StatusUpToDateSub"), AppVersion.DisplayString);
          }
          break;
      }

      // Ready takes precedence (a downloaded update reads as "Restart now", not
      // "Update now"); the update-now label applies only when nothing is staged yet.
      bool behindLatest = state != UpdateState.Ready && VersionChannel.IsBehindLatest;
      if (state == UpdateState.Ready)
      {
        UpdateActionButton.Content = Loc.Get("Updates_RestartButton");
        UpdateActionButton.Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["LannetecAccentButtonStyle"];
        UpdateActionButton.IsEnabled = true;
        // Runs on every render in Ready, including the one from ApplyLocalizedStrings on each
        // Refresh, so the button pulses again each time.
        Motion.Pulse(UpdateActionButton, 1.04f);
      }
      else if (behindLatest)
      {
        UpdateActionButton.Content = Loc.Get("Updates_UpdateNowButton");
        UpdateActionButton.Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["LannetecAccentButtonStyle"];
        // Disabled while checking or downloading. The Ready branch is always enabled.
        UpdateActionButton.IsEnabled = !busy;
      }
      else
      {
        UpdateActionButton.Content = Loc.Get("Updates_CheckButton");
        UpdateActionButton.Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["DefaultButtonStyle"];
        UpdateActionButton.IsEnabled = !busy;
      }

      if (state == UpdateState.Downloading)
      {
        // Only on entering Downloading: the bar is seeded with the current progress and faded in
        // once. After that, DownloadProgressChanged keeps it up to date.
        if (UpdateProgressBar.Visibility == Visibility.Collapsed)
        {
          UpdateProgressBar.Value = UpdateService.Instance.DownloadProgress * 100;
          UpdateProgressBar.Visibility = Visibility.Visible;
          Motion.FadeRise(UpdateProgressBar, 0);
        }
      }
      else if (UpdateProgressBar.Visibility == Visibility.Visible)
      {
        // Fades out only if the bar is still visible, so states after the first non-download
        // render do nothing here.
        Motion.FadeOutCollapse(UpdateProgressBar, 200);
      }
    }
  }
}
