/*
 * Connects the diagnostics toggle and log verbosity picker to SettingsStore, loading the stored
 * values and saving each change at once. "Learn more" opens the report dialog in preview with
 * fixed sample rows and a disabled submit button. The bug report button loads recent audit
 * entries, shows the same dialog, and queues its payload when the primary button is chosen. Replay
 * tour and third-party notices are raised as events for whoever hosts the page, while the privacy
 * and changelog links open through the system launcher.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.System;
using QuataLix.Services;

namespace QuataLix
{
  /// <summary>
  /// Partial class leaf for SettingsPage — the Privacy section (diagnostics
  /// opt-in, its "Learn more" sample-report dialog, log verbosity) and the
  /// Support and About links.
  /// </summary>
  public sealed partial class SettingsPage : UserControl
  {
    #region Privacy

    private bool _logVerbosityInitializing;

    private void InitializeDiagnosticsToggle()
    {
      DiagnosticsToggle.IsOn = SettingsStore.GetDiagnosticsEnabled();
      // Subscribed only after IsOn is set, so the stored value is never saved straight back. This
      // method runs once per page, so the handler is attached once.
      DiagnosticsToggle.Toggled += OnDiagnosticsToggled;
    }

    private void OnDiagnosticsToggled(object sender, RoutedEventArgs e)
    {
      SettingsStore.SaveDiagnosticsEnabled(DiagnosticsToggle.IsOn);
    }

    private void InitializeLogVerbositySection()
    {
      var saved = SettingsStore.GetLogVerbosity();
      // The enum name serves as the item tag, for example a Verbose value matches the item tagged
      // "Verbose".
      var savedTag = saved.ToString();

      _logVerbosityInitializing = true;
      try
      {
        foreach (ComboBoxItem item in LogVerbosityComboBox.Items)
        {
          if ((string)item.Tag == savedTag)
          {
            LogVerbosityComboBox.SelectedItem = item;
            break;
          }
        }

        // Defensive fall-through should a tag ever go stale versus SettingsStore.LogVerbosity.
        if (LogVerbosityComboBox.SelectedItem is null)
        {
          // Falls back to the second item when no tag matches. This assignment runs under the
          // flag, so it is not saved.
          LogVerbosityComboBox.SelectedIndex = 1;
        }
      }
      finally
      {
        _logVerbosityInitializing = false;
      }
    }

    private void OnLogVerbosityChanged(object sender, SelectionChangedEventArgs e)
    {
      if (_logVerbosityInitializing) return;
      if (LogVerbosityComboBox.SelectedItem is not ComboBoxItem item) return;

      // A tag that does not parse as a LogVerbosity name is saved as Normal.
      SettingsStore.SaveLogVerbosity(
        Enum.TryParse<LogVerbosity>((string)item.Tag, out var parsed) ? parsed : LogVerbosity.Normal);
    }

    private async void OnDiagnosticsLearnMoreClick(object sender, RoutedEventArgs e)
    {
      // Fixed example rows, not read from the audit log, so the dialog only shows what a report
      // would contain.
      var sampleEntries = new System.Collections.Generic.List<AuditEntry>
      {
        new() { Timestamp = "2026-03-15T10:22:11.000Z", ActionId = "flush-dns-cache", Outcome = "success", DurationMs = 312 },
        new() { Timestamp = "2026-03-15T10:21:44.000Z", ActionId = "repair-system-files", Outcome = "success", DurationMs = 8741 },
        new() { Timestamp = "2026-03-15T10:19:03.000Z", ActionId = "reset-winsock", Outcome = "success", DurationMs = 540 }
      };

      // The primary button is emptied and disabled and Secondary is the default, so this preview
      // can only be closed and submits nothing.
      var dialog = new DiagnosticReportDialog(
        errorTitle: "Example: Action script not found",
        errorMessage: "The requested script could not be fetched from the server. Check your connection and try again.",
        recentAuditLog: sampleEntries)
      {
        XamlRoot = XamlRoot,
        Title = Loc.Get("DiagnosticsLearnMore_Title"),
        PrimaryButtonText = string.Empty,
        IsPrimaryButtonEnabled = false,
        SecondaryButtonText = Loc.Get("DiagnosticsLearnMore_GotIt"),
        DefaultButton = ContentDialogButton.Secondary
      };
      dialog.SetPreviewMode();

      await dialog.ShowAsync();
    }
    #endregion

    #region Support

    private async void OnBugReportClick(object sender, RoutedEventArgs e)
    {
      try
      {
        // An exception from loading, showing or submitting is caught here, and the handler ends
        // without a dialog or message.
        var recentActions = await new AuditLogService().GetBugReportEntriesAsync();

        // Uses the main window content's XamlRoot when there is one, and the page's own otherwise.
        var dialog = new DiagnosticReportDialog(
          errorTitle: string.Empty,
          errorMessage: string.Empty,
          recentAuditLog: recentActions)
        {
          XamlRoot = (App.MainWindow?.Content as FrameworkElement)?.XamlRoot ?? XamlRoot
        };

        var result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary)
        {
          // The payload is queued only when the user picks the primary button.
          await BugReportQueueService.Instance.SubmitAsync(dialog.Payload);
        }
      }
      catch (Exception)
      {
      }
    }

    private async void OnPrivacyPolicyClick(object sender, RoutedEventArgs e)
    {
      await Launcher.LaunchUriAsync(new Uri("https://app.example/privacy"));
    }

    private void OnReplayTourClick(object sender, RoutedEventArgs e)
    {
      // With no subscriber the null-conditional call does nothing.
      ReplayTourRequested?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? ReplayTourRequested;
    #endregion

    #region About

    private async void OnReleaseNotesClick(object sender, RoutedEventArgs e)
    {
      await Launcher.LaunchUriAsync(new Uri("https://app.example/changelog"));
    }

    private void OnThirdPartyNoticesClick(object sender, RoutedEventArgs e)
    {
      // The page shows no notices itself. A subscriber decides what happens.
      ThirdPartyNoticesRequested?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? ThirdPartyNoticesRequested;
    #endregion
  }
}
