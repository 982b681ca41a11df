using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using Microsoft.UI.Xaml.Controls;
using QuataLix.Services;

namespace QuataLix;

/// <summary>
/// Dialog for submitting a diagnostic report (error details + recent actions)
/// to the Bug Tracker. Shows a human-readable summary, the exact Bug Tracker
/// wizard userReport JSON, and includes a user-typed
/// "Describe what happened" field. Produces the final BugReportPayload when
/// the user clicks "Send Report".
/// </summary>
public sealed partial class DiagnosticReportDialog : ContentDialog
{
    /// <summary>The payload built by this dialog after the user confirms.</summary>
    public BugReportPayload Payload { get; }

    /// <summary>Constructs the dialog from crash details and recent audit entries.</summary>
        public DiagnosticReportDialog(
        string errorTitle,
        string errorMessage,
        List<AuditEntry> recentAuditLog)
    {
        InitializeComponent();

        Title = Loc.Get("BugReport_DialogTitle");
        PrimaryButtonText = Loc.Get("BugReport_SendButton2");
        SecondaryButtonText = Loc.Get("Button_Cancel");

        IntroText.Text = Loc.Get("BugReport_IntroText");
        SelectorBarSummary.Text = Loc.Get("BugReport_TabSummary");
        SelectorBarRawJson.Text = Loc.Get("BugReport_TabRawJson");
        AppVersionLabel.Text = Loc.Get("BugReport_FieldAppVersion");
        OsVersionLabel.Text = Loc.Get("BugReport_FieldOsVersion");
        ErrorLabel.Text = Loc.Get("BugReport_FieldError");
        ErrorDetailsLabel.Text = Loc.Get("BugReport_FieldErrorDetails");
        RecentActionsLabel.Text = Loc.Get("BugReport_FieldRecentActions");
        PrivacyInfoBar.Message = Loc.Get("BugReport_PrivacyNote");
        DescribeLabel.Text = Loc.Get("BugReport_DescribeLabel");
        UserDescriptionBox.PlaceholderText = Loc.Get("BugReport_DescribePlaceholder");

        // Built before the value fields are filled because the version and OS labels read from
        // Payload.Environment, so the summary shows the same truncated strings that get sent.
        Payload = BuildPayload(errorTitle, errorMessage, recentAuditLog);

        AppVersionValue.Text = Payload.Environment.LauncherVersion;
        OsVersionValue.Text = Payload.Environment.OsVersion;
        ErrorTitleValue.Text = errorTitle;
        ErrorMessageValue.Text = errorMessage;

        if (string.IsNullOrWhiteSpace(errorTitle))
            ErrorSection.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;

        if (string.IsNullOrWhiteSpace(errorMessage))
            ErrorDetailsSection.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;

        if (recentAuditLog.Count > 0)
        {
            AuditLogValue.Text = FormatAuditLines(recentAuditLog);
            AuditLogSection.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        }

        // Populate JSON tab with the exact Bug Tracker wizard payload.
        RawJsonBox.Text = JsonSerializer.Serialize(Payload, LannetecJsonContext.Default.BugReportPayload);

        // Show Summary tab by default.
        ViewSelectorBar.SelectedItem = SelectorBarSummary;

        // The description is copied into Payload only when the dialog closes with the primary
        // button and the box has non-blank text; otherwise Text keeps the error title or
        // placeholder chosen in BuildPayload.
        Closing += (_, args) =>
        {
            // Trimmed before truncation, so 1000 counts visible characters and not leading or
            // trailing whitespace.
            if (args.Result == ContentDialogResult.Primary && !string.IsNullOrWhiteSpace(UserDescriptionBox.Text))
                Payload.Text = Truncate(UserDescriptionBox.Text.Trim(), 1000);
        };
    }

    /// <summary>
    /// Constructs the Bug Tracker payload from crash details and recent audit
    /// entries. Extracted as a static method for unit testing.
    /// </summary>
    public static BugReportPayload BuildPayload(
        string errorTitle,
        string errorMessage,
        List<AuditEntry> recentAuditLog,
        string? userDescription = null)
    {
        // A non-blank user description wins over the error title. If both are blank the trimmed
        // title is empty and the placeholder sentence below is used, so Text is never empty.
        var text = string.IsNullOrWhiteSpace(userDescription)
            ? errorTitle.Trim()
            : userDescription.Trim();

        if (text.Length == 0) text = "(no description provided)";

        // Length caps: Text 1000, LauncherVersion 64, OsVersion 256, Locale 35 characters; the
        // trace is capped at 20000 inside BuildErrorTrace.
        return new BugReportPayload
        {
            Text = Truncate(text, 1000),
            ErrorTrace = BuildErrorTrace(errorTitle, errorMessage, recentAuditLog),
            Environment = new BugReportEnvironment
            {
                LauncherVersion = Truncate(GetAppVersion(), 64),
                OsVersion = Truncate(GetOsVersion(), 256),
                Locale = Truncate(LocalizationService.Instance.ResolveEffectiveLanguage(), 35)
            }
        };
    }

    private static string? BuildErrorTrace(
        string errorTitle,
        string errorMessage,
        List<AuditEntry> recentAuditLog)
    {
        var sb = new StringBuilder();

        if (!string.IsNullOrWhiteSpace(errorTitle))
            sb.AppendLine(errorTitle.Trim());
        if (!string.IsNullOrWhiteSpace(errorMessage))
            sb.AppendLine(errorMessage.Trim());

        if (recentAuditLog.Count > 0)
        {
            // A blank line separates the error lines from the action list only when an error line
            // was written.
            if (sb.Length > 0) sb.AppendLine();
            sb.AppendLine("Recent actions:");
            sb.AppendLine(FormatAuditLines(recentAuditLog));
        }

        // TrimEnd drops the trailing newline from AppendLine; an all-empty result becomes null
        // rather than an empty string.
        var trace = sb.ToString().TrimEnd();
        return trace.Length == 0 ? null : Truncate(trace, 20000);
    }


    private static string FormatAuditLines(List<AuditEntry> entries)
    {
        var sb = new StringBuilder();
        foreach (var e in entries)
        {
            // ActionId is preferred; an empty ActionId falls back to EventType and then to
            // "event".
            var actionName = string.IsNullOrEmpty(e.ActionId) ? e.EventType ?? "event" : e.ActionId;
            sb.Append(e.Timestamp)
              .Append("  ")
              .Append(actionName);

            if (!string.IsNullOrEmpty(e.Outcome))
                sb.Append($"  [{e.Outcome}]");

            // Zero or negative durations are left out, so a missing duration does not print as
            // "0ms".
            if (e.DurationMs > 0)
                sb.Append($"  {e.DurationMs}ms");

            if (!string.IsNullOrEmpty(e.ActionDescription))
                sb.Append($"  {e.ActionDescription}");

            sb.AppendLine();

            if (e.Parameters is { Count: > 0 })
            {
                // Each parameter value is cut to its first 80 characters plus an ellipsis, e.g. a
                // 100-character value prints as 80 characters and "…".
                var paramStr = string.Join("  ",
                    e.Parameters.Select(p => p.Key + "=" + (p.Value.Length > 80 ? p.Value[..80] + "…" : p.Value)));
                sb.AppendLine($"  {paramStr}");
            }

            if (!string.IsNullOrEmpty(e.ErrorMessage))
                sb.AppendLine($"  Error: {e.ErrorMessage}");
        }
        // The trailing newline is trimmed so callers can append this text without doubling blank
        // lines.
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Cuts by UTF-16 code units, so a surrogate pair at the limit can be split.
    /// </summary>
    private static string Truncate(string value, int maxLength)
        => value.Length <= maxLength ? value : value[..maxLength];

    /// <summary>
    /// Switches the dialog into preview mode: the description field is
    /// read-only and no tab cycling occurs. Call before ShowAsync for
    /// diagnostic preview display.
    /// </summary>
    public void SetPreviewMode()
    {
        UserDescriptionBox.IsReadOnly = true;
        UserDescriptionBox.IsTabStop = false;
    }

    // ---- Tab switching ----

    private void OnViewSelectorChanged(
        SelectorBar sender,
        SelectorBarSelectionChangedEventArgs args)
    {
        // Any selection other than the JSON item, including none, shows the summary panel.
        var isJson = sender.SelectedItem == SelectorBarRawJson;
        SummaryPanel.Visibility = isJson
            ? Microsoft.UI.Xaml.Visibility.Collapsed
            : Microsoft.UI.Xaml.Visibility.Visible;
        RawJsonPanel.Visibility = isJson
            ? Microsoft.UI.Xaml.Visibility.Visible
            : Microsoft.UI.Xaml.Visibility.Collapsed;
    }

    // ---- Version helpers ----

    /// <summary>Returns the Launcher version from the package identity.</summary>
    public static string GetAppVersionStatic() => GetAppVersion();
    /// <summary>Returns the OS version string from the registry and Environment API.</summary>
    public static string GetOsVersionStatic() => GetOsVersion();

    private static string GetAppVersion()
    {
        // The unpackaged program (WindowsPackageType None) has no package version; it reports its
        // own instead of the fallback below.
        if (!AppVersion.IsPackaged)
            return AppVersion.DisplayString;
        try
        {
#pragma warning disable CA1416
            var version = Windows.ApplicationModel.Package.Current.Id.Version;
            // Only Major.Minor.Build is reported; the package's Revision part is dropped.
            return $"{version.Major}.{version.Minor}.{version.Build}";
#pragma warning restore CA1416
        }
        catch
        {
            // Package.Current throws when the process has no package identity, so the fallback
            // version is returned instead.
            return "1.0.0";
        }
    }

    /// <summary>
    /// Returns a string like "Windows 11 10.0.26100" using the registry
    /// <c>ProductName</c> (preserves edition, e.g. "Windows 11 Home") and
    /// <c>CurrentBuildNumber</c> (the real, non-rounded build).
    /// </summary>
    private static string GetOsVersion()
    {
        try
        {
#pragma warning disable CA1416 // registry is Windows-only
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows NT\CurrentVersion");

            // Missing registry values fall back to "Windows" and "unknown" instead of throwing, so
            // a partial key still yields a string.
            var productName = key?.GetValue("ProductName")?.ToString() ?? "Windows";
            var buildNumber = key?.GetValue("CurrentBuildNumber")?.ToString() ?? "unknown";

            // Build >= 22000 is Windows 11; override the ProductName which
            // still reports "Windows 10 Home" on some Win11 installations.
            if (int.TryParse(buildNumber, out var build) && build >= 22000)
                productName = productName.Replace("Windows 10", "Windows 11");

            // Environment.OSVersion.Version exposes the major.minor version
            // numbers without needing to parse the display string.
            var env = System.Environment.OSVersion;
            // The build number comes from the registry rather than Environment, e.g. "Windows 11
            // Home 10.0.26100".
            return $"{productName} {env.Version.Major}.{env.Version.Minor}.{buildNumber}";
#pragma warning restore CA1416
        }
        catch
        {
            // Any failure during the registry read falls back to the runtime's own OS description
            // string.
            return System.Environment.OSVersion.ToString();
        }
    }
}
