using System;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using Windows.Graphics;
using WinRT.Interop;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml.Documents;
using Windows.UI;
using Windows.Security.Authentication.Web;
using Microsoft.UI.Windowing;
using Windows.System;
using DispatcherQueueTimer = Microsoft.UI.Dispatching.DispatcherQueueTimer;
using DispatcherQueuePriority = Microsoft.UI.Dispatching.DispatcherQueuePriority;
using QuataLix.Agent;
using QuataLix.Services;
using QuataLix.Components;
using Windows.UI.ViewManagement;
using Microsoft.UI.Xaml.Input;

namespace QuataLix
{
    public sealed partial class MainWindow : Window
    {
        // Fires after the intro splash's closing fade-out completes (the splash
        // hides *before* the thin line animation, so we can't key off the grid's
        // Visibility). Awaited activation-time sequences gate themselves here.
        private IntroSplash _introSplash;
        /// <summary>
        /// Completed once the intro splash's closing fade-out ends; activation-time sequences await
        /// this task rather than checking the splash grid's visibility.
        /// </summary>
        private TaskCompletionSource _introSplashAnimationDone;

        private readonly LannetecApiService _apiService;
        private readonly PowerShellService _powerShellService;
        private readonly TaskPersistenceService _persistenceService;
        private readonly InstallationService _installationService;
        private readonly SessionStoreService _sessionStore;
        private readonly DeviceKeyService _deviceKeyService;
        private readonly LauncherBundleService _bundleService;
        private LannetecAgent? _agent;
        private CancellationTokenSource? _chatCts;
        private AppWindow? _appWindow;
        private string? _currentJobId;
        private string _currentScript = "";
        private bool _isExecuting;
        private bool _isChatProcessing;
        // Coalesces explicit per-frame scroll requests (e.g. the pre-settle growth nudge) into one
        // ScrollToEnd at the next render tick, instead of a blocking read + synchronous move each frame.
        private bool _chatScrollPending;
        // Distance from the bottom of the chat that still counts as "at the bottom",
        // so small viewport changes don't unpin auto-scrolling.
        private const double ChatBottomPinSlack = 24;
        private double _chatBottomInset;
        private double _chatTopInset;
        private bool _chatEnded;
        private ScriptInfo? _currentScriptInfo;
        private int? _feedbackRating;
        private string? _feedbackPanelFeedbackId;
        private bool _rateFlyoutLoading;
        private DispatcherTimer? _generalThanksTimer;
        private FrameworkElement? _feedbackSuccessView;

        // Shimmer for long-running tool actions (start-autopilot, run-server,
        // wait-for-server, get-silent-update-status, ...). A timer swaps the generic
        // shimmer label for an action-aware long-running message and updates the
        // persistent current-action pill and its counter.
        private DispatcherTimer? _longRunningTimer;
        // The long-running status line's last flip (AnimateProgressStatusFlip).
        private Storyboard? _statusFlipStoryboard;
        private int _longRunningTickCount;
        private TextBlock? _currentActionPillText;
        private string? _currentActionPillName;
        private int _currentActionPillAttempt;
        // Container Border for the current-action pill in the chat panel.
        private Border? _currentActionPill;

        // Dynamic composer halo: a DropShadow behind ChatComposerHalo, plus the
        // glow storyboard and the timer driving its color washes.
        private DropShadow? _composerHalo;
        private Storyboard? _composerGlowStoryboard;
        private DispatcherTimer? _composerWashTimer;

        // True between a tool call's start and completion events. Lets the
        // thinking-block finalize decision defer its "done" settle when a chip
        // is already in flight.
        private bool _actionRunning;
        private string? _activeChatNavId;
        // The open choice prompt (guided-workflow step or Computer Use plan),
        // retired once the user answers it — chip click, typed-reply route,
        // outage-failure path, or window close. Without this a superseded
        // prompt stayed interactive and a stale click announced a sent choice
        // that never happened.
        private Action? _retireLiveChoicePrompt;
        private bool _actionRanThisTurn;
        /// <summary>
        /// Awaited before later persistence or restart steps, so that a restart snapshot is written
        /// completely before anything that depends on it reads it.
        /// </summary>
        private Task _restartPersistTask;
        private bool _postRestartResolved;
        private Panel? _suggestionChipsContainer;
        private bool _suppressNavSelectionChanged;
        private bool _suppressChatSelectionSync;
        private bool _pendingSuggestionChips;
        private ComputerUseCard? _cuCard;
        private ComputerUseOutcome? _cuLastOutcome;

        // Connectivity gate — true while the launcher is stuck on a
        // non-retryable network problem (VPN). The panel shows the dedicated
        // gate UI rather than the generic error layout and auto-retry is
        // suppressed.
        private bool _connectivityGateActive;
        // True while a CheckForUpdatesAndSyncAsync retry loop is sleeping on its
        // delay, so a second un-gate reason (auth gate) can't spawn a second
        // loop.
        private bool _connectivityRetryLoopRunning;
        private CancellationTokenSource? _signInCts;

        // Token-by-token rendering of the assistant's live text into a
        // streaming bubble, repainted on a render timer when marked dirty.
        private Border? _streamingBubble;
        private StackPanel? _streamingColumn;
        private RichTextBlock? _streamingRtb;
        private DispatcherQueueTimer? _streamingRenderTimer;
        private bool _streamingRenderDirty;

        /// <summary>The agent's reasoning ("Thinking…") — a single collapsible
        /// section rendered above the final response, collecting the turn's
        /// reasoning text into one <see cref="RichTextBlock"/>.</summary>
        private FrameworkElement? _thinkingSection;
        private RichTextBlock? _thinkingRtb;
        private Paragraph? _thinkingParagraph;
        private ScrollViewer? _thinkingScroller;
        private Rectangle? _thinkingTopFade;
        private Rectangle? _thinkingDivider;
        private ProgressRing? _thinkingRing;
        private FontIcon? _thinkingDoneIcon;

        /// <summary>Title of the thinking card's header — "Thinking…" while the
        /// reasoning streams, "Thought for {N}s" once it settles.</summary>
        private TextBlock? _thinkingHeaderText;

        /// <summary>The card's settle action — flips the header to "Thought for
        /// {N}s", swaps the ring for the static check, and freezes the elapsed
        /// clock.</summary>
        private Action? _thinkingSettleCard;

        /// <summary>How many characters of <see cref="_thinkingRtb"/>'s document are
        /// revealed (visible) this turn — the typewriter cursor. <c>int.MaxValue</c>
        /// reveals the whole document — the idle/reset state.</summary>
        private int _thinkingRevealedLength = int.MaxValue;

        /// <summary>Set once the turn's final message has settled the reasoning card with its stored duration; later typewriter drains must not overwrite it with the turn-end guess. Reset per turn.</summary>
        private bool _thinkingFinalizePending;

        /// <summary>The thinking-typewriter's own clock: reveals the reasoning step by step at the
        /// <see cref="ThinkingTypeIntervalMs"/> cadence, and after the settle drains the rest at
        /// <see cref="ThinkingFinishIntervalMs"/>.</summary>
        private DispatcherQueueTimer? _thinkingTypeTimer;

        /// <summary>Animated "Thinking" dots that show from when Send is
        /// clicked until the first response arrives, so the chat has immediate life
        /// instead of sitting blank while the agent boots and runs its first tool.</summary>
        private Border? _chatProcessingIndicator;

        // Interval between reasoning-typewriter steps.
        private const int ThinkingTypeIntervalMs = 110;

        // Once the chip is settled (done) the typewriter drains the rest of the
        // reasoning at this — much faster — cadence.
        private const int ThinkingFinishIntervalMs = 45;

        /// <summary>
        /// Fixed rather than measured; the typewriter reveal clips its text to this height.
        /// </summary>
        private const double ThinkingPreviewHeight = 36; // Explicit; typewriter clips to it.
        private const double ThinkingTextGap = 8; // Gap between the header ring and the "Thinking…" text.
        private const double BubblePaddingX = 14; // The message bubble's own horizontal inset of the chat column. The thinking section's divider and text are inset so they start at the bubble's inner edge — the response text's position.
        /// <summary>
        /// The fade covers the whole 36-pixel preview, so only the newest line is shown at full
        /// opacity.
        /// </summary>
        private const double ThinkingFadeHeight = ThinkingPreviewHeight; // The thinking viewport's top fade matches the preview height.

        /// <summary>The chat input box's opacity while an agent call is in flight.</summary>
        private const double ChatInputBusyOpacity = 0.55;

        /// <summary>Height caps of the reply bubble whose thinking strip is collapsed or expanded.</summary>
        private const double ChatBubbleCollapsedMaxHeight = 1600;
        private const double ChatBubbleExpandedMaxHeight = 2000;

        /// <summary>The hints shown in turn above the composer; the dictation hint is skipped while the mic is hidden.</summary>
        private static readonly string[] ChatHintKeys =
        {
            "ChatHint_ShiftEnter",
            "ChatHint_Dictate",
            "ChatHint_CopyMessage",
            "ChatHint_PastChats",
            "ChatHint_StopAutopilot",
        };

        /// <summary>Compact autopilot panel's status dot and glow: the accent green while it runs, amber while paused.</summary>
        private readonly Windows.UI.Color _glowRunningColor = Windows.UI.Color.FromArgb(255, 16, 185, 129);
        private readonly Windows.UI.Color _glowPausedColor = Windows.UI.Color.FromArgb(255, 245, 158, 11);

        /// <summary>The composer is shown ready to type a short reply (after the autopilot consent card) rather than dimmed for the running turn.</summary>
        private bool _quickReplyMode;

        /// <summary>Delay before the busy state of the input box is cleared.</summary>
        private const int ChatInputBusyClearDelayMs = 400;

        /// <summary>
        /// Incremented on each busy transition; a delayed clear acts only when the generation still
        /// matches, so a newer call in flight stays dimmed.
        /// </summary>
        private int _chatInputBusyGeneration;

        // Composer width: shrunk while idle, widened toward the full width
        // while the user is typing.
        private const double ComposerShrunkWidthFactor = 0.78;
        /// <summary>
        /// On a 400-pixel-wide column, 0.78 gives 312, so the 320 floor applies instead.
        /// </summary>
        private const double ComposerShrunkMinWidth = 320; // Never so narrow the inner content (suggestion row + action buttons) gets crushed at small window widths.
        private const int ComposerWidthAnimationMs = 380;
        /// <summary>
        /// The width animation first travels 14 pixels past the target, then settles back to it.
        /// </summary>
        private const double ComposerWidthOvershootPx = 14; // How far past the destination the width animation first travels before backing off and settling.
        private bool _composerShrunk;
        private Storyboard? _composerWidthAnim;

        private const string DecisionCardQuestionGlyph = "\uE897";
        private const string DecisionCardRestartGlyph = "\uE777";

        /// <summary>Gap between the decision card's severity-icon badge and
        /// its bold title text.</summary>
        private const double SeverityBadgeTitleGap = 10;

        private bool _windowActivated;

        /// <summary>One-shot request to move keyboard focus into the chat input once the window has been activated.</summary>
        private bool _focusChatInputWhenActivated;

        /// <summary>Generation id stamped each time <see cref="_focusChatInputWhenActivated"/> is armed, so a stale claim (e.g. from a repeated hotkey press) is applied only once.</summary>
        private int _chatInputClaimGeneration;

        /// <summary>The window was activated by the user while the claim was still pending; the claim then gives up instead of stealing focus.</summary>
        private bool _chatInputClaimSurrendered;

        /// <summary>How long keystrokes are trusted to belong to the (re)activated window's chat input.</summary>
        private const int ChatInputFocusHoldMs = 1000;

        /// <summary>Delays of the chat input's focus claim, one step each; 0 waits for the next layout pass.</summary>
        private static readonly int[] ChatInputClaimScheduleMs = { 0, 250, 250 };

        // Settings / update state.
        private bool _isSettingsOpen;
        private bool _updateRequiredPromptShown;
        private bool _conversationHasContent;
        private bool _restoringHistory;
        // Manual restart-to-update prompt is open. Blocks re-prompting and a
        // concurrent confirmation while the one-click handoff is still in
        // flight.
        private bool _restartToUpdatePromptOpen;
        // The stop-task confirmation is open (ConfirmStopTaskAsync).
        private bool _stopTaskPromptOpen;
        // Effective launcher-version floor, raised to the bundle's version
        // marker whenever that is newer.
        private Version _bundleFloor;
        // Last value logged by the app-update decision line, so identical
        // decisions are not logged again.
        private string _lastLoggedVersionDecision;
        // Settings nav badge pulse — runs while a required update is pending.
        private Storyboard _updateBadgePulse;
        private SettingsPage? _settingsPage;
        // Lazily-built Third-Party Notices reader, shown on top of the About
        // tab. Null until first shown.
        private ThirdPartyNoticesPage? _thirdPartyNoticesPage;

        // Chat pane width thresholds — expand above one width, collapse below
        // a lower one, so resizing near the edge doesn't flicker.
        private const double ChatPaneExpandWidth = 1048;
        /// <summary>
        /// The 48-pixel gap between the expand and collapse widths keeps the pane from toggling on
        /// every resize step near the boundary; between 1000 and 1048 the previous state holds.
        /// </summary>
        private const double ChatPaneCollapseWidth = 1000;
        /// <summary>
        /// Null until the first layout pass, so that pass always applies one state.
        /// </summary>
        private bool? _chatPaneIsWide;
        private DispatcherQueueTimer? _paneShiftResumeTimer;
        // Last parked tool-call list applied (null until the first successful
        // parked-tool-calls fetch).
        private ParkedToolCalls? _lastFetchedParkedToolCalls;

        // Name of the agent's built-in start-autopilot tool. Lannetec's flow hands
        // off when this tool starts.
        private const string AutopilotHandoffTool = "start-autopilot";

        // The agent's lower-level screen/keyboard/mouse tool.
        private const string ComputerTool = "computer";

        // Notice the agent surfaces when the conversation has approached
        // its context limit — the drop-and-restart trigger.
        private const string ContextLimitNotice = "contextLimit";


        /// <summary>Minimum width the window can be dragged to.</summary>
        private const int MinWindowWidth = 900;

        /// <summary>Minimum height the window can be dragged to.</summary>
        private const int MinWindowHeight = 600;

        /// <summary>The window size the launcher opens at, and the size it returns
        /// to after leaving compact mode.</summary>
        private const int PreferredWindowWidth = 950;

        /// <summary>See <see cref="PreferredWindowWidth"/>.</summary>
        private const int PreferredWindowHeight = 950;

        /// <summary>Size of the compact autopilot window.</summary>
        private const int CompactWindowWidth = 250;
        private const int CompactWindowHeight = 220;

        private bool _compactWindowMode;

        // Window subclass callback, held in a field so the delegate isn't collected.
        private SUBCLASSPROC? _subclassProc;
        /// <summary>
        /// Handled in the subclass procedure to enforce MinWindowWidth and MinWindowHeight; the
        /// limits are in logical pixels, so they have to be scaled by the window DPI.
        /// </summary>
        private const int WM_GETMINMAXINFO = 0x0024;

        // DWM rounded-corner preference.
        private const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
        private const int DWMWCP_DEFAULT = 0;
        private const int DWMWCP_ROUND = 2;

        // Global Shift+Esc hotkey that stops autopilot.
        private const int WM_HOTKEY = 0x0312;
        /// <summary>
        /// Identifies this window's hotkey registration; the same id must be passed to
        /// UnregisterHotKey to release Shift+Esc.
        /// </summary>
        private const int AutopilotStopHotkeyId = 2583;
        private const uint MOD_SHIFT = 0x0004;
        /// <summary>
        /// MOD_NOREPEAT keeps a held Shift+Esc from firing WM_HOTKEY repeatedly, so the stop action
        /// runs once per press.
        /// </summary>
        private const uint MOD_NOREPEAT = 0x4000;
        private const uint VK_ESCAPE = 0x1B;
        /// <summary>
        /// Set only when RegisterHotKey succeeds; registration fails if another process already
        /// holds Shift+Esc, so unregistering must depend on this flag.
        /// </summary>
        private bool _autopilotStopHotkeyRegistered;

        /// <summary>
        /// With MONITOR_DEFAULTTONEAREST, MonitorFromWindow always returns a monitor, even when the
        /// window lies off-screen.
        /// </summary>
        private const uint MONITOR_DEFAULTTONEAREST = 2;

        // Window state saved before switching to compact mode and restored afterwards.
        private RectInt32? _savedWindowRect;
        private bool _savedWasMaximized;
        private bool _savedAlwaysOnTop;
        private bool _savedHasBorder;
        private bool _savedHasTitleBar;
        private bool _savedIsResizable;
        private bool _savedIsMinimizable;
        private bool _savedIsMaximizable;
        private Color? _savedCaptionBg;
        private Color? _savedCaptionInactiveBg;
        private Color? _savedCaptionFg;

        /// <summary>
        /// Guards the transition so a second request to enter compact mode cannot overwrite the
        /// saved state with compact-mode values.
        /// </summary>
        private bool _inCompactMode;

        private bool _chatPaneAutoSizeSuspended;

        // Compact panel glow and status-dot animations.
        private Storyboard? _glowOuterStoryboard;
        private Storyboard? _glowInnerStoryboard;
        private Storyboard? _statusDotStoryboard;

        /// <summary>
        /// The subclass installed here receives raw window messages such as WM_GETMINMAXINFO and
        /// WM_HOTKEY before the framework's own handling; DefSubclassProc passes on anything not
        /// consumed.
        /// </summary>
        [DllImport("Comctl32.dll", SetLastError = true)]
        private static extern bool SetWindowSubclass(IntPtr hWnd, SUBCLASSPROC pfnSubclass, IntPtr uIdSubclass, IntPtr dwRefData);

        [DllImport("Comctl32.dll", SetLastError = true)]
        private static extern IntPtr DefSubclassProc(IntPtr hWnd, uint uMsg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Returns 96 at 100% scaling, so 144 means 150%, and the 900 x 600 minimum becomes 1350 x
        /// 900 physical pixels.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern uint GetDpiForWindow(IntPtr hWnd);

        /// <summary>
        /// DWMWA_WINDOW_CORNER_PREFERENCE takes a 4-byte int, so valueSize is sizeof(int);
        /// DWMWCP_ROUND and DWMWCP_DEFAULT toggle rounding when entering and leaving compact mode.
        /// </summary>
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int valueSize);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);

        /// <summary>
        /// The MONITORINFO cbSize field must be set to the struct size before this call, or the
        /// call fails.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO lpmi);
    }
}
