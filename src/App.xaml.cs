using System.Diagnostics;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using System.Text;
using Microsoft.Windows.AppLifecycle;
using QuataLix.Models;
using QuataLix.Services;
using LannetecLogger = QuataLix.Services.LannetecLogger;

namespace QuataLix;

/// <summary>
/// WinUI 3 application entry. Decides the launch mode (normal / post-restart / direct-chat /
/// web-handoff) from command-line arguments, restores any unfinished task, and wires up the
/// global exception handlers.
/// </summary>
public partial class App : Application
{
    private Window? _window;

    /// <summary>The current main window (set once OnLaunched runs).</summary>
    public static Window? MainWindow { get; private set; }

    /// <summary>Awaitable background restore of the persisted sign-in session, started at launch.</summary>
    public static Task? AuthRestoreTask { get; private set; }

    /// <summary>The interrupted task being resumed after a reboot (null normally).</summary>
    public static PersistedTask? PendingRestartTask { get; private set; }

    /// <summary>True when launched with the "--resume" switch.</summary>
    public static bool IsPostRestartLaunch { get; private set; }

    /// <summary>True when launched with the "--uninstall" switch.</summary>
    public static bool IsUninstallLaunch { get; private set; }

    /// <summary>The mode chosen from the launch arguments.</summary>
    public static LaunchMode CurrentLaunchMode { get; private set; }

    /// <summary>The job id from a "run" deep link, or a bare job-id argument.</summary>
    public static string? LaunchJobId { get; private set; }

    /// <summary>The prefilled problem text from a "chat" deep link.</summary>
    public static string? LaunchProblem { get; private set; }

    /// <summary>
    /// Hands out the pending web-handoff ids once: both are cleared as they are read, so a second
    /// call returns (null, null) and the same session cannot be handled twice.
    /// </summary>
    public static (string? sessionId, string? toolUseId) TakeWebHandoff()
    {
        var result = (LaunchSessionId, LaunchToolUseId);
        LaunchSessionId = null; LaunchToolUseId = null;
        return result;
    }

    // Only a "resume" link of this version may carry a tool-use id.
    private const string HandoffLinkVersion = "1";
    /// <summary>
    /// Set only by a "resume" link whose session id passes IsBackendSessionId; a redirected
    /// activation can overwrite it while this instance is running.
    /// </summary>
    public static string? LaunchSessionId { get; private set; }
    public static string? LaunchToolUseId { get; private set; }

    public App()
    {
        // Turn off protected event logging if this app owns it, now and again at process exit.
        ProtectedEventLoggingPolicy.DisableIfOwned();
        // Runs again at exit so the policy is reset even if something changed it during the
        // session.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => ProtectedEventLoggingPolicy.DisableIfOwned();

        // Last-resort safety net: wire the crash handlers before anything else can throw so
        // the trace always lands in startup-crash.log.
        AppDomain.CurrentDomain.UnhandledException += (s, e) => LogStartupCrash("AppDomain.UnhandledException", e.ExceptionObject as Exception);
        // Unobserved task exceptions are only logged here; they are not marked observed.
        TaskScheduler.UnobservedTaskException += (s, e) => LogStartupCrash("TaskScheduler.UnobservedTaskException", e.Exception);
        UnhandledException += (s, e) =>
        {
            LogStartupCrash("Application.UnhandledException", e.Exception);
            e.Handled = true; // swallow so the user gets a message instead of a silent close
        };

        // Apply the persisted theme before InitializeComponent() loads App.xaml. Any value other
        // than "Light" or "Dark" follows the OS app mode.
        RequestedTheme = SettingsStore.GetTheme() switch
        {
            "Light" => ApplicationTheme.Light,
            "Dark" => ApplicationTheme.Dark,
            _ => SystemAppsUseLightTheme() ? ApplicationTheme.Light : ApplicationTheme.Dark,
        };

        this.InitializeComponent();
    }

    private static bool SystemAppsUseLightTheme()
    {
        try
        {
            // A light background color means the OS app mode is light.
            Windows.UI.Color c = new Windows.UI.ViewManagement.UISettings()
                .GetColorValue(Windows.UI.ViewManagement.UIColorType.Background);
            // Sum of the three channels against half of 765: white gives 765 (light), black gives
            // 0 (dark), and a mid grey of 128 each gives 384, which just counts as light.
            return c.R + c.G + c.B > 382;
        }
        catch
        {
            // If the OS color can't be read, fall back to the light theme.
            return true;
        }
    }

    private static void LogStartupCrash(string source, Exception? ex)
    {
        try
        {
            var msg = new StringBuilder();
            msg.AppendLine(source);
            msg.AppendLine($"CWD={Environment.CurrentDirectory}");
            msg.AppendLine($"ProcessPath={Environment.ProcessPath}");
            msg.AppendLine($"BaseDirectory={AppContext.BaseDirectory}");
            Exception? e = ex;
            // Walks at most 10 levels of InnerException so a cyclic or very deep chain cannot loop
            // or grow the log without bound.
            for (int depth = 0; e != null && depth < 10; e = e.InnerException, depth++) { msg.AppendLine($"--- Exception #{depth}: {e.GetType().FullName}"); msg.AppendLine(e.Message); msg.AppendLine(e.StackTrace); }
            msg.Append("====");
            // AlwaysWrite is used because this path runs for crashes, where normal logging
            // settings may not apply.
            LannetecLogger.AlwaysWrite("startup-crash.log").Error(msg.ToString());
        }
        catch { /* logging must never throw */ }
    }

    /// <summary>
    /// async void is required by the override; exceptions after an await reach the
    /// UnhandledException handlers wired in the constructor.
    /// </summary>
    protected override async void OnLaunched(LaunchActivatedEventArgs args)
    {
        // Use the raw command line rather than args.Arguments; it carries the real user
        // arguments (--resume, job ids, deep links).
        var cmdArgs = Environment.GetCommandLineArgs();

        // Cleanup helper mode: "--cleanup <pid>" hands off to the installation cleanup, then exits.
        int cleanupIdx = Array.IndexOf(cmdArgs, "--cleanup");
        if (cleanupIdx >= 0)
        {
            // A missing or non-numeric pid skips the cleanup, but the process still exits.
            if (cleanupIdx + 1 < cmdArgs.Length && int.TryParse(cmdArgs[cleanupIdx + 1], out var parentPid))
            {
                bool purge = cmdArgs.Contains("--purge-data");
                InstallationService.RunCleanupAndExit(parentPid, purge);
            }
            // Cleanup mode never opens a window or reaches the single-instance and install steps.
            Environment.Exit(0);
            return;
        }

        IsPostRestartLaunch = cmdArgs.Contains("--resume");

        IsUninstallLaunch = cmdArgs.Contains("--uninstall");

        // Parsed before the uninstall, install and single-instance branches, so the launch mode
        // and ids are set even when this instance hands off or exits early.
        ParseLaunchArguments(cmdArgs);

        // Apply the saved UI language before any page/window renders.
        var savedLang = Services.LocalizationService.Instance.GetSavedLanguage();
        if (!string.IsNullOrEmpty(savedLang))
        {
            Services.LocalizationService.Instance.ApplyLanguage(savedLang);
        }

        if (IsUninstallLaunch)
        {
            // Uninstall launch: open the window in uninstall mode and skip the install,
            // single-instance and update steps below.
            CurrentLaunchMode = LaunchMode.Uninstall;
            _window = new MainWindow();
            App.MainWindow = _window;
            WindowActivation.BringToFront(_window);
            return;
        }

        // First-run bootstrap: when the installer relaunches the app, this instance stops here.
        var installer = new InstallationService();
        // Drops element 0, the executable path, so only user arguments are passed on; a bare
        // launch passes an empty array.
        var userArgs = cmdArgs.Length > 1 ? cmdArgs[1..] : [];
        if (await installer.EnsureInstalledAndRelaunchAsync(userArgs))
        {
            return;
        }

        // Single-instance client side: if another copy of this tool is registered, hand our
        // activation (deep-link URI or plain launch args) to it and exit. The activating instance
        // then focuses its own window via OnRedirectedActivation.
        if (await RedirectIfAnotherInstanceRunningAsync())
        {
            return;
        }

        // Apply a previously staged update before creating the window; when it takes over,
        // this instance stops here.
        var forwardedArgs = cmdArgs.Length > 1 ? cmdArgs[1..] : [];
        if (QuataLix.Services.UpdateService.Instance.TryApplyStagedUpdateOnLaunch(forwardedArgs))
        {
            return;
        }

        // Telemetry: record app launch (version + whether we resumed after a restart).
        _ = new AuditLogService().LogAppEventAsync("app-launched", "info", 0, null, new Dictionary<string, string>
        {
            ["version"] = QuataLix.Services.AppVersion.DisplayString,
            ["mode"] = IsPostRestartLaunch ? "post-restart" : "normal",
        });

        // Start the background queue for bug reports.
        QuataLix.Services.BugReportQueueService.Instance.Start();
        // Started without awaiting so sign-in restore runs in parallel with window creation;
        // callers await AuthRestoreTask when they need it.
        AuthRestoreTask = QuataLix.Services.ClerkAuthService.Instance.TryRestoreSessionAsync();

        var persistenceService = new TaskPersistenceService();

        // Check for a task interrupted by a reboot and mark it for resumption after the restart.
        var pendingTask = await persistenceService.GetPendingTaskAsync();
        // Resumes only a task saved as "restart_required" whose recorded boot time shows a reboot
        // has happened since; otherwise it is left alone.
        if (pendingTask != null && pendingTask.Status == "restart_required" &&
            TaskPersistenceService.HasRebootedSince(pendingTask.BootTimeAtSave))
        {
            // Saving the new status first means a further launch will not pick the same task up
            // again as "restart_required".
            pendingTask.Status = "post_restart";
            await persistenceService.SaveTaskAsync(pendingTask);
            PendingRestartTask = pendingTask;
            // Overrides whatever ParseLaunchArguments chose, so a pending post-reboot task wins
            // over link or job arguments.
            CurrentLaunchMode = LaunchMode.PostRestart;
        }

        _window = new MainWindow();
        App.MainWindow = _window;
        WindowActivation.BringToFront(_window);
        // Update checks start only after the main window exists; the early-return paths never
        // start them.
        QuataLix.Services.UpdateService.Instance.Start();
    }

    /// <summary>
    /// Single-instance client side. Registers for the well-known AppInstance key; if this is the
    /// current instance it subscribes to redirected activations and carries on. Otherwise it hands
    /// its activation to the registered instance and ends this process.
    /// All failures are swallowed and logged: a single-instance hiccup must never block launch.
    /// </summary>
    private async Task<bool> RedirectIfAnotherInstanceRunningAsync()
    {
        try
        {
            // Every copy of the app uses this same key, so only the first one to register becomes
            // current.
            var keyInstance = AppInstance.FindOrRegisterForKey("quatalix-singleton");
            if (keyInstance.IsCurrent)
            {
                keyInstance.Activated += OnRedirectedActivation; // queued cross-instance activations are delivered here
                return false;
            }

            var currentArgs = Microsoft.Windows.AppLifecycle.AppInstance.GetCurrent().GetActivatedEventArgs();
            await keyInstance.RedirectActivationToAsync(currentArgs);
            // The process is killed right after the redirect so no second window is created; the
            // true return value is only seen if Kill does not end it at once.
            Process.GetCurrentProcess().Kill();
            return true;
        }
        catch (Exception e)
        {
            LogStartupCrash("SingleInstance.Register (non-fatal)", e);
            return false;
        }
    }

    /// <summary>
    /// Activation arriving from a later launch: pull this instance's main window to the front.
    /// Raised on an arbitrary thread, so window work is marshaled onto the UI thread.
    /// </summary>
    private void OnRedirectedActivation(object? sender, AppActivationArguments e)
    {
        // A redirected lannetec:// URI may carry a web-handoff session. Bind the pending consent dialog
        // before surfacing the window; ordinary activations return null and keep normal focus flow.
        var protocolUrl = ExtractProtocolUrl(e);
        // With a window, the static launch fields are updated on its UI thread, where the pending
        // handoff ids are read and cleared; without one, here on the activation thread.
        if (protocolUrl != null && _window is null) ParseProtocolUrl(protocolUrl);

        // When no window exists yet, the activation is dropped after the URL has been parsed.
        _window?.DispatcherQueue.TryEnqueue(() =>
        {
            try
            {
                if (_window is null) return;
                if (protocolUrl != null) ParseProtocolUrl(protocolUrl);
                // A consent flow starts only when the URI actually set web-handoff mode; a plain
                // relaunch just brings the window forward.
                if (protocolUrl != null && CurrentLaunchMode == LaunchMode.WebHandoff && _window is MainWindow mainWindow)
                    _ = mainWindow.HandleWebHandoffActivationAsync();
                WindowActivation.BringToFront(_window);
            }
            catch (Exception)
            {
                // Failed focus request must not throw on the UI dispatcher.
            }
        });
    }

    /// <summary>
    /// Builds the launch mode from the command-line args.
    /// Supported: {exe}, {exe} --resume, {exe} "lannetec://resume?session=…",
    /// {exe} "lannetec://run?job=…", {exe} lannetec://?id=… , {exe} lannetec://chat?problem=…,
    /// {exe} --problem text, {exe} jobId (bare job-id argument).
    /// </summary>
    private static void ParseLaunchArguments(string[] args)
    {
        // Resets to the default on every call, so a previous launch's job or problem text never
        // carries over.
        CurrentLaunchMode = LaunchMode.DirectChat;
        LaunchJobId = null;
        LaunchProblem = null;
        // args[0] is the executable path, so a length of 1 or less means no user arguments.
        if (args.Length <= 1) return;

        for (int i = 1; i < args.Length; i++)
        {
            var a = args[i];
            // Switches are skipped so that "--resume <job>" still picks up the job id.
            if (a == "--resume" || a == "--uninstall" || a == "--quiet") continue; // switches, not launch URIs or job ids
            if (a.StartsWith("lannetec://", StringComparison.OrdinalIgnoreCase)
                || a.StartsWith("lannetec:", StringComparison.OrdinalIgnoreCase)) // also accept the form without "//"
            {
                // Only the first URI, problem or job argument counts; everything after it is
                // ignored.
                ParseProtocolUrl(a);
                return;
            }
            // A trailing "--problem" with no value falls through and is skipped like any other
            // dash switch.
            if (a == "--problem" && i + 1 < args.Length)
            {
                LaunchProblem = args[++i];
                CurrentLaunchMode = LaunchMode.DirectChat;
                return;
            }
            // Any other non-switch token is taken as a job id without further checks.
            if (!a.StartsWith("-"))
            {
                LaunchJobId = a;
                CurrentLaunchMode = LaunchMode.WebHandoff;
                return;
            }
        }
    }

    /// <summary>Parses a lannetec:// URI into a launch mode and its parameters.</summary>
    private static void ParseProtocolUrl(string url)
    {
        try
        {
            var uriString = url;
            if (url.StartsWith("lannetec:", StringComparison.OrdinalIgnoreCase)
                && !url.StartsWith("lannetec://", StringComparison.OrdinalIgnoreCase))
            {
                uriString = "lannetec://" + url.Substring("lannetec:".Length);
            }

            var uri = new Uri(uriString);
            var host = uri.Host + uri.AbsolutePath;
            var query = ParseQueryString(uri.Query);

            if (host.StartsWith("resume", StringComparison.OrdinalIgnoreCase))
            {
                query.TryGetValue("session", out var sid);
                // Malformed payloads are dropped entirely: no mode is set, so the app opens
                // normally and no consent dialog can ever appear for them.
                if (!IsBackendSessionId(sid)) return;
                LaunchSessionId = sid;
                CurrentLaunchMode = LaunchMode.WebHandoff;
                // The tool-use id is accepted only alongside v=1 and a non-blank value; otherwise
                // the session is handed off without one.
                if (query.TryGetValue("v", out var hv) && hv == HandoffLinkVersion
                    && query.TryGetValue("tool", out var reqTool) && !string.IsNullOrWhiteSpace(reqTool))
                    LaunchToolUseId = reqTool;
                return;
            }

            if (host.StartsWith("run", StringComparison.OrdinalIgnoreCase))
            {
                query.TryGetValue("job", out var jobId);
                LaunchJobId = jobId;
                CurrentLaunchMode = LaunchMode.WebHandoff;
                return;
            }

            if (host.StartsWith("chat", StringComparison.OrdinalIgnoreCase))
            {
                query.TryGetValue("problem", out var problem);
                LaunchProblem = problem;
                CurrentLaunchMode = LaunchMode.DirectChat;
                return;
            }

            // Back-compat: lannetec://?job=X / lannetec://?id=X
            if (query.TryGetValue("job", out var j) || query.TryGetValue("id", out j))
            {
                LaunchJobId = j;
                CurrentLaunchMode = LaunchMode.WebHandoff;
            }
        }
        catch
        {
            // Leave the current mode if the URI is malformed.
        }
    }

    /// <summary>
    /// Pulls the raw "lannetec:" URI out of a redirected activation: from the structured protocol
    /// activation when present, otherwise from the launch arguments' text. Returns null when
    /// there is none.
    /// </summary>
    private static string? ExtractProtocolUrl(AppActivationArguments e)
    {
        try
        {
            if (e.Data is Windows.ApplicationModel.Activation.IProtocolActivatedEventArgs protocolArgs)
            {
                return protocolArgs.Uri?.ToString();
            }
            if (e.Data is Windows.ApplicationModel.Activation.ILaunchActivatedEventArgs launchArgs)
            {
                var line = launchArgs.Arguments;
                if (string.IsNullOrEmpty(line)) return null;
                // Take the token starting at "lannetec:" up to the next space, tab or quote.
                var start = line.IndexOf("lannetec:", StringComparison.OrdinalIgnoreCase);
                if (start < 0) return null;
                // Trailing quotes are trimmed first; the token then ends at the first space, tab
                // or quote.
                var chars = line.AsSpan(start).TrimEnd('"');
                var end = chars.IndexOfAny([' ', '\t', '"']);
                return end < 0 ? chars.ToString() : chars[..end].ToString();
            }
            return null;
        }
        catch (Exception)
        {
            return null; // no protocol URI to extract is a normal activation, not a failure
        }
    }

    /// <summary>
    /// Accepts only "sess_" followed by a hyphenated ("D" format) GUID whose version nibble is 7;
    /// null, empty or any other shape is rejected.
    /// </summary>
    private static bool IsBackendSessionId(string? id)
        => !string.IsNullOrEmpty(id)
           && id.StartsWith("sess_", StringComparison.Ordinal)
           && Guid.TryParseExact(id.AsSpan(5), "D", out var guid)
           && guid.Version == 7;

    /// <summary>Parses a URL query string ("?a=b&amp;c=d") into a case-insensitive dictionary.</summary>
    private static Dictionary<string, string> ParseQueryString(string query)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrEmpty(query)) return result;
        query = query.TrimStart('?');
        foreach (var pair in query.Split('&'))
        {
            // Splits on the first '=' only, so values may contain '='; pairs with no '=' are
            // dropped, and a repeated key keeps its last value.
            var kv = pair.Split('=', 2);
            if (kv.Length == 2)
            {
                result[Uri.UnescapeDataString(kv[0])] = Uri.UnescapeDataString(kv[1]);
            }
        }
        return result;
    }
}
