/*
 * Holds the main window's named visual elements as private fields, grouped by screen area, and
 * connects their events to the window's handler methods. The areas are the title bar, compact
 * autopilot panel, chat history, chat, composer, rating flyout, uninstall, feedback, error,
 * execution and sign-in panels. The fields carry no initializers, so each is null until assigned.
 * HookUpElementEvents dereferences every control it subscribes to, so it has to run after all of
 * them exist for clicks, taps and typing to reach their handlers. After that, user actions flow
 * from these controls straight into handler methods of the same partial class.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using QuataLix.Components;

namespace QuataLix;

public sealed partial class MainWindow : Window
{
    // ── Window chrome and top-level areas ──
    private Grid RootGrid;
    /// <summary>
    /// Like every field in this class, this reference starts as null, so any member that touches it
    /// before it is assigned throws NullReferenceException.
    /// </summary>
    private Grid AppTitleBar;
    private Grid MainContentArea;
    private BracketLogo TitleBarLogo;

    // ── Compact autopilot panel ──
    private Grid CompactAutopilotPanel;
    private CompositeTransform CompactPanelTransform;
    private Grid CompactGlowOuter;
    private Border CompactGlowInner;
    private Grid CompactTitleBar;
    private Button CompactStopButton;
    private TextBlock CompactStopText;
    private ContentControl CompactCardHost;
    private Ellipse CompactStatusDot;
    private TextBlock CompactTitleText;
    private ScaleTransform CompactStatusDotScale;

    // ── Overlays ──
    private GuidedTour TourOverlay;
    private TeachingTip GeneralFeedbackThanksTip;

    // ── Main panels ──
    private Grid LoadingPanel;
    private Grid SignInPanel;
    private Grid ContentPanel;
    private Grid ErrorPanel;
    private Grid FeedbackPanel;
    private Grid UninstallPanel;
    private Grid SettingsPanel;
    private Grid ChatPanel;
    private TranslateTransform SettingsPanelTranslate;

    // ── Chat history navigation ──
    private Border ChatHistoryNavBorder;
    private NavigationView ChatHistoryNav;
    private NavigationViewItem NewChatNavItem;
    private TextBlock NewChatNavItemText;
    private NavigationViewItem FeedbackNavItem;
    private TextBlock FeedbackNavItemText;
    private NavigationViewItem SettingsNavItem;
    private InfoBadge SettingsUpdateBadge;
    private AnimatedIcon SettingsAnimatedIcon;
    private TextBlock SettingsNavItemText;

    // ── Chat ──
    private Border ChatHeaderCard;
    private ScrollViewer ChatScrollViewer;
    private Border ChatHintRow;
    private TextBlock ChatHintText;
    private Button ChatHintPrevButton;
    private Button ChatHintNextButton;
    private StackPanel ChatMessagesPanel;
    private LannetecMorph ChatStatusIndicator;
    private TextBlock ChatStatusText;
    private TextBlock ChatStatusSubtext;
    private TextBlock ChatStatusSubtextReminder;
    private TranslateTransform ChatStatusSubtextReminderTranslate;
    private TranslateTransform ChatStatusSubtextTranslate;

    // ── Debug PowerShell console ──
    private Border DebugPsConsolePanel;
    private ScrollViewer DebugPsConsoleScroll;
    private TextBlock DebugPsConsoleStatus;
    private TextBox DebugPsConsoleText;
    private Button DebugPsConsoleCopyButton;
    private Button DebugPsConsoleClearButton;
    private Button DebugPsConsoleToggleButton;
    private FontIcon DebugPsConsoleToggleIcon;
    private TextBlock DebugPsConsoleToggleLabel;

    // ── Chat composer ──
    private Grid ChatComposerGlow;
    private Border ChatComposerCard;
    private Border ChatComposerTint;
    private TextBlock ChatInputLimitText;
    private TextBox ChatInputTextBox;
    private StackPanel ChatComposerProgressRow;
    private Button ChatMicButton;
    private Button ChatSendButton;
    private FontIcon SendIcon;
    private ProgressBar ChatExecutionProgressBar;
    private TextBlock ChatProgressStatusText;
    private TextBlock ChatProgressPercentText;
    private Grid ChatComposerHalo;
    private Rectangle ChatComposerGlowRing;

    // ── Tokens and rating flyout ──
    private Button ChatTokensInfoButton;
    private TextBlock ChatTokensInfoLabel;
    private TextBlock ChatTokensValueText;
    private Button RateChatHubButton;
    private FontIcon RateHubIcon;
    private TextBlock RateHubText;
    private FontIcon RateHubReviewedIcon;
    private Flyout RateChatFlyout;
    private TextBlock RateFlyoutTitleText;
    private TextBlock RateFlyoutStatusText;
    private TextBox RateFlyoutCommentsBox;
    private StackPanel RateFlyoutHistorySection;
    private TextBlock RateFlyoutHistoryTitle;
    private StackPanel RateFlyoutHistoryPanel;
    private TextBlock RateFlyoutReviewedText;
    private Button RateFlyoutSendButton;
    private TextBlock RateFlyoutSendText;
    private RatingControl RateFlyoutStars;
    private TextBlock RateFlyoutSavedInline;

    // ── Uninstall ──
    private StackPanel UninstallContentStack;
    private TextBlock UninstallTitleText;
    private TextBlock UninstallSubtitleText;
    private TextBlock UninstallStatusText;
    private ProgressBar UninstallProgressBar;
    private CheckBox UninstallRemoveDataCheck;
    private StackPanel UninstallButtonsPanel;
    private Button UninstallConfirmButton;
    private Button UninstallCancelButton;
    private TextBlock UninstallCancelText;
    private TextBlock UninstallConfirmText;
    private TextBlock UninstallRemoveDataText;

    // ── Feedback ──
    private StackPanel FeedbackContentStack;
    private TextBlock FeedbackTitleText;
    private StackPanel FeedbackTextStep;
    private Button FeedbackSkipButton;
    private Button SubmitFeedbackButton;
    private TextBlock FeedbackSubmitText;
    private FontIcon FeedbackSendIcon;
    private ProgressRing FeedbackSendProgress;
    private TextBlock FeedbackSkipText;
    private TextBlock FeedbackTellUsMoreText;
    private TextBox FeedbackCommentsBox;
    private TextBlock FeedbackRatingSavedText;
    private TextBlock FeedbackRatingLabel;
    private RatingControl FeedbackRatingControl;

    // ── Error ──
    private StackPanel ErrorContentStack;
    private TextBlock ErrorTitle;
    private TextBlock ErrorMessage;
    private Button TryAgainButton;
    private Button SendBugReportButton;

    // ── Execution content ──
    private Border ProgressBarPanel;
    private HyperlinkButton ExecReportLink;
    private Button ExecuteButton;
    private Button CopyButton;
    private Button CancelButton;
    private TextBlock CancelButtonText;
    private TextBlock CopyButtonText;
    private FontIcon ExecuteIcon;
    private TextBlock ExecuteButtonText;
    private TextBlock ExecReportLinkText;
    private ProgressBar ExecutionProgressBar;
    private TextBlock ProgressPercentText;
    private TextBlock ProgressStatusText;
    private TextBlock ProgressStatusReminder;
    private TranslateTransform ProgressStatusReminderTranslate;
    private TranslateTransform ProgressStatusTextTranslate;
    private Expander ScriptExpander;
    private Expander OutputExpander;
    private TextBlock OutputExpanderText;
    private ScrollViewer OutputScrollViewer;
    private RichTextBlock OutputContent;
    private TextBlock ScriptExpanderText;
    private ScrollViewer ScriptScrollViewer;
    private TextBlock ScriptContent;
    private Border StatusIndicator;
    private TextBlock StatusText;
    private TextBlock JobIdText;
    private TextBlock ProblemLabel;
    private TextBlock ProblemText;

    // ── Sign-in ──
    private StackPanel SignInContentStack;
    private StackPanel SignInIdlePanel;
    private StackPanel SignInWaitingPanel;
    private Button SignInCancelButton;
    private TextBlock SignInCancelText;
    private TextBlock SignInWaitingTitleText;
    private TextBlock SignInWaitingSubtitleText;
    private Button SignInWallButton;
    private TextBlock SignInBrowserHintText;
    private TextBlock SignInButtonText;
    private TextBlock SignInTitleText;
    private TextBlock SignInSubtitleText;

    // ── Loading ──
    private TextBlock LoadingText;
    private TextBlock LoadingSubtext;

    /// <summary>Attaches the window's control events to their handlers.</summary>
    private void HookUpElementEvents()
    {
        // Each += adds one more subscriber, so calling this method a second time would attach
        // every handler again and make each event run its handler twice. A field that is still
        // null at this point throws NullReferenceException, and the subscriptions after it are
        // never made.
        TourOverlay.Finished += OnTourFinished;

        // CompactStopButton is the only control of the compact autopilot panel that gets a handler
        // in this method.
        CompactStopButton.Click += OnCompactStopClick;

        // SelectionChanged fires whenever the selected item changes. Loaded fires each time the
        // navigation view enters the visual tree, independently of selection.
        ChatHistoryNav.SelectionChanged += OnChatHistoryNavSelectionChanged;
        ChatHistoryNav.Loaded += OnChatHistoryNavLoaded;
        // The new-chat, feedback and settings items react through Tapped, which is a pointer
        // gesture event, so these subscriptions respond to taps and clicks rather than to keyboard
        // invocation of the items.
        NewChatNavItem.Tapped += OnNewChatClick;
        // Tapped expects a void-returning handler, so an async lambda wraps the awaitable feedback
        // method. That makes the lambda effectively async void: an exception from the awaited call
        // surfaces on the UI synchronization context instead of returning to the event source.
        FeedbackNavItem.Tapped += async (s, e) => await OpenGeneralFeedbackButton_Click(s, e);
        SettingsNavItem.Tapped += OnSettingsNavItemTapped;

        // ChatHintRow and, further down, ChatComposerCard both route SizeChanged to
        // OnChatFloatingLayerSizeChanged, so a resize of either element reruns that same handler.
        ChatHeaderCard.SizeChanged += OnChatHeaderSizeChanged;
        ChatHintRow.SizeChanged += OnChatFloatingLayerSizeChanged;

        DebugPsConsoleCopyButton.Click += OnDebugPsConsoleCopyClick;
        DebugPsConsoleClearButton.Click += OnDebugPsConsoleClearClick;

        ChatComposerCard.SizeChanged += OnChatFloatingLayerSizeChanged;
        // PreviewKeyDown is raised before the TextBox processes the key itself, so
        // OnChatInputKeyDown can see a key such as Enter and mark it handled before it turns into
        // text.
        ChatInputTextBox.PreviewKeyDown += OnChatInputKeyDown;
        // TextChanged fires after each edit, including when Text is assigned from code, so the
        // handler also runs for programmatic changes.
        ChatInputTextBox.TextChanged += OnChatInputTextChanged;
        ChatMicButton.Click += OnChatMicClick;
        // Hover and focus are subscribed separately because PointerEntered does not fire for
        // keyboard navigation and GotFocus does not fire on hover alone.
        ChatMicButton.PointerEntered += OnChatMicPointerEntered;
        ChatMicButton.GotFocus += OnChatMicGotFocus;
        ChatSendButton.Click += OnChatSendClick;
        DebugPsConsoleToggleButton.Click += OnDebugPsConsoleToggleClick;
        ChatHintPrevButton.Click += OnChatHintPrevClick;
        ChatHintNextButton.Click += OnChatHintNextClick;

        // Opening is raised before the flyout appears, so OnRateChatFlyoutOpening can fill its
        // title, status and history before they become visible.
        RateChatFlyout.Opening += OnRateChatFlyoutOpening;
        RateFlyoutCommentsBox.TextChanged += OnRateFlyoutCommentsChanged;
        RateFlyoutSendButton.Click += OnRateFlyoutSendClick;
        RateFlyoutStars.ValueChanged += OnRateFlyoutStarsChanged;

        UninstallConfirmButton.Click += OnUninstallConfirmClick;
        UninstallCancelButton.Click += OnUninstallCancelClick;

        // The comments box and the star control report each change as it happens, separately from
        // the skip and submit clicks.
        FeedbackSkipButton.Click += OnSkipFeedbackClick;
        SubmitFeedbackButton.Click += OnSubmitFeedbackClick;
        FeedbackCommentsBox.TextChanged += OnFeedbackCommentsChanged;
        FeedbackRatingControl.ValueChanged += OnFeedbackRatingChanged;

        // Both error-panel buttons are subscribed even while ErrorPanel is not showing.
        // Visibility, not subscription, decides whether they can be clicked.
        TryAgainButton.Click += OnRetryClick;
        SendBugReportButton.Click += OnSendBugReportClick;

        // HyperlinkButton raises Click like any button, so the report link is handled the same way
        // as the execute, copy and cancel buttons that follow it.
        ExecReportLink.Click += OnExecReportLinkClick;
        ExecuteButton.Click += OnExecuteClick;
        CopyButton.Click += OnCopyClick;
        CancelButton.Click += OnCancelClick;

        // The order of subscriptions in this method does not change behavior, since each one is
        // attached to a different event on a different control.
        SignInCancelButton.Click += OnSignInCancelClick;
        SignInWallButton.Click += OnSignInWallClick;
    }
}
