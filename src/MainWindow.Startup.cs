/*
 * Startup for the main window: the constructor creates the services, subscribes to their events,
 * sizes and centres the window, fills every label from localized strings and puts up an intro
 * splash, then starts the asynchronous startup sequence without waiting for it. That sequence
 * waits for any pending auth restore, then checks for uninstall mode, then sign-in, then backend
 * reachability. It then resumes a pending restart task or opens the screen for the launch mode.
 * Each branch calls DismissIntroSplashAsync before showing its panel, so the splash and its
 * completion source are shared state between these steps. The fields at the top hold per-window
 * chat, streaming and computer-use state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using QuataLix.Agent;
using QuataLix.Models;
using QuataLix.Services;
using Windows.ApplicationModel.DataTransfer;

namespace QuataLix;

public sealed partial class MainWindow
{
    /// <summary>
    /// Starts true so the first messages stay pinned. The ViewChanged handler updates it as the
    /// user scrolls, and the SizeChanged handler reads it.
    /// </summary>
    private bool _chatPinnedToBottom = true;
    /// <summary>
    /// Session ids use ordinal comparison. Any id in this set makes CanRateSession return false for
    /// that session.
    /// </summary>
    private readonly HashSet<string> _feedbackLimitedSessions = new(StringComparer.Ordinal);
    private readonly List<string> _bufferedAgentMessages = new();
    private string _currentErrorTitle = string.Empty;
    private string _currentErrorMessage = string.Empty;
    private readonly List<string> _cuActionsExecuted = new();
    private readonly List<ComputerUseLogEntry> _cuActionLog = new();
    private readonly HashSet<string> _dispatchedHandoffToolUseIds = new(StringComparer.Ordinal);
    private readonly StringBuilder _streamingText = new();
    private readonly List<RichTextBlock> _streamingClosedSegments = new();
    private readonly List<string> _streamingClosedTexts = new();
    private readonly List<BrokenStreamBubble> _brokenStreamBubbles = new();
    private readonly StringBuilder _thinkingText = new();
    private string _chatStatusLine = string.Empty;
    private string _chatStatusSubline = string.Empty;
    private int _chatHintIndex = -1;
    /// <summary>
    /// MinValue means the hold has already expired for any comparison against the current time.
    /// </summary>
    private DateTime _chatInputFocusHeldUntil = DateTime.MinValue;

    /// <summary>
    /// Rating needs both conditions: a session whose server side is not established, or whose id is
    /// in _feedbackLimitedSessions, cannot be rated.
    /// </summary>
    private bool CanRateSession(Agent.AgentSession session)
        => session.ServerSessionEstablished
           && !_feedbackLimitedSessions.Contains(session.SessionId);

    // True once an action has run this turn or an action card is up.
    private bool SuppressLiveNarration => _actionRanThisTurn || _cuCard != null;

    public MainWindow()
    {
        // Must run before any named XAML element below is touched, because those fields are null
        // until the component is initialized.
        InitializeComponent();

        _apiService = new LannetecApiService();
        _powerShellService = new PowerShellService();
        _persistenceService = new TaskPersistenceService();
        _installationService = new InstallationService();
        _sessionStore = new SessionStoreService();
        _deviceKeyService = new DeviceKeyService();
        // The bundle service is built from the API and device-key services, so those two must be
        // constructed first.
        _bundleService = new LauncherBundleService(_apiService, _deviceKeyService);

        // The returned task is not awaited, so the constructor does not wait for cleanup to
        // finish.
        _sessionStore.CleanupOldSessionsAsync();

        _powerShellService.OutputReceived += OnPowerShellOutput;
        _powerShellService.ErrorReceived += OnPowerShellError;
        _powerShellService.ProgressUpdated += OnPowerShellProgress;
        _powerShellService.HostLineWritten += OnDebugPsConsoleLine;

        ProtocolService.EnsureProtocolRegistered();

        ConfigureWindowSize();
        // With content extended into the title bar, AppTitleBar is registered as the draggable
        // title region.
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(AppTitleBar);

        ApplyLocalizedStrings();
        ApplyVoiceTypingAvailability();
        UpdateMicAvailability();
        ApplySavedTheme();

        // The indicator takes the theme's primary text colour only when the resource is a
        // SolidColorBrush; otherwise it keeps its own colour.
        if (Application.Current.Resources["TextFillColorPrimaryBrush"] is SolidColorBrush primaryBrush)
        {
            ChatStatusIndicator.BracketColor = primaryBrush.Color;
        }

        Motion.AttachInteractiveScale(ChatSendButton, 1.06f, 0.92f);
        Motion.AttachSmoothLayoutShift(ChatTokensInfoButton, 250);

        // Subscribing first and then checking the current state means a Ready state reached before
        // this point still shows the badge.
        UpdateService.Instance.StateChanged += OnUpdateStateChanged;
        if (UpdateService.Instance.State == UpdateState.Ready)
        {
            ShowUpdateBadge();
        }

        // Handlers are queued on the window's DispatcherQueue so the UI updates run on its thread.
        // The direct call that follows applies the channel state that holds right now.
        VersionChannel.Changed += () => DispatcherQueue.TryEnqueue(ApplyVersionChannelState);
        ApplyVersionChannelState();

        _bundleService.LauncherUpdateRequired += (_, required) =>
            DispatcherQueue.TryEnqueue(() => NoteBundleRequiresNewerLauncher(required));
        _bundleService.Settled += (_, _) => DispatcherQueue.TryEnqueue(TryShowPendingUpdateWall);

        Activated += OnWindowActivated;
        ChatInputTextBox.LosingFocus += OnChatInputLosingFocus;

        ShowIntroAnimation();

        // Only a null user, meaning signed out, is handled here. All content panels are hidden and
        // the sign-in panel is shown; a non-null user changes nothing at this point.
        ClerkAuthService.Instance.AuthStateChanged += (_, user) =>
        {
            if (user == null)
            {
                DispatcherQueue.TryEnqueue(() =>
                {
                    ContentPanel.Visibility = Visibility.Collapsed;
                    LoadingPanel.Visibility = Visibility.Collapsed;
                    ErrorPanel.Visibility = Visibility.Collapsed;
                    ChatHistoryNavBorder.Visibility = Visibility.Collapsed;
                    ShowSignInPanel();
                });
            }
        };
    }

    /// <summary>
    /// Besides setting text, this wires the chat scroll, resize and hint-row handlers, so it must
    /// run once, after InitializeComponent.
    /// </summary>
    private void ApplyLocalizedStrings()
    {
        LoadingText.Text = Loc.Get("Loading_Initializing");
        LoadingSubtext.Text = Loc.Get("Loading_ConnectingServers");

        CompactTitleText.Text = Loc.Get("Autopilot_Compact_Title");
        CompactStopText.Text = Loc.Get("Autopilot_Compact_Stop");
        // The localized hint is a format string, and the key combination is inserted as its first
        // argument.
        ToolTipService.SetToolTip(CompactStopButton, string.Format(Loc.Get("Autopilot_Compact_StopHint"), "Shift + Esc"));

        ToolTipService.SetToolTip(ChatTokensInfoButton, Loc.Get("Chat_TokensUsedTooltip"));
        AutomationProperties.SetName(ChatTokensInfoButton, Loc.Get("Chat_TokensUsedTooltip"));
        ChatTokensInfoLabel.Text = Loc.Get("Chat_TokensUsedTooltip");

        var previousHint = Loc.Get("ChatHint_Previous");
        var nextHint = Loc.Get("ChatHint_Next");
        ToolTipService.SetToolTip(ChatHintPrevButton, previousHint);
        ToolTipService.SetToolTip(ChatHintNextButton, nextHint);
        AutomationProperties.SetName(ChatHintPrevButton, previousHint);
        AutomationProperties.SetName(ChatHintNextButton, nextHint);

        ProblemLabel.Text = Loc.Get("FixCard_ProblemLabel");
        StatusText.Text = Loc.Get("FixCard_StatusReady");
        ProgressStatusText.Text = Loc.Get("FixCard_Running");
        ChatProgressStatusText.Text = Loc.Get("FixCard_Running");
        ScriptExpanderText.Text = Loc.Get("FixCard_ViewScript");
        OutputExpanderText.Text = Loc.Get("FixCard_ShowDetails");

        ChatScrollViewer.ContextFlyout = BuildChatContextMenu();
        ChatScrollViewer.ViewChanged += (_, _) =>
        {
            // Counts as pinned when within ChatBottomPinSlack of the end. For example, with
            // ScrollableHeight 1000 and an offset of 1000 minus the slack or more, the view is
            // pinned.
            _chatPinnedToBottom = ChatScrollViewer.VerticalOffset >= ChatScrollViewer.ScrollableHeight - ChatBottomPinSlack;
        };
        ChatScrollViewer.SizeChanged += (_, e) =>
        {
            // Acts only when the view is pinned and the viewport got shorter, for example when the
            // composer grows. Growth or an unpinned view leaves the scroll position alone.
            if (!_chatPinnedToBottom || e.NewSize.Height >= e.PreviousSize.Height)
            {
                return;
            }
            // UpdateLayout first so ScrollableHeight reflects the new size. ChangeView with
            // animation disabled then jumps straight to the new bottom.
            ChatScrollViewer.UpdateLayout();
            ChatScrollViewer.ChangeView(null, ChatScrollViewer.ScrollableHeight, null, true);
        };
        ChatHintRow.RegisterPropertyChangedCallback(UIElement.VisibilityProperty, (_, _) => UpdateChatBottomInset());
        // While the composer is shrunk, its width is recomputed whenever the chat panel resizes.
        ChatPanel.SizeChanged += (_, _) =>
        {
            if (_composerShrunk)
            {
                ApplyComposerWidth(false);
            }
        };

        ExecuteButtonText.Text = Loc.Get("Button_ExecuteFix");
        CopyButtonText.Text = Loc.Get("Button_CopyScript");
        CancelButtonText.Text = Loc.Get("Button_Cancel");
        TryAgainButton.Content = Loc.Get("Button_TryAgain");
        ErrorTitle.Text = Loc.Get("Error_DefaultTitle");

        FeedbackTitleText.Text = Loc.Get("Feedback_Title");
        FeedbackRatingLabel.Text = Loc.Get("RateFlyout_Title");
        AutomationProperties.SetName(FeedbackRatingControl, Loc.Get("RateFlyout_Title"));
        FeedbackSubmitText.Text = Loc.Get("Feedback_Send");
        FeedbackSkipText.Text = Loc.Get("Feedback_Skip");
        FeedbackRatingSavedText.Text = Loc.Get("Feedback_RatingSaved");
        FeedbackTellUsMoreText.Text = Loc.Get("Feedback_TellUsMore");
        FeedbackCommentsBox.PlaceholderText = Loc.Get("Feedback_CommentsPlaceholder");
        AutomationProperties.SetName(FeedbackCommentsBox, Loc.Get("Feedback_TellUsMore"));

        UninstallTitleText.Text = Loc.Get("Uninstall_Title");
        UninstallSubtitleText.Text = Loc.Get("Uninstall_Subtitle");
        UninstallConfirmText.Text = Loc.Get("Uninstall_Confirm");
        UninstallCancelText.Text = Loc.Get("Uninstall_Cancel");
        UninstallRemoveDataText.Text = Loc.Get("Uninstall_RemoveData");

        SetChatHeader(Loc.Get("Chat_StatusIdle"), Loc.Get("Chat_SubtextIdle"));

        RateHubText.Text = Loc.Get("Button_RateChat");
        RateFlyoutTitleText.Text = Loc.Get("RateFlyout_Title");
        RateFlyoutSendText.Text = Loc.Get("Feedback_Send");
        RateFlyoutCommentsBox.PlaceholderText = Loc.Get("Feedback_CommentsPlaceholder");
        RateFlyoutReviewedText.Text = "✓ " + Loc.Get("Feedback_ReadByTeam");
        RateFlyoutHistoryTitle.Text = Loc.Get("Feedback_PreviousRatings");
        AutomationProperties.SetName(RateFlyoutStars, Loc.Get("RateFlyout_Title"));
        AutomationProperties.SetName(RateFlyoutCommentsBox, Loc.Get("Feedback_TellUsMore"));
        GeneralFeedbackThanksTip.Title = Loc.Get("Feedback_Thanks");

        ChatInputTextBox.PlaceholderText = Loc.Get("Chat_InputPlaceholder");
        ChatInputLimitText.Text = Loc.Get("Chat_InputLimitReached");
        AutomationProperties.SetName(ChatSendButton, Loc.Get("Chat_SendButtonAccessibleName"));
        AutomationProperties.SetName(ChatInputTextBox, Loc.Get("Chat_InputPlaceholder"));
        AutomationProperties.SetName(ChatMicButton, Loc.Get("Speech_DictateButton"));
        RefreshMicTooltip();

        ToolTipService.SetToolTip(RateChatHubButton, Loc.Get("Tooltip_RateChat"));
        AutomationProperties.SetName(RateChatHubButton, Loc.Get("Tooltip_RateChat"));

        NewChatNavItemText.Text = Loc.Get("Tooltip_NewConversation");
        SettingsNavItemText.Text = Loc.Get("Tooltip_Settings");
        FeedbackNavItemText.Text = Loc.Get("Feedback_NavLabel");

        SignInTitleText.Text = Loc.Get("SignIn_Title");
        SignInSubtitleText.Text = Loc.Get("SignIn_Subtitle");
        SignInButtonText.Text = Loc.Get("SignIn_ButtonLabel");
        SignInBrowserHintText.Text = Loc.Get("SignIn_BrowserHint");
        SignInWaitingTitleText.Text = Loc.Get("SignIn_WaitingTitle");
        SignInWaitingSubtitleText.Text = Loc.Get("SignIn_WaitingSubtitle");
        SignInCancelText.Text = Loc.Get("Button_Cancel");
    }

    private void ShowIntroAnimation()
    {
        // The completion source lets DismissIntroSplashAsync wait for the splash animation.
        // TrySetResult ignores any further AnimationCompleted events instead of throwing.
        _introSplash = new IntroSplash();
        _introSplashAnimationDone = new TaskCompletionSource();
        _introSplash.AnimationCompleted += (_, _) => _introSplashAnimationDone.TrySetResult();
        RootGrid.Children.Add(_introSplash);
        Grid.SetRowSpan(_introSplash, 2);
        // The task is discarded; InitializeAsync catches its own exceptions and shows them as an
        // error panel.
        _ = RunStartupInitializationAsync();
    }

    private async Task RunStartupInitializationAsync()
    {
        // Waiting here lets IsSignedIn reflect a restored session. A failed restore is swallowed
        // so startup still proceeds and falls through to the sign-in check.
        if (App.AuthRestoreTask != null)
        {
            _introSplash?.ShowStatus(Loc.Get("Loading_Initializing"));
            try
            {
                await App.AuthRestoreTask;
            }
            catch (Exception)
            {
            }
        }
        await InitializeAsync();
    }

    private void ConfigureWindowSize()
    {
        Title = "Lannetec";

        // The AppWindow is reached through the native window handle, and its Closing event is
        // hooked here.
        var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
        var windowId = Microsoft.UI.Win32Interop.GetWindowIdFromWindow(hwnd);
        _appWindow = AppWindow.GetFromWindowId(windowId);
        var appWindow = _appWindow;
        appWindow.Closing += OnAppWindowClosing;

        try
        {
            // The icon is set only when the file exists, and any failure leaves the default icon.
            var iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "lannetec.ico");
            if (File.Exists(iconPath))
            {
                appWindow.SetIcon(iconPath);
            }
        }
        catch
        {
        }

        SetMinimumWindowSize(hwnd);

        // Preferred sizes are in 96-DPI units. At 144 DPI the scale is 1.5, so each preferred
        // dimension is multiplied by 1.5 and then capped at the work area.
        var scale = GetDpiForWindow(hwnd) / 96d;
        var displayArea = DisplayArea.GetFromWindowId(windowId, DisplayAreaFallback.Primary);
        var width = Math.Min((int)(PreferredWindowWidth * scale), displayArea.WorkArea.Width);
        var height = Math.Min((int)(PreferredWindowHeight * scale), displayArea.WorkArea.Height);
        appWindow.Resize(new Windows.Graphics.SizeInt32(width, height));

        // Centres the window in the work area. A 1920-wide area at X 0 with a 1200-wide window
        // gives offset 360, so the left edge lands at 360.
        var offsetX = (displayArea.WorkArea.Width - width) / 2;
        var offsetY = (displayArea.WorkArea.Height - height) / 2;
        appWindow.Move(new Windows.Graphics.PointInt32(displayArea.WorkArea.X + offsetX, displayArea.WorkArea.Y + offsetY));
    }

    private async Task DismissIntroSplashAsync()
    {
        // Returns at once if the splash is already gone, so every startup branch and the error
        // path can call this safely more than once.
        if (_introSplash == null)
        {
            return;
        }
        if (_introSplashAnimationDone != null)
        {
            await _introSplashAnimationDone.Task;
        }
        // Checked again after the await, because another caller waiting on the same task may
        // already have taken and cleared the splash.
        if (_introSplash == null)
        {
            return;
        }

        var splash = _introSplash;
        // The field is cleared before the fade so that calls made during the fade return
        // immediately.
        _introSplash = null;
        splash.PrepareLogoConnectedAnimation();
        TitleBarLogo.Opacity = 1d;
        // The splash prepares the logo animation, which is then started on the title bar logo. If
        // no animation by that key exists, the null-conditional skips it and the logo simply
        // appears.
        ConnectedAnimationService.GetForCurrentView().GetAnimation("LogoAnimation")?.TryStart(TitleBarLogo);
        await splash.FadeOutAsync();
        RootGrid.Children.Remove(splash);
    }

    private async Task InitializeAsync()
    {
        try
        {
            // Uninstall mode is checked before sign-in, so uninstalling works without an account.
            if (App.CurrentLaunchMode == LaunchMode.Uninstall)
            {
                await DismissIntroSplashAsync();
                ShowUninstallPanel();
                return;
            }

            if (!ClerkAuthService.Instance.IsSignedIn)
            {
                await DismissIntroSplashAsync();
                ShowSignInPanel();
                return;
            }

            // Progress text goes to the splash while it is still up; otherwise the loading panel
            // is used.
            if (_introSplash != null)
            {
                _introSplash.ShowStatus(Loc.Get("Loading_ConnectingServers"));
            }
            else
            {
                ShowLoading(Loc.Get("Loading_Initializing"), Loc.Get("Loading_ConnectingServers"));
            }

            // Passing default supplies no cancellation token, so the probe runs until it
            // completes.
            var probeResult = await _apiService.ProbeBackendAsync(default);
            if (probeResult == BackendProbeResult.AuthFailed)
            {
                // The audit log call is not awaited, so startup does not wait for it.
                new AuditLogService().LogAppEventAsync("backend-probe", "auth_failed", 0L, null, null);
                await DismissIntroSplashAsync();
                ShowSignInPanel();
                return;
            }
            if (probeResult == BackendProbeResult.Unreachable)
            {
                new AuditLogService().LogAppEventAsync("backend-probe", "unreachable", 0L, null, null);
                await DismissIntroSplashAsync();
                ShowConnectivityGate();
                return;
            }

            await DismissIntroSplashAsync();

            // A pending restart task takes priority over the launch mode, and its job id is stored
            // before resuming.
            if (App.PendingRestartTask != null)
            {
                _currentJobId = App.PendingRestartTask.JobId;
                await ResumeAfterRestartAsync(App.PendingRestartTask);
                return;
            }

            // Only DirectChat and WebHandoff open a screen here; Uninstall has already returned
            // above, and any other mode leaves the window as it is after the splash is dismissed.
            switch (App.CurrentLaunchMode)
            {
                case LaunchMode.DirectChat:
                    await InitializeChatModeAsync(App.LaunchProblem, false);
                    break;
                case LaunchMode.WebHandoff:
                    await ResumeWebHandoffAsync();
                    break;
            }
        }
        catch (Exception ex)
        {
            // The splash is dismissed first so it does not cover the error panel; if it is already
            // gone, the call returns immediately.
            await DismissIntroSplashAsync();
            ShowError(Loc.Get("Error_InitFailed"), string.Format(Loc.Get("Error_CouldNotStartLannetecFormat"), ex.Message));
        }
    }
}
