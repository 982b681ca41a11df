/*
 * Runs a chat assistant that diagnoses and fixes PC problems by sending the user's turns to a
 * backend model and carrying out the tool calls that come back. RunChatTurnAsync drives each turn:
 * it sends the input and streams the reply, then loops through rounds of tool calls for up to a
 * fixed number of rounds. ExecuteToolUseAsync routes each call either to a UI tool (question,
 * confirmation, restart, summary, detection scan) or to ExecuteVettedAction. ExecuteVettedAction
 * checks a signed bundle's script against its schema, asks consent for risky ones, runs it in
 * PowerShell, audits it and verifies the fix. Shared fields carry state between these steps, and
 * every async continuation compares its captured _turnGeneration with the live one so work from a
 * stopped or replaced turn does nothing. InitializeAsync must run before a session starts, resumes
 * or takes a turn, because EnsureInitialized throws otherwise.
 */
using System.Collections;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using QuataLix.Services;
using Microsoft.UI.Dispatching;

namespace QuataLix.Agent
{
    /// <summary>
    /// Core agent orchestrator that manages state transitions and orchestrates actions.
    /// Implements structured state machine: Idle → Observing → Diagnosing → Waiting for User → Reasoning → Executing → Complete/Error.
    /// </summary>
    public class LannetecAgent
    {
        private readonly PowerShellService _powerShellService;
        private readonly SessionStoreService _sessionStore;
        private readonly LannetecApiService _apiService;
        private readonly LauncherBundleService _bundleService;
        /// <summary>
        /// Falls back to a private instance in the constructor when no audit log is supplied, so
        /// audit calls never need a null check.
        /// </summary>
        private readonly AuditLogService _auditLog;
        private readonly DetectionService _detectionService;
        /// <summary>
        /// Passed to the autopilot session; when null, HandleAutopilotHandoffAsync takes the
        /// dispatcher queue of the thread that calls it.
        /// </summary>
        private DispatcherQueue? _dispatcherQueue;
        /// <summary>
        /// Set by InitializeAsync before the catalog has loaded, so it only records that the bundle
        /// subscription and background load were started, not that they finished.
        /// </summary>
        private bool _initialized;

        /// <summary>
        /// Null until the background bundle load succeeds, and replaced on every BundleChanged;
        /// code that reads it treats null as an empty catalog (no derived choices, no detection
        /// checks, fallback display names).
        /// </summary>
        private ActionCatalog? _actionCatalog;

        /// <summary>
        /// Background task that builds the environment digest once per chat session. Started at
        /// session start so it resolves during the user's first typing pause; the first turn
        /// awaits it, and every turn of the session reuses it.
        /// </summary>
        private Task<string?>? _envDigestTask;

        // Generation counter to avoid cross-session drift.
        private int _turnGeneration;

        // High-level description of where the in-flight chat turn is. Written by the turn loop,
        // read by the cancellation paths.
        private TurnPhase _turnPhase = TurnPhase.None;
        /// <summary>
        /// The tool calls of the round being executed; set only while the turn is in the
        /// ExecutingTools phase so a cancellation snapshot can pair results with them.
        /// </summary>
        private IReadOnlyList<ChatToolUse>? _turnToolUses;
        /// <summary>
        /// The same list the tool loop appends to, so a snapshot taken mid-round sees exactly the
        /// results finished up to the moment of cancellation.
        /// </summary>
        private List<ChatToolResult>? _turnToolResults;

        /// <summary>
        /// What an interrupted turn was doing at cancellation time. <see cref="ToolUses"/> is
        /// non-null when the cancellation landed inside the <see cref="TurnPhase.ExecutingTools"/>
        /// loop; the next turn then closes those tool calls with paired results.
        /// </summary>
        private sealed record PendingCancellation(
            IReadOnlyList<ChatToolUse>? ToolUses,
            IReadOnlyList<ChatToolResult> CompletedResults);

        /// <summary>
        /// What an interrupted turn left behind for the next one. Consumed (and cleared) by the
        /// next send, into either a note on the user's own message or a paired tool-result
        /// closure of the interrupted tool calls.
        /// </summary>
        private PendingCancellation? _pendingCancellation;

        /// <summary>
        /// Wording for a tool result the user cancelled before it completed.
        /// </summary>
        internal const string CancelledToolResultText =
            "The user pressed Stop before this action finished. It may not have run at all, or may have been interrupted partway through — do not assume any of its changes were applied.";

        /// <summary>
        /// Leading note on the next send after a turn the user stopped. The button label is
        /// appended by <see cref="StopButtonLabelClause"/>.
        /// </summary>
        private const string StoppedTurnNoteBody =
            "[Note: the user pressed Stop during your previous reply. It was interrupted client-side — the user may not have seen all of it, and any actions it requested may not have been carried out.";
        /// <summary>
        /// The {0} placeholder appears twice and both places receive the same localized label.
        /// </summary>
        private const string StopButtonLabelClauseFormat =
            " (In the user's interface that button is labeled \"{0}\", not \"Stop\" — if you mention it to the user, call it \"{0}\".)";

        /// <summary>
        /// The one slot for a question waiting on the user; AwaitUserAnswerAsync arms it,
        /// TrySubmitToolAnswer completes it and CancelPendingToolAnswer cancels it, so at most one
        /// answer can be awaited at a time.
        /// </summary>
        private TaskCompletionSource<string>? _pendingToolAnswer;
        /// <summary>
        /// Set by tools that put their own UI on screen and by parked-call replays; the turn loop
        /// reads and clears it once per response, and while it is set the stream handlers drop live
        /// text, thinking and reset events.
        /// </summary>
        private bool _suppressNextResponse;
        /// <summary>
        /// Set when a fix verifies clean; consumed at the end of the turn to show the post-fix scan
        /// offer, and cleared after a batch of finding fixes so a batch never triggers the offer.
        /// </summary>
        private bool _pendingScanOffer;
        /// <summary>
        /// The restart requirement raised through OnRestartRequired at the end of a successful
        /// turn; the turn's finally block clears it, so it never leaks into the next turn.
        /// </summary>
        private ActionAttempt? _pendingRestartAttempt;
        /// <summary>
        /// Lives only while an autopilot handoff runs; the handoff disposes it and resets it to
        /// null in its finally block.
        /// </summary>
        private ComputerUseSession? _cuSession;

        /// <summary>
        /// These four strings are the "verification" value in the JSON result of a vetted action,
        /// telling the model whether the fix was checked and how it came out.
        /// </summary>
        private const string VerificationClean = "clean";
        private const string VerificationStillDetected = "still-detected";
        private const string VerificationInconclusive = "inconclusive";
        private const string VerificationUnavailable = "unavailable";
        /// <summary>
        /// The presence of this key in a result JSON is what IsRefusal looks for, so a refused
        /// action is sent back to the model flagged as an error.
        /// </summary>
        private const string RefusedProperty = "refused";
        /// <summary>
        /// Size cap on the selected-findings report; a longer report is rebuilt without evidence.
        /// </summary>
        private const int MaxAdditionalContextChars = 50000;
        /// <summary>
        /// Tool result used when screen-control consent is refused, closing the autopilot call so
        /// the model continues without it.
        /// </summary>
        internal const string DeniedToolResult = "The user declined screen control, so the desktop cannot be seen or operated in this session.";
        internal const string UserDeclinedReason = "user-declined";
        /// <summary>
        /// These values are what a risk consent card records as the selected choice, so a reopened
        /// session shows which button was pressed.
        /// </summary>
        internal const string ConsentRunValue = "run";
        internal const string ConsentDeclineValue = "decline";
        /// <summary>
        /// Also bounds the warnings text written to the audit log after a script runs.
        /// </summary>
        private const int ConsentContextMaxLength = 300;
        /// <summary>
        /// The loop checks the round count before executing tools, so at most 10 rounds of tool
        /// results are sent; if the model still asks for tools after the tenth, those calls are
        /// left unanswered and the turn ends.
        /// </summary>
        private const int MaxToolRoundsPerTurn = 10;
        /// <summary>
        /// Tool names matched by ExecuteToolUseAsync; any name not among the UI tools is treated as
        /// a vetted action id.
        /// </summary>
        internal const string AskUserQuestionTool = "AskUserQuestion";
        internal const string RequestConfirmationTool = "request_confirmation";
        internal const string RestartComputerTool = "RestartComputer";
        private const string ShowSummaryTool = "show_summary";
        private const string DetectIssuesTool = "detect_issues";
        private const string StartAutopilotTool = "start-autopilot";

        /// <summary>
        /// A turn, scan or handoff captures the generation when it starts; any later bump (new
        /// session, stop, new turn) makes this false and its continuations go quiet.
        /// </summary>
        private bool IsCurrentTurn(int capturedGeneration) => capturedGeneration == _turnGeneration;

        /// <summary>
        /// Resolves the visible label of the cancel affordance in the user's current language, so
        /// wire-carried prose can name the real button. Empty when the label is just "Stop".
        /// </summary>
        private static string StopButtonLabelClause()
        {
            // The accessible name of the stop button in the current UI language, with "Stop" when
            // the key has no translation.
            var label = Loc.GetOr("Chat_StopButtonAccessibleName", "Stop");
            if (string.IsNullOrWhiteSpace(label)
                || label.Equals("Stop", StringComparison.OrdinalIgnoreCase))
            {
                // No clause is needed when the button is called "Stop", because the note already
                // uses that word.
                return string.Empty;
            }

            // Invariant culture keeps the formatting independent of the user's regional settings;
            // only the label itself is localized.
            return string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                StopButtonLabelClauseFormat,
                label);
        }

        /// <summary>
        /// The note prepended to the next send after an interrupted turn.
        /// </summary>
        private static string BuildStoppedTurnNote() =>
            StoppedTurnNoteBody + StopButtonLabelClause() + "]";

        /// <summary>
        /// The result recorded against a tool call the user cancelled before it completed.
        /// </summary>
        private static string BuildCancelledToolResultText() =>
            CancelledToolResultText + StopButtonLabelClause();

        /// <summary>
        /// Snapshots, at the moment of cancellation, what an abandoned turn was doing, so the
        /// next send can render it coherently. Does nothing when no turn is in flight or a
        /// snapshot is already pending.
        /// </summary>
        private void CaptureCancellationContext()
        {
            // StopCurrentTurnNow and the turn's cancellation catch can both reach this; the first
            // snapshot wins, and with no turn in flight there is nothing to record.
            if (_pendingCancellation != null || _turnPhase == TurnPhase.None)
            {
                return;
            }

            // Tool calls are kept only when the stop landed inside the tool loop with at least one
            // call; ToList copies the finished results so later appends by the dying loop do not
            // change the snapshot. Example: three calls, one finished, gives ToolUses of 3 and
            // CompletedResults of 1.
            _pendingCancellation = _turnPhase == TurnPhase.ExecutingTools && _turnToolUses is { Count: > 0 }
                ? new PendingCancellation(_turnToolUses, _turnToolResults?.ToList() ?? [])
                : new PendingCancellation(null, []);

            // Runs immediately so the stopped marks reach the session record even if the user
            // never sends another message.
            RecordStoppedToolUses(_pendingCancellation);
        }

        /// <summary>
        /// Marks the pending tool uses that haven't completed as stopped on the session record,
        /// so reopening this chat later renders them as stopped. Question, confirmation, restart
        /// and autopilot tools are excluded — those aren't actions.
        /// </summary>
        private void RecordStoppedToolUses(PendingCancellation cancellation)
        {
            // Only a snapshot taken inside the tool loop carries calls to mark, and the marks need
            // a session to live in.
            if (cancellation.ToolUses is null || !_sessionStore.HasSession)
            {
                return;
            }

            // This list belongs to the persisted session, so ids added here travel with it when it
            // is next saved.
            var stoppedIds = _sessionStore.CurrentSession.StoppedToolUseIds;

            foreach (var toolUse in cancellation.ToolUses)
            {
                // A call with a result already has a real outcome and must not also be shown as
                // stopped.
                var hasDedicatedResult = cancellation.CompletedResults.Any(r => r.ToolUseId == toolUse.Id);
                if (!hasDedicatedResult
                    && RendersAsActionPill(toolUse.Name)
                    && !stoppedIds.Contains(toolUse.Id))
                {
                    // The Contains check above keeps an id from being added twice when a turn is
                    // stopped repeatedly.
                    stoppedIds.Add(toolUse.Id);
                }
            }
        }

        /// <summary>
        /// True for tool-use names that render as single-action pills (vetted scripts).
        /// </summary>
        private static bool RendersAsActionPill(string toolName) =>
            toolName is not (AskUserQuestionTool or RequestConfirmationTool
                or RestartComputerTool or StartAutopilotTool);

        /// <summary>
        /// Fires OnActionExecuting only when this call still belongs to the live turn.
        /// OnActionCompleted gates in unison.
        /// </summary>
        private void RaiseActionExecuting(int capturedGeneration, string actionName)
        {
            // Keeps pills of a stopped turn from reappearing in the UI after it was abandoned.
            if (IsCurrentTurn(capturedGeneration))
            {
                OnActionExecuting?.Invoke(this, actionName);
            }
        }

        private void RaiseActionCompleted(int capturedGeneration, ActionAttempt attempt)
        {
            // Same generation gate as RaiseActionExecuting, so a pill that started under a dead
            // turn never receives a completion either.
            if (IsCurrentTurn(capturedGeneration))
            {
                OnActionCompleted?.Invoke(this, attempt);
            }
        }

        /// <summary>
        /// Abandons the chat turn the user sees going: records the stop in an active session,
        /// bumps the generation so the in-flight turn's continuations do nothing, and releases
        /// a parked question.
        /// </summary>
        public void AbandonCurrentTurn()
        {
            // Only a session caught in one of the four working states gets the stopped line; a
            // session already waiting or finished is left as it is.
            if (_sessionStore.HasSession)
            {
                var session = _sessionStore.CurrentSession;
                if (session.State is AgentState.Observing or AgentState.Diagnosing or AgentState.Reasoning or AgentState.Executing)
                {
                    // Records the stop in the transcript and moves the session back to waiting, so
                    // a reload shows the turn ended.
                    session.AddAgentMessage(Loc.Get("Agent_Stopped"));
                    session.State = AgentState.WaitingForUser;
                    // The save is started without being awaited, so this method stays synchronous
                    // for the UI caller.
                    _sessionStore.SaveCurrentSessionAsync();
                }
            }

            // Bumping first means every continuation of the old turn, including the question
            // released next, sees a dead generation.
            _turnGeneration++;
            // Must follow the bump: cancelling the parked question resumes the old turn's code,
            // which then finds itself stale and stops.
            CancelPendingToolAnswer();
        }

        /// <summary>
        /// Stops the current turn immediately from the UI: captures what the interrupted work
        /// left behind, abandons the turn, and shows the stop right away.
        /// </summary>
        public void StopCurrentTurnNow()
        {
            // Read before AbandonCurrentTurn, because that call moves the session to
            // WaitingForUser and the check would then always be false.
            bool turnWasActive = _sessionStore.HasSession && _sessionStore.CurrentSession.State is
                AgentState.Observing or AgentState.Diagnosing or AgentState.Reasoning or AgentState.Executing;

            if (turnWasActive)
            {
                // Capture what interrupted work was left behind BEFORE the generation bump,
                // so the very next send can render it coherently: a note, or a paired
                // tool-result closure if tool calls were still pending.
                CaptureCancellationContext();
            }

            // Records the stop, invalidates the generation and releases any parked question.
            AbandonCurrentTurn();

            if (turnWasActive)
            {
                // AbandonCurrentTurn wrote the stopped line only into the session; this shows it
                // in the live chat and updates the state indicator.
                EmitMessage(Loc.Get("Agent_Stopped"));
                UpdateState(AgentState.WaitingForUser);
            }
        }

        /// <summary>True while a tool call is waiting for the user's answer.</summary>
        internal bool HasPendingToolAnswer => _pendingToolAnswer != null;

        /// <summary>
        /// Releases an abandoned turn's parked question. Called after the generation bump, so
        /// its continuation lands on a dead generation and does nothing.
        /// </summary>
        private void CancelPendingToolAnswer()
        {
            // The slot is emptied before cancelling so the resumed code, and any new question it
            // arms, never sees the old completion source.
            var tcs = _pendingToolAnswer;
            _pendingToolAnswer = null;
            // TrySetCanceled makes the awaiting AwaitUserAnswerAsync throw
            // OperationCanceledException into the abandoned turn.
            tcs?.TrySetCanceled();
        }

        /// <summary>
        /// Continues the waiting tool call with the user's answer. False when nothing is waiting.
        /// </summary>
        public bool TrySubmitToolAnswer(string answer)
        {
            // A local copy avoids a race with CancelPendingToolAnswer clearing the field between
            // the check and the call.
            var tcs = _pendingToolAnswer;
            // TrySetResult returns false when the source was already completed or cancelled, so a
            // double tap on an answer button reports false.
            return tcs != null && tcs.TrySetResult(answer);
        }

        /// <summary>
        /// Called when the assistant emits text that should be displayed to user.
        /// </summary>
        public event EventHandler<string>? OnAgentMessage;
        
        /// <summary>
        /// Called when agent state changes.
        /// </summary>
        public event EventHandler<AgentState>? OnStateChanged;
        
        /// <summary>
        /// Called when an action execution begins.
        /// </summary>
        public event EventHandler<string>? OnActionExecuting;
        
        /// <summary>
        /// Called when an action execution completes.
        /// </summary>
        public event EventHandler<ActionAttempt>? OnActionCompleted;

        /// <summary>
        /// Called with each chunk of the model's user-visible text as it arrives live.
        /// </summary>
        public event EventHandler<string>? OnAssistantTextDelta;

        /// <summary>
        /// The model's extended-thinking text, streamed live as it is written.
        /// </summary>
        public event EventHandler<string>? OnThinkingDelta;

        /// <summary>
        /// Text between tool-use rounds is finalized.
        /// </summary>
        public event EventHandler? OnMessageBreak;

        /// <summary>
        /// The server discarded the turn's text so far.
        /// </summary>
        public event EventHandler? OnTurnReset;
        
        /// <summary>
        /// Raised after a turn that left a restart requirement behind.
        /// </summary>
        public event EventHandler<ActionAttempt>? OnRestartRequired;

        /// <summary>
        /// Raised when an action ships in a newer script library that needs a newer launcher
        /// version, and a release satisfying it exists. Carries the required version.
        /// </summary>
        public event EventHandler<Version?>? OnLauncherRestartRequired;

        /// <summary>
        /// Called when an agent or action error is surfaced to the UI.
        /// </summary>
        public event EventHandler<AgentError>? OnError;

        /// <summary>
        /// Called when the agent has a structured question for the user with answer options.
        /// </summary>
        public event EventHandler<AgentChoicePrompt>? OnChoicePrompt;

        /// <summary>
        /// Called when the agent emits a session title.
        /// </summary>
        public event EventHandler<string>? OnSessionTitleChanged;

        /// <summary>
        /// Fires the moment the server hands back its id for this chat's server-side session.
        /// </summary>
        public event EventHandler<string>? OnBackendSessionStarted;

        /// <summary>
        /// Fires when the backend's context is nearly full and the session was concluded.
        /// Carries the notice to continue from.
        /// </summary>
        public event EventHandler<string>? OnContextLimitHandoff;

        /// <summary>
        /// Raised when a post-fix scan finishes, with its findings.
        /// </summary>
        public event EventHandler<PostFixFindingsEvent>? OnPostFixFindings;

        /// <summary>
        /// Raised when the post-fix scan offer is shown; once per session.
        /// </summary>
        public event EventHandler<PostFixScanPromptEvent>? OnPostFixScanPrompt;

        /// <summary>
        /// Raised after an action runs and its fix has been checked. Carries the action id,
        /// display name, and outcome (Verified / NotVerified / Unknown).
        /// </summary>
        public event EventHandler<ActionVerifiedEvent>? OnActionVerified;

        // Consent flow for Computer Use sessions
        public event EventHandler<ConsentRequest>? OnConsentRequired;

        // Consent flow for medium-high/high risk actions
        public event EventHandler<RiskConsentRequest>? OnRiskConsentRequired;

        // Computer Use action events (for pill rendering and log)
        public event EventHandler<ComputerUseActionEvent>? OnComputerUseActionStarting;
        public event EventHandler<ComputerUseActionEvent>? OnComputerUseAction;

        // Pause-on-interaction events
        public event EventHandler? OnComputerUsePaused;
        public event EventHandler? OnComputerUseResumed;

        public event EventHandler? OnComputerUseLongRunning;

        // Computer Use session lifecycle events (for taskbar progress indicator)
        public event EventHandler? OnComputerUseSessionStarting;
        public event EventHandler<ComputerUseOutcome>? OnComputerUseSessionEnded;

        /// <summary>
        /// The current session, or null if no session is active.
        /// </summary>
        public AgentSession? Session => _sessionStore.HasSession ? _sessionStore.CurrentSession : null;

        /// <summary>
        /// The current backend job ID, or null if no session is active.
        /// </summary>
        public string? CurrentJobId => _sessionStore.HasSession ? _sessionStore.CurrentSession.SessionId : null;

        /// <summary>
        /// ExecuteVettedAction and its companions take no token parameter and read this instead; a
        /// chat turn, the post-fix scan and a batch of fixes each set it, and reset it to None when
        /// they end.
        /// </summary>
        private CancellationToken _currentCancellationToken = CancellationToken.None;

        /// <summary>
        /// The visible text streamed so far in the current turn; it feeds the narration shown in
        /// risk consent dialogs and is cleared at turn start and on a server reset.
        /// </summary>
        private readonly StringBuilder _turnNarration = new StringBuilder();

        /// <summary>
        /// The audit log and detection service are optional; the detection default is built from
        /// the same bundle and PowerShell services.
        /// </summary>
        public LannetecAgent(
            SessionStoreService sessionStore,
            PowerShellService powerShellService,
            LannetecApiService apiService,
            LauncherBundleService bundleService,
            AuditLogService? auditLog = null,
            DispatcherQueue? dispatcherQueue = null,
            DetectionService? detectionService = null)
        {
            _sessionStore = sessionStore;
            _powerShellService = powerShellService;
            _apiService = apiService;
            _bundleService = bundleService;
            _auditLog = auditLog ?? new AuditLogService();
            _dispatcherQueue = dispatcherQueue;
            // A default detection service shares the bundle and PowerShell services, so scans use
            // the same verified bundle as actions.
            _detectionService = detectionService ?? new DetectionService(bundleService, powerShellService);
        }

        /// <summary>
        /// Initializes the agent by loading the vetted action catalog.
        /// Must be called after construction and before use.
        /// </summary>
        public Task InitializeAsync()
        {
            // Repeated calls return at once and do not subscribe to BundleChanged a second time.
            if (_initialized)
            {
                return Task.CompletedTask;
            }

            // Subscribed before the load starts, so a bundle swap during or after loading still
            // refreshes the catalog.
            _bundleService.BundleChanged += (_, _) => _actionCatalog = _bundleService.GetActionCatalog();

            // Fire-and-forget: the returned task completes at once, so the catalog can still be
            // null when the first turn runs, and a failed load stays silent until a later
            // BundleChanged.
            _ = Task.Run(async () =>
            {
                try
                {
                    await _bundleService.InitializeAsync();
                    _actionCatalog = _bundleService.GetActionCatalog();
                }
                catch (Exception)
                {
                    // The catalog stays unavailable until the bundle changes.
                }
            });
            // Marks the agent ready as soon as the load is scheduled, which is all
            // EnsureInitialized requires.
            _initialized = true;
            return Task.CompletedTask;
        }

        private void EnsureInitialized()
        {
            // Guards every session and turn entry point; only the flag is checked, not whether the
            // catalog loaded.
            if (!_initialized)
            {
                throw new InvalidOperationException(
                    $"{nameof(LannetecAgent)} must be initialized by calling {nameof(InitializeAsync)}() before use.");
            }
        }

        /// <summary>
        /// Localized display name of a catalog action, or <paramref name="fallbackName"/>.
        /// </summary>
        public string ResolveActionDisplayName(string actionId, string fallbackName)
        {
            // Lookup is case-insensitive on the action id; with no catalog or no match the
            // fallback name is returned.
            var action = _actionCatalog?.Actions.Find(a => string.Equals(a.Id, actionId, StringComparison.OrdinalIgnoreCase));
            var localizedName = action?.Display?.Name;
            if (localizedName != null)
            {
                // Picks the name for the effective UI language; an empty resolution falls through
                // to the fallback rather than showing a blank pill.
                var resolved = localizedName.Resolve(LocalizationService.Instance.ResolveEffectiveLanguage());
                if (!string.IsNullOrEmpty(resolved))
                {
                    return resolved;
                }
            }

            return fallbackName;
        }

        /// <summary>
        /// The record "with" expression leaves the session's event untouched and hands the UI a
        /// copy carrying the localized name.
        /// </summary>
        private ComputerUseActionEvent LocalizeCuActionName(ComputerUseActionEvent e) =>
            e with { ActionName = ResolveActionDisplayName(e.ActionName, e.ActionName) };

        /// <summary>
        /// Runs one vetted script from the verified bundle: validates its parameters against the
        /// signed schema, asks consent for risky actions, runs companions, executes the script,
        /// audits the run and verifies the fix where the catalog declares a check. Returns the
        /// JSON tool result.
        /// </summary>
        private async Task<string> ExecuteVettedAction(
            string actionId,
            string actionName,
            string? parameters = null,
            string? narration = null,
            bool forAutopilot = false)
        {
            // Captured at entry so completion events of an action that outlives its turn are
            // dropped.
            int myGen = _turnGeneration;
            UpdateState(AgentState.Executing);
            // Results, pills and audit text all use the localized name from here on.
            actionName = ResolveActionDisplayName(actionId, actionName);

            BundleAction? bundleAction = null;
            try
            {
                // Refreshes the bundle before lookup; cancellation must propagate so the turn can
                // stop, while any other failure just leaves the action missing.
                await _bundleService.EnsureFreshForExecutionAsync(_currentCancellationToken);
                bundleAction = await _bundleService.GetActionAsync(actionId, true, _currentCancellationToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                // Treated as not present in the bundle below.
            }

            // A missing action ends in one of three refusals: it exists only in a newer bundle
            // that needs a newer launcher, no bundle loaded at all, or the id is unknown.
            if (bundleAction == null)
            {
                if (_bundleService.IsInPendingNewerBundle(actionId))
                {
                    // 0.0.0 stands in when the pending bundle states no minimum, so the audit text
                    // and the satisfiability check still get a version.
                    var required = _bundleService.PendingMinLauncherVersion ?? new Version(0, 0, 0);
                    await _auditLog.LogActionAsync(actionId, null, "verification_failure", 0,
                        $"Action requires launcher {required}; running {AppVersion.DisplayString}.");
                    RaiseActionCompleted(myGen, new ActionAttempt
                    {
                        ActionId = actionId,
                        ActionName = actionName,
                        Success = false,
                        Error = Loc.Get("RestartToUpdate_Title"),
                        IsUnexpected = false
                    });

                    // When a published release meets the requirement, the update prompt takes over
                    // and the model's next reply is suppressed; otherwise the model is told the
                    // fix will arrive later.
                    if (VersionChannel.CanSatisfy(required))
                    {
                        OnLauncherRestartRequired?.Invoke(this, required);
                        _suppressNextResponse = true;
                        return UiTookOver("This fix ships in a newer script library that needs a newer Lannetec. The update prompt is on screen; the user has not answered yet.");
                    }

                    return ActionRefused(actionId, "needs-newer-launcher",
                        $"This fix exists but ships in a newer script library that requires Lannetec {required} "
                        + $"(this is {AppVersion.DisplayString}, and the newest published release is {VersionChannel.Latest?.ToString() ?? "unknown"}). It will become available once that "
                        + "release ships and Lannetec updates itself. Do not retry this action in this session; it will fail identically, and do not tell the user to update — there is nothing for them to install yet. Suggest another approach if one fits, and tell the user the capability exists rather than that it does not.");
                }

                // No current bundle means nothing can run; a loaded bundle that lacks the id means
                // the model asked for an id that does not exist.
                var noBundle = _bundleService.Current == null;
                await _auditLog.LogActionAsync(actionId, null, "verification_failure", 0,
                    noBundle ? "No verified bundle: " + _bundleService.UnavailableReason : "Action not present in the verified script bundle.");
                RaiseActionCompleted(myGen, new ActionAttempt
                {
                    ActionId = actionId,
                    ActionName = actionName,
                    Success = false,
                    Error = Loc.Get(noBundle ? "Error_BundleUnavailable" : "Error_ActionNotInManifest"),
                    IsUnexpected = true
                });
                // The refusal reason string tells the model which of the two cases happened.
                return noBundle
                    ? ActionRefused(actionId, "library-unavailable", "The vetted script library could not be loaded on this PC: " + _bundleService.UnavailableReason + ". No vetted script can run until it loads.")
                    : ActionRefused(actionId, "unknown-action", "No script with this id exists in the vetted script library.");
            }

            try
            {
                // Blank parameters are parsed as an empty object, so a call with no input goes
                // through the same schema check.
                using var inputDoc = JsonDocument.Parse(string.IsNullOrWhiteSpace(parameters) ? "{}" : parameters);
                // Counts as having parameters only for an object with at least one property; an
                // empty object or a non-object does not.
                var hasParameters = inputDoc.RootElement.ValueKind == JsonValueKind.Object
                                    && inputDoc.RootElement.EnumerateObject().Any();
                // A signed entry without an input schema can only run parameterless; any supplied
                // parameter is rejected before the script runs.
                if (hasParameters && bundleAction.InputSchema.ValueKind != JsonValueKind.Object)
                {
                    await _auditLog.LogActionAsync(actionId, null, "verification_failure", 0,
                        "Input rejected: action supplies parameters but its signed bundle entry carries no inputSchema");
                    RaiseActionCompleted(myGen, new ActionAttempt
                    {
                        ActionId = actionId,
                        ActionName = actionName,
                        Success = false,
                        Error = Loc.Get("Error_InvalidActionParameters"),
                        IsUnexpected = true
                    });
                    return ActionRefused(actionId, "invalid-parameters", "action supplies parameters but its signed bundle entry carries no inputSchema");
                }

                // Validation runs even with no parameters, so a schema with required fields
                // rejects an empty call.
                if (!JsonSchemaLite.TryValidate(bundleAction.InputSchema, inputDoc.RootElement, out var schemaErrors))
                {
                    var detail = string.Join("; ", schemaErrors);
                    // A rejection while this launcher's bundle is older than the server's usually
                    // means the model knows newer options; that case is reported as expected
                    // rather than as a bad call.
                    var behindServed = _bundleService.IsBehindServedBundle;
                    await _auditLog.LogActionAsync(actionId, null, "verification_failure", 0,
                        behindServed
                            ? $"Input rejected by signed schema (launcher bundle v{_bundleService.Current?.BundleVersion ?? 0} behind served v{_bundleService.ServedBundleVersion}): {detail}"
                            : "Input rejected by signed schema: " + detail);
                    RaiseActionCompleted(myGen, new ActionAttempt
                    {
                        ActionId = actionId,
                        ActionName = actionName,
                        Success = false,
                        Error = Loc.Get(behindServed ? "Error_ActionNeedsNewerLannetec" : "Error_InvalidActionParameters"),
                        IsUnexpected = !behindServed
                    });

                    if (behindServed)
                    {
                        return ActionRefused(actionId, "needs-newer-launcher",
                            "This fix exists, but its options changed in a newer script library than this "
                            + $"Lannetec is running (it has bundle v{_bundleService.Current?.BundleVersion ?? 0}, the "
                            + $"server is serving v{_bundleService.ServedBundleVersion}). The call was not wrong — "
                            + "do NOT retry it with different arguments in this session, it will fail identically. Lannetec updates on its own the next time it starts. Tell the user the capability exists and suggest another approach if one fits. Schema detail: "
                            + detail);
                    }

                    // The model gets the joined schema errors so it can correct its arguments.
                    return ActionRefused(actionId, "invalid-parameters", detail);
                }
            }
            catch (JsonException)
            {
                // Reached when the parameters are not valid JSON, which also covers input that
                // fails inside the schema check with a JSON error.
                await _auditLog.LogActionAsync(actionId, null, "verification_failure", 0, "Parameters are not a valid JSON object.");
                RaiseActionCompleted(myGen, new ActionAttempt
                {
                    ActionId = actionId,
                    ActionName = actionName,
                    Success = false,
                    Error = Loc.Get("Error_InvalidActionParameters"),
                    IsUnexpected = true
                });
                return ActionRefused(actionId, "invalid-parameters", "The parameters were not a valid JSON object.");
            }

            // Only these two risk levels ask the user; lower or missing levels run without a
            // dialog.
            if (bundleAction.RiskLevel is "medium-high" or "high")
            {
                // Times how long the user took to answer, which is recorded with the consent audit
                // entry.
                var consentSw = Stopwatch.StartNew();
                // The turn's narration, cleaned by ConsentContext, is shown in the dialog to
                // explain why the action is wanted.
                if (!await RequestRiskConsentAsync(actionName, ConsentContext(narration), _currentCancellationToken))
                {
                    await _auditLog.LogActionAsync(actionId, null, "declined", consentSw.ElapsedMilliseconds,
                        "User declined " + bundleAction.RiskLevel + "-risk action.");
                    return ActionRefused(actionId, UserDeclinedReason,
                        "The user declined this " + bundleAction.RiskLevel + "-risk action in the launcher's confirmation dialog.");
                }

                await _auditLog.LogActionAsync(actionId, null, "consent_granted", consentSw.ElapsedMilliseconds,
                    "User approved this " + bundleAction.RiskLevel + "-risk action.");
            }

            // Raised only after consent and validation, so a refused or declined action never
            // shows a running pill.
            RaiseActionExecuting(myGen, actionName);
            // runBefore companions run before the main script; cancellation propagates out of them
            // and stops the action.
            await RunCompanionScriptsAsync(bundleAction.RunBefore, actionId, "runBefore");

            var script = bundleAction.Script;
            // Empty parameters give an empty table; otherwise names and values are converted for
            // splatting.
            var parameterTable = string.IsNullOrEmpty(parameters) ? new Hashtable() : BuildPowerShellParameterTable(parameters);
            // The script body is wrapped in a script block that takes one hashtable parameter and
            // is called with splatting, and each object it emits is written to the information
            // stream.
            var wrappedScript = "\r\nparam([hashtable]$__LannetecParams = @{})\r\n$scriptBlock = {\r\n" + script
                + "\r\n}\r\n& $scriptBlock @__LannetecParams | ForEach-Object { Write-Information $_ -InformationAction Continue }";

            // Parsed for the audit entry before extra bookkeeping keys are added below.
            var auditParams = ParseParametersForAudit(parameters);
            var sw = Stopwatch.StartNew();
            // The hashtable is passed as the wrapper's single named parameter, so the values
            // arrive as data rather than being pasted into script text.
            var result = await _powerShellService.ExecuteScriptAsync(wrappedScript, _currentCancellationToken, false,
                new Dictionary<string, object> { ["__LannetecParams"] = parameterTable });
            sw.Stop();

            // The script's own JSON Success flag overrides a clean host run: host success with
            // {"Success":false} in the output ends as a failure.
            var scriptReportedSuccess = TryReadScriptReportedSuccess(result.Output);
            string? demotionReason = null;
            // Only a host success is demoted; a host failure stays a failure whatever the envelope
            // says.
            if (result.Success && scriptReportedSuccess == false)
            {
                result.Success = false;
                demotionReason = "Script envelope reported Success=false (the host saw a clean run).";
            }

            // Envelope validation runs only while the run still counts as a success, and a
            // mismatched scriptId demotes it.
            if (result.Success && !await ValidateResultEnvelopeAsync(actionId, bundleAction, result.Output))
            {
                result.Success = false;
                demotionReason = "Result envelope failed validation against the signed metadata.";
            }

            // Host errors joined one per line, or null when there are none.
            var errorText = result.Errors.Count > 0 ? string.Join("\n", result.Errors) : null;

            // Keys starting with an underscore are bookkeeping added by the agent, kept apart from
            // the script's own parameter names.
            auditParams ??= new Dictionary<string, string>();
            auditParams["_risk"] = bundleAction.RiskLevel ?? "unknown";
            auditParams["_bundleVersion"] = (_bundleService.Current?.BundleVersion ?? 0L).ToString();
            auditParams["_outputChars"] = (result.Output?.Length ?? 0).ToString();
            if (scriptReportedSuccess.HasValue)
            {
                auditParams["_scriptReportedSuccess"] = scriptReportedSuccess.Value.ToString();
            }

            if (result.Warnings.Count > 0)
            {
                auditParams["_warningCount"] = result.Warnings.Count.ToString();
            }

            // Collects errors, the demotion reason and warnings into one multi-line audit detail.
            var auditDetail = new List<string>(3);
            if (errorText != null)
            {
                auditDetail.Add(errorText);
            }

            if (demotionReason != null)
            {
                auditDetail.Add(demotionReason);
            }

            if (result.Warnings.Count > 0)
            {
                var warnings = string.Join("; ", result.Warnings);
                // Example: 350 characters of warnings are cut to the first 300 plus an ellipsis.
                if (warnings.Length > ConsentContextMaxLength)
                {
                    warnings = warnings.Substring(0, ConsentContextMaxLength) + "…";
                }

                auditDetail.Add("Warnings: " + warnings);
            }

            // Cancelled wins over success or failure, so an interrupted run is never recorded as a
            // failure.
            await _auditLog.LogActionAsync(actionId, auditParams,
                result.WasCancelled ? "cancelled" : result.Success ? "success" : "failure",
                sw.ElapsedMilliseconds,
                auditDetail.Count > 0 ? string.Join("\n", auditDetail) : null);

            // A restart is required when the bundle metadata says so or the script's envelope
            // reports RequiresRestart true.
            var requiresRestart = bundleAction.RequiresRestart
                                  || TryReadScriptReportedRequiresRestart(result.Output).GetValueOrDefault();
            // RequiresRestart is set only for successful runs, so a failed fix never leads to a
            // restart prompt.
            var attempt = new ActionAttempt
            {
                ActionId = actionId,
                ActionName = actionName,
                Success = result.Success,
                Output = result.Output,
                Error = errorText,
                RequiresRestart = result.Success && requiresRestart
            };

            // A cancelled run raises no completion; the stop path renders it instead.
            if (!result.WasCancelled)
            {
                RaiseActionCompleted(myGen, attempt);
            }

            // Stored for the end of the turn, where OnRestartRequired fires once the reply is
            // shown.
            if (attempt.RequiresRestart && result.Success)
            {
                _pendingRestartAttempt = attempt;
            }

            // The attempt is saved even for cancelled runs so the session history records them.
            if (_sessionStore.HasSession)
            {
                _sessionStore.CurrentSession.AddAttempt(attempt);
                await _sessionStore.SaveCurrentSessionAsync();
            }

            // Thrown after the attempt is recorded so the turn's cancellation path runs with the
            // history already saved.
            if (result.WasCancelled)
            {
                throw new OperationCanceledException(_currentCancellationToken);
            }

            // In autopilot the session keeps driving, so the state is left as Executing.
            if (!forAutopilot)
            {
                UpdateState(AgentState.WaitingForUser);
            }

            // runAfter companions run only after a successful main script.
            if (result.Success)
            {
                await RunCompanionScriptsAsync(bundleAction.RunAfter, actionId, "runAfter");

                if (_sessionStore.HasSession)
                {
                    var session = _sessionStore.CurrentSession;
                    PostFixScanLog.Write($"ExecuteVettedAction success path: actionId={actionId}, postFixOffered={session.PostFixScanOffered}, sessionAttempts={session.Attempts.Count}");
                }

                // Verification re-runs the action's detection check, which is skipped for
                // autopilot, for fixes that still need a restart, and for actions without a check
                // id.
                var canVerify = !forAutopilot && !attempt.RequiresRestart && !string.IsNullOrEmpty(bundleAction.Detection?.CheckId);
                PostFixScanLog.Write($"ExecuteVettedAction verify-gate: actionId={actionId} "
                    + $"requiresRestart={attempt.RequiresRestart} "
                    + $"checkId={bundleAction.Detection?.CheckId ?? "(none)"} "
                    + $"-> canVerify={canVerify}");

                if (canVerify)
                {
                    // Uses the turn's cancellation token, so stopping during the check cancels the
                    // scan.
                    var outcome = await VerifyActionAsync(actionId, _currentCancellationToken);
                    OnActionVerified?.Invoke(this, new ActionVerifiedEvent(actionId, actionName, outcome));
                    if (outcome == ActionVerificationOutcome.Verified)
                    {
                        // Only a clean verification arms the post-fix scan offer.
                        _pendingScanOffer = true;
                    }

                    // Verified maps to clean, NotVerified to still-detected and Unknown to
                    // inconclusive.
                    return ActionOutcome(actionId, result, attempt, outcome switch
                    {
                        ActionVerificationOutcome.Verified => VerificationClean,
                        ActionVerificationOutcome.NotVerified => VerificationStillDetected,
                        _ => VerificationInconclusive
                    });
                }

                // Without a catalog check, the script may report its own verification at
                // output.verified in its envelope.
                var verifiedRead = TryReadScriptReportedVerified(result.Output);
                var scriptVerified = !forAutopilot && verifiedRead.GetValueOrDefault();
                // Keeps the last 400 characters on one line for the log; a 1000-character output
                // logs characters 600 to 999.
                var outputTail = !string.IsNullOrEmpty(result.Output)
                    ? result.Output.Substring(Math.Max(0, result.Output.Length - 400)).Replace("\r", " ").Replace("\n", " ")
                    : "(empty)";
                PostFixScanLog.Write($"ExecuteVettedAction script-verify-gate: actionId={actionId} "
                    + $"requiresRestart={attempt.RequiresRestart} verifiedRead={verifiedRead?.ToString() ?? "null"} "
                    + $"-> scriptVerified={scriptVerified} | outputTail={outputTail}");

                if (scriptVerified)
                {
                    OnActionVerified?.Invoke(this, new ActionVerifiedEvent(actionId, actionName, ActionVerificationOutcome.Verified));
                    _pendingScanOffer = true;
                    return ActionOutcome(actionId, result, attempt, VerificationClean);
                }

                // Success without any verification source is reported as unavailable.
                return ActionOutcome(actionId, result, attempt, VerificationUnavailable);
            }

            return ActionOutcome(actionId, result, attempt, VerificationUnavailable);
        }

        /// <summary>
        /// Builds the execution result payload attached to every vetted action tool result.
        /// </summary>
        private static string ActionOutcome(string actionId, PowerShellExecutionResult result, ActionAttempt attempt, string verification)
        {
            // The model reads success, the script output, whether the fix was checked and whether
            // a restart is needed.
            var payload = new Dictionary<string, object>
            {
                ["scriptId"] = actionId,
                ["success"] = result.Success,
                ["output"] = result.Output ?? string.Empty,
                ["verification"] = verification,
                ["requiresRestart"] = attempt.RequiresRestart
            };
            // Errors are attached only on failure, so warnings logged on a successful run stay out
            // of the model's view.
            if (!result.Success && result.Errors.Count > 0)
            {
                payload["errors"] = result.Errors;
            }

            return JsonSerializer.Serialize(payload);
        }

        /// <summary>
        /// A refusal payload: "success" is false and the refusal reason and detail tell the model
        /// why nothing ran.
        /// </summary>
        private static string ActionRefused(string actionId, string reason, string? detail = null) =>
            JsonSerializer.Serialize(new Dictionary<string, object?>
            {
                ["scriptId"] = actionId,
                ["success"] = false,
                [RefusedProperty] = reason,
                ["detail"] = detail
            });

        /// <summary>
        /// Tells the model that the screen now shows something waiting on the user, so it should
        /// not answer on the user's behalf.
        /// </summary>
        private static string UiTookOver(string what) =>
            JsonSerializer.Serialize(new Dictionary<string, object>
            {
                ["uiTookOver"] = true,
                ["detail"] = what
            });

        /// <summary>
        /// Only a JSON object carrying the refusal key counts; unparseable text is not a refusal.
        /// </summary>
        private static bool IsRefusal(string outcomeJson)
        {
            try
            {
                using var doc = JsonDocument.Parse(outcomeJson);
                return doc.RootElement.ValueKind == JsonValueKind.Object
                       && doc.RootElement.TryGetProperty(RefusedProperty, out _);
            }
            catch (JsonException)
            {
                return false;
            }
        }

        /// <summary>
        /// When no offer is shown, the guard's message goes back to the model as the tool result;
        /// when one is shown, the model's next reply is suppressed.
        /// </summary>
        private string OfferPostFixScan()
        {
            PostFixScanLog.Write("OfferPostFixScan: tool invoked by LLM");
            var (emitted, message) = TryEmitPostFixScanOffer();
            if (!emitted)
            {
                return message;
            }

            _suppressNextResponse = true;
            return UiTookOver("The scan offer is on screen with Yes/No buttons; the user has not answered yet.");
        }

        /// <summary>
        /// Entry point for showing the offer after a restart, with the same once-per-session
        /// guards.
        /// </summary>
        public void OfferPostFixScanAfterRestart()
        {
            TryEmitPostFixScanOffer();
        }

        /// <summary>
        /// Shows the post-fix scan offer once per session, after at least one successful fix and
        /// only when the catalog declares detection checks.
        /// </summary>
        private (bool Emitted, string Message) TryEmitPostFixScanOffer()
        {
            // Each refusal returns a message worded for the model, naming the rule that blocked
            // the offer.
            if (!_sessionStore.HasSession)
            {
                PostFixScanLog.Write("TryEmitPostFixScanOffer: no active session — returning ERROR");
                return (false, "ERROR: No active session.");
            }

            var session = _sessionStore.CurrentSession;
            // The flag is set on the session, so it also survives saving and reopening the chat.
            if (session.PostFixScanOffered)
            {
                PostFixScanLog.Write("TryEmitPostFixScanOffer: ALREADY_OFFERED short-circuit");
                return (false, "ALREADY_OFFERED: The post-fix scan offer has already been shown this session. Do not call this tool again.");
            }

            // At least one successful attempt is needed, whether or not it was verified.
            var hasSuccessful = session.Attempts.Exists(a => a.Success);
            PostFixScanLog.Write($"TryEmitPostFixScanOffer: session has {session.Attempts.Count} attempts, hasSuccessful={hasSuccessful}");
            if (!hasSuccessful)
            {
                return (false, "ERROR: No successful fix has been completed yet. Run an ExecuteVettedAction successfully before offering a post-fix scan.");
            }

            // The offer needs at least one catalog action with a detection check id; otherwise the
            // scan would have nothing to run.
            var hasChecks = false;
            if (_actionCatalog != null)
            {
                foreach (var action in _actionCatalog.Actions)
                {
                    if (action.Detection != null && !string.IsNullOrEmpty(action.Detection.CheckId))
                    {
                        hasChecks = true;
                        break;
                    }
                }
            }

            if (!hasChecks)
            {
                PostFixScanLog.Write("TryEmitPostFixScanOffer: catalog has no detection blocks — refusing offer");
                return (false, "ERROR: No detection checks are declared in the action catalog.");
            }

            // Set before the event is raised so a handler that re-enters cannot show a second
            // offer.
            session.PostFixScanOffered = true;
            PostFixScanLog.Write("TryEmitPostFixScanOffer: emitting consent prompt to UI");
            OnPostFixScanPrompt?.Invoke(this, new PostFixScanPromptEvent());
            return (true, string.Empty);
        }

        /// <summary>
        /// Returns the localized fallback text with the attempt count; an empty batch or a
        /// cancelled token gives an empty string.
        /// </summary>
        private Task<string> GenerateBatchCompletionSummaryAsync(IReadOnlyList<ActionAttempt> attempts, CancellationToken cancellationToken)
        {
            if (attempts.Count == 0 || cancellationToken.IsCancellationRequested)
            {
                return Task.FromResult(string.Empty);
            }

            return Task.FromResult(string.Format(Loc.Get("VerifiedClean_BatchFallbackFormat"), attempts.Count));
        }

        /// <summary>
        /// The detection script comes from the current bundle, so scans run the same verified code
        /// base as actions.
        /// </summary>
        private Task<string> GetScannerScriptAsync() => Task.FromResult(_bundleService.DetectionScript);

        /// <summary>
        /// Re-runs the action's own detection check after a fix: no finding means Verified,
        /// a finding means NotVerified, and anything that prevents a clean read is Unknown.
        /// </summary>
        private async Task<ActionVerificationOutcome> VerifyActionAsync(string actionId, CancellationToken cancellationToken)
        {
            // The check id is looked up in the catalog, so a missing catalog, a missing action or
            // a missing id all give Unknown.
            var action = _actionCatalog?.Actions.Find(a => string.Equals(a.Id, actionId, StringComparison.OrdinalIgnoreCase));
            var checkId = action?.Detection?.CheckId;
            if (string.IsNullOrEmpty(checkId))
            {
                PostFixScanLog.Write("VerifyActionAsync: actionId=" + actionId + " has no detection.checkId — Unknown");
                return ActionVerificationOutcome.Unknown;
            }

            PostFixScanLog.Write($"VerifyActionAsync: actionId={actionId} checkId={checkId} — invoking single-check scan");
            var scannerScript = await GetScannerScriptAsync();

            DetectionResult? scan;
            try
            {
                // Runs only this action's check, with nothing excluded; any exception, including
                // cancellation, is folded into Unknown.
                scan = await _detectionService.ScanAsync(new[] { checkId }, null, cancellationToken, scannerScript);
            }
            catch (Exception ex)
            {
                PostFixScanLog.Write("VerifyActionAsync: ScanAsync threw — Unknown (" + ex.Message + ")");
                return ActionVerificationOutcome.Unknown;
            }

            if (scan == null)
            {
                PostFixScanLog.Write("VerifyActionAsync: scan returned null — Unknown");
                return ActionVerificationOutcome.Unknown;
            }

            // A partial failure of this check means the scan could not read it, so the outcome
            // cannot be called clean.
            var partialFailure = scan.PartialFailures.Find(pf => string.Equals(pf.CheckId, checkId, StringComparison.OrdinalIgnoreCase));
            if (partialFailure != null)
            {
                PostFixScanLog.Write($"VerifyActionAsync: checkId={checkId} hit partialFailure ({partialFailure.Error}) — Unknown");
                return ActionVerificationOutcome.Unknown;
            }

            // A finding for the same check id means the problem is still there; its absence counts
            // as verified.
            var outcome = scan.Findings.Exists(f => string.Equals(f.CheckId, checkId, StringComparison.OrdinalIgnoreCase))
                ? ActionVerificationOutcome.NotVerified
                : ActionVerificationOutcome.Verified;
            PostFixScanLog.Write($"VerifyActionAsync: checkId={checkId} outcome={outcome}");
            return outcome;
        }

        /// <summary>
        /// Runs every catalog detection check, excluding actions already fixed this session,
        /// and reports the findings through <see cref="OnPostFixFindings"/>.
        /// </summary>
        public async Task RunPostFixScanAsync(CancellationToken cancellationToken = default)
        {
            // Without a session there is no attempt history to exclude and no place to store
            // findings, so nothing is raised.
            if (!_sessionStore.HasSession)
            {
                PostFixScanLog.Write("RunPostFixScanAsync: no active session — bailing");
                return;
            }

            var session = _sessionStore.CurrentSession;
            // Collects every catalog check id; duplicates are passed through as they are.
            var enabledChecks = new List<string>();
            if (_actionCatalog != null)
            {
                foreach (var action in _actionCatalog.Actions)
                {
                    if (action.Detection != null && !string.IsNullOrEmpty(action.Detection.CheckId))
                    {
                        enabledChecks.Add(action.Detection.CheckId);
                    }
                }
            }

            PostFixScanLog.Write($"RunPostFixScanAsync: enabledChecks={enabledChecks.Count} -> [{string.Join(",", enabledChecks)}]");
            if (enabledChecks.Count == 0)
            {
                var noCatalog = _actionCatalog == null;
                PostFixScanLog.Write($"RunPostFixScanAsync: no checks (noCatalog={noCatalog}) — emitting empty findings");
                // The last argument tells the UI whether the empty result came from a missing
                // catalog.
                OnPostFixFindings?.Invoke(this, new PostFixFindingsEvent(Array.Empty<Finding>(), Array.Empty<DetectionPartialFailure>(), noCatalog));
                return;
            }

            // Actions fixed successfully in this session are excluded, so the scan does not report
            // something just repaired.
            var excludedActions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var attempt in session.Attempts)
            {
                if (attempt.Success && !string.IsNullOrEmpty(attempt.ActionId))
                {
                    excludedActions.Add(attempt.ActionId);
                }
            }

            PostFixScanLog.Write("RunPostFixScanAsync: excludedActions=[" + string.Join(",", excludedActions) + "]");

            // The scan acts as its own turn: the bump makes any in-flight chat turn stale and ties
            // these events to the scan.
            int myGen = ++_turnGeneration;
            _currentCancellationToken = cancellationToken;
            UpdateState(AgentState.Observing);
            var scanActionName = Loc.Get("PostFixScan_ActionName");
            RaiseActionExecuting(myGen, scanActionName);

            PostFixScanLog.Write("RunPostFixScanAsync: invoking DetectionService.ScanAsync");
            var scannerScript = await GetScannerScriptAsync();
            var scan = await _detectionService.ScanAsync(enabledChecks, excludedActions, cancellationToken, scannerScript);
            // A stop or new session during the scan bumps the generation; the stale results are
            // then dropped without touching state.
            if (!IsCurrentTurn(myGen))
            {
                return;
            }

            // The scan pill always completes as successful, even when the scanner returns nothing.
            RaiseActionCompleted(myGen, new ActionAttempt { ActionId = "post-fix-scan", ActionName = scanActionName, Success = true });

            // A null scan means the scanner could not run, reported to the UI with the unavailable
            // flag set.
            if (scan == null)
            {
                PostFixScanLog.Write("RunPostFixScanAsync: ScanAsync returned null — scanner unavailable");
                UpdateState(AgentState.WaitingForUser);
                _currentCancellationToken = CancellationToken.None;
                OnPostFixFindings?.Invoke(this, new PostFixFindingsEvent(Array.Empty<Finding>(), Array.Empty<DetectionPartialFailure>(), true));
                return;
            }

            PostFixScanLog.Write($"RunPostFixScanAsync: scan complete in {scan.DurationMs}ms, findings={scan.Findings.Count}, partialFailures={scan.PartialFailures.Count}");
            UpdateState(AgentState.WaitingForUser);
            _currentCancellationToken = CancellationToken.None;
            // Stored on the session so SendSelectedFindingsAsync and
            // ExecuteSelectedFindingFixesAsync can look up the user's selection later.
            session.LatestFindings = scan.Findings;
            OnPostFixFindings?.Invoke(this, new PostFixFindingsEvent(scan.Findings, scan.PartialFailures, false));
        }

        /// <summary>
        /// Continues the conversation with a report of the findings the user selected.
        /// </summary>
        public async Task SendSelectedFindingsAsync(IReadOnlyList<string> selectedCheckIds, CancellationToken cancellationToken = default)
        {
            // Nothing to report without a selection or a session.
            if (selectedCheckIds == null || selectedCheckIds.Count == 0)
            {
                return;
            }

            if (!_sessionStore.HasSession)
            {
                return;
            }

            // Selection is matched by check id, ignoring case, against the latest stored scan; ids
            // not in that scan are ignored.
            var selected = _sessionStore.CurrentSession.LatestFindings
                .Where(f => selectedCheckIds.Contains(f.CheckId, StringComparer.OrdinalIgnoreCase))
                .ToList();
            if (selected.Count == 0)
            {
                return;
            }

            var report = BuildSelectedFindingsReportJson(selected);
            PostFixScanLog.Write($"SendSelectedFindingsAsync: continuing conversation with {selected.Count} selected finding(s), {report.Length}-char context report");
            // A null input continues the session with no user text; the report travels as
            // additional context.
            await RunChatTurnAsync(null, report, cancellationToken);
        }

        /// <summary>
        /// Serializes the findings as context; drops the evidence when the report would be too long.
        /// </summary>
        private static string BuildSelectedFindingsReportJson(IReadOnlyList<Finding> findings)
        {
            // The evidence of a finding is omitted when excluded or when its JSON element is
            // undefined.
            string Serialize(bool includeEvidence) => JsonSerializer.Serialize(new
            {
                findings = findings.Select(f => new
                {
                    checkId = f.CheckId,
                    actionId = f.ActionId,
                    severity = f.Severity,
                    title = f.Title,
                    evidence = !includeEvidence || f.Evidence.ValueKind == JsonValueKind.Undefined ? null : (object)f.Evidence
                })
            });

            var json = Serialize(true);
            // Example: a 60000-character report is above the 50000 cap, so it is rebuilt with
            // titles and ids only.
            if (json.Length > MaxAdditionalContextChars)
            {
                json = Serialize(false);
            }

            return json;
        }

        /// <summary>
        /// Runs the fix action of each selected finding in turn and returns a short summary of
        /// the batch.
        /// </summary>
        public async Task<string> ExecuteSelectedFindingFixesAsync(IReadOnlyList<string> selectedCheckIds, CancellationToken cancellationToken = default)
        {
            if (selectedCheckIds == null || selectedCheckIds.Count == 0)
            {
                return string.Empty;
            }

            if (!_sessionStore.HasSession)
            {
                return string.Empty;
            }

            var session = _sessionStore.CurrentSession;
            _currentCancellationToken = cancellationToken;
            // The attempt count before the batch marks where this batch's attempts start in the
            // session history.
            var attemptsBeforeBatch = session.Attempts.Count;

            try
            {
                foreach (var checkId in selectedCheckIds)
                {
                    var finding = session.LatestFindings.Find(f => string.Equals(f.CheckId, checkId, StringComparison.OrdinalIgnoreCase));
                    if (finding == null || string.IsNullOrEmpty(finding.ActionId))
                    {
                        continue;
                    }

                    // The plain catalog name is passed, and ExecuteVettedAction then resolves the
                    // localized one.
                    var actionName = _actionCatalog?.Actions
                        .Find(a => string.Equals(a.Id, finding.ActionId, StringComparison.OrdinalIgnoreCase))?.Name
                        ?? finding.ActionId;
                    try
                    {
                        // Not run for autopilot, so each fix can ask risk consent and verify
                        // itself like a chat tool call.
                        await ExecuteVettedAction(finding.ActionId, actionName);
                    }
                    catch (Exception)
                    {
                        // One failed fix does not stop the rest of the batch.
                    }

                    // Checked after each fix so a cancelled batch stops before the next one.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }
                }
            }
            finally
            {
                // In a finally so a failed or cancelled batch still clears the offer flag.
                _pendingScanOffer = false;
            }

            var batchAttempts = new List<ActionAttempt>();
            // Example: 4 attempts before the batch and 7 after gives the three attempts at indexes
            // 4, 5 and 6.
            if (session.Attempts.Count > attemptsBeforeBatch)
            {
                for (int i = attemptsBeforeBatch; i < session.Attempts.Count; i++)
                {
                    batchAttempts.Add(session.Attempts[i]);
                }
            }

            var batchSummary = string.Empty;
            if (batchAttempts.Count > 0 && !cancellationToken.IsCancellationRequested)
            {
                // The summary is persisted as an agent message but not emitted; the caller gets it
                // as the return value.
                batchSummary = await GenerateBatchCompletionSummaryAsync(batchAttempts, cancellationToken);
                if (!string.IsNullOrWhiteSpace(batchSummary) && _sessionStore.HasSession)
                {
                    _sessionStore.CurrentSession.AddAgentMessage(batchSummary);
                    await _sessionStore.SaveCurrentSessionAsync();
                }
            }

            // Reset so later actions outside the batch do not reuse the batch's token.
            _currentCancellationToken = CancellationToken.None;
            return batchSummary ?? string.Empty;
        }

        /// <summary>
        /// Reads a boolean at <paramref name="path"/> from the first JSON object in a script's
        /// output; null when absent or not a boolean.
        /// </summary>
        private static bool? TryReadScriptReportedBool(string? output, params string[] path)
        {
            // Blank output has no envelope to read.
            if (string.IsNullOrWhiteSpace(output))
            {
                return null;
            }

            // Parsing starts at the first brace, so any text before the envelope is skipped.
            var start = output.IndexOf('{');
            if (start < 0)
            {
                return null;
            }

            try
            {
                // System.Text.Json rejects content after the first complete value, so text after
                // the envelope makes the read return null. Example:
                // "Starting…\n{\"Success\":false}" gives false.
                using var doc = JsonDocument.Parse(output[start..]);
                var element = doc.RootElement;
                foreach (var segment in path)
                {
                    // A path through a non-object, such as a string at output, stops the walk with
                    // null.
                    if (element.ValueKind != JsonValueKind.Object)
                    {
                        return null;
                    }

                    if (!element.TryGetProperty(segment, out var next))
                    {
                        return null;
                    }

                    element = next;
                }

                // Only real JSON booleans count; "true" as a string or the number 1 give null.
                return element.ValueKind switch
                {
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    _ => null
                };
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// Tries the PascalCase key first and falls back to camelCase when the first read gives
        /// null.
        /// </summary>
        private static bool? TryReadScriptReportedSuccess(string? output) =>
            TryReadScriptReportedBool(output, "Success") ?? TryReadScriptReportedBool(output, "success");

        /// <summary>
        /// The verified flag sits nested under the envelope's output object.
        /// </summary>
        private static bool? TryReadScriptReportedVerified(string? output) =>
            TryReadScriptReportedBool(output, "output", "verified");

        /// <summary>
        /// Same two-spelling lookup as the success flag.
        /// </summary>
        private static bool? TryReadScriptReportedRequiresRestart(string? output) =>
            TryReadScriptReportedBool(output, "RequiresRestart") ?? TryReadScriptReportedBool(output, "requiresRestart");

        /// <summary>
        /// Reads the message, issues, fixes and temperatures a script reported in its result envelope.
        /// </summary>
        private static ActionResultFacts? TryReadActionResultFacts(string? output)
        {
            // Reads the same brace-prefixed envelope as the boolean readers and returns null when
            // there is none or it is not an object.
            if (string.IsNullOrWhiteSpace(output))
            {
                return null;
            }

            var start = output.IndexOf('{');
            if (start < 0)
            {
                return null;
            }

            try
            {
                using var doc = JsonDocument.Parse(output[start..]);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                {
                    return null;
                }

                var facts = new ActionResultFacts();
                if (root.TryGetProperty("Message", out var messageEl) && messageEl.ValueKind == JsonValueKind.String)
                {
                    facts.Message = messageEl.GetString() ?? string.Empty;
                }

                // Only a literal JSON true counts as success here.
                var success = root.TryGetProperty("Success", out var successEl) && successEl.ValueKind == JsonValueKind.True;
                var reportedLists = false;
                if (root.TryGetProperty("Details", out var details) && details.ValueKind == JsonValueKind.Object)
                {
                    if (details.TryGetProperty("IssuesFound", out var issues) && issues.ValueKind == JsonValueKind.Array)
                    {
                        // Set when the script reports either list at all, even empty, which lets
                        // an empty list read as nothing found rather than as unknown.
                        reportedLists = true;
                        foreach (var issue in issues.EnumerateArray())
                        {
                            // Blank and non-string entries are skipped.
                            if (issue.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(issue.GetString()))
                            {
                                facts.IssuesFound.Add(issue.GetString()!);
                            }
                        }
                    }

                    if (details.TryGetProperty("FixesApplied", out var fixes) && fixes.ValueKind == JsonValueKind.Array)
                    {
                        reportedLists = true;
                        foreach (var fix in fixes.EnumerateArray())
                        {
                            if (fix.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(fix.GetString()))
                            {
                                facts.FixesApplied.Add(fix.GetString()!);
                            }
                        }
                    }

                    if (details.TryGetProperty("Temperatures", out var temperatures) && temperatures.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var reading in temperatures.EnumerateArray())
                        {
                            if (reading.ValueKind != JsonValueKind.Object)
                            {
                                continue;
                            }

                            // A reading needs both a component name and a numeric temperature; a
                            // missing status shows as ok.
                            var component = reading.TryGetProperty("Component", out var componentEl) ? componentEl.GetString() : null;
                            double? celsius = reading.TryGetProperty("TemperatureC", out var tempEl) && tempEl.ValueKind == JsonValueKind.Number
                                ? tempEl.GetDouble()
                                : null;
                            var status = reading.TryGetProperty("Status", out var statusEl) ? statusEl.GetString() : null;
                            if (component != null && celsius.HasValue)
                            {
                                // Example: Component "cpu", TemperatureC 72 and no Status gives
                                // "CPU 72°C (ok)".
                                facts.Temperatures.Add($"{component.ToUpperInvariant()} {celsius}°C ({status ?? "ok"})");
                            }
                        }
                    }
                }

                // Something counts as changed when issues or fixes were listed, or when a
                // successful run reported no lists at all. Example: Success true with empty
                // IssuesFound and FixesApplied gives false; Success true without Details gives
                // true.
                var reportedChanges = facts.IssuesFound.Count > 0 || facts.FixesApplied.Count > 0;
                var cleanReport = success && reportedLists && !reportedChanges;
                facts.ChangedSomething = reportedChanges || (success && !cleanReport);
                return facts;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// True only when the catalog is loaded and the action declares a detection check id.
        /// </summary>
        public bool IsActionVerifiable(string actionId)
        {
            if (_actionCatalog == null)
            {
                return false;
            }

            return !string.IsNullOrEmpty(_actionCatalog.Actions
                .Find(a => string.Equals(a.Id, actionId, StringComparison.OrdinalIgnoreCase))?.Detection?.CheckId);
        }

        /// <summary>
        /// Values for the audit log: strings as their text, everything else as raw JSON, keys
        /// compared without case.
        /// </summary>
        private static Dictionary<string, string>? ParseParametersForAudit(string? parametersJson)
        {
            if (string.IsNullOrEmpty(parametersJson))
            {
                return null;
            }

            try
            {
                using var doc = JsonDocument.Parse(parametersJson);
                var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var property in doc.RootElement.EnumerateObject())
                {
                    // Example: {"Mode":"fast","Count":3} records Mode as fast and Count as 3, from
                    // raw JSON text.
                    values[property.Name] = property.Value.ValueKind == JsonValueKind.String
                        ? property.Value.GetString() ?? string.Empty
                        : property.Value.GetRawText();
                }

                return values;
            }
            catch
            {
                // Any parse failure, including a non-object root, drops the parameters from the
                // audit entry rather than failing the action.
                return null;
            }
        }

        private string AskUserQuestion(
            string question,
            string? actionId = null,
            string? parameterName = null,
            List<string>? translatedChoiceLabels = null,
            string? choices = null)
        {
            // The question is shown to the user, so the state moves to waiting before the prompt
            // appears.
            UpdateState(AgentState.WaitingForUser);

            // Explicit choices take priority; they come as a JSON array of objects with label and
            // value.
            List<AgentChoice>? choiceList = null;
            if (!string.IsNullOrWhiteSpace(choices))
            {
                try
                {
                    using var doc = JsonDocument.Parse(choices);
                    if (doc.RootElement.ValueKind == JsonValueKind.Array)
                    {
                        choiceList = new List<AgentChoice>();
                        foreach (var choiceEl in doc.RootElement.EnumerateArray())
                        {
                            // A missing label or value reads as empty, and entries without a label
                            // are dropped.
                            var label = choiceEl.TryGetProperty("label", out var labelEl) ? labelEl.GetString() ?? "" : "";
                            var value = choiceEl.TryGetProperty("value", out var valueEl) ? valueEl.GetString() ?? "" : "";
                            if (!string.IsNullOrEmpty(label))
                            {
                                choiceList.Add(new AgentChoice(label, value));
                            }
                        }

                        // An array with no usable entries counts as no choices, so the catalog
                        // fallback below is tried.
                        if (choiceList.Count == 0)
                        {
                            choiceList = null;
                        }
                    }
                }
                catch
                {
                    // Falls back to catalog-derived choices.
                }
            }

            // Falls back to choices derived from the named action and parameter.
            choiceList ??= TryBuildChoices(actionId, parameterName, translatedChoiceLabels);

            if (choiceList != null && choiceList.Count > 0)
            {
                // Single selection only; the question is also added to the transcript.
                OnChoicePrompt?.Invoke(this, new AgentChoicePrompt(question, choiceList, false));
                if (_sessionStore.HasSession)
                {
                    _sessionStore.CurrentSession.AddAgentMessage(question);
                    // The save is started without being awaited, since this method returns
                    // synchronously.
                    _sessionStore.SaveCurrentSessionAsync();
                }
            }
            else
            {
                EmitMessage(question);
                if (_sessionStore.HasSession)
                {
                    _sessionStore.CurrentSession.AddAgentMessage(question);
                    _sessionStore.SaveCurrentSessionAsync();
                }
            }

            // The prompt is already on screen, so the model's next reply is dropped.
            _suppressNextResponse = true;
            return UiTookOver("The question is on screen with its answer buttons; the user has not answered yet.");
        }

        private List<AgentChoice>? TryBuildChoices(string? actionId, string? parameterName, List<string>? translatedLabels = null)
        {
            // An action id without a parameter name is a yes/no question about running it;
            // translated labels at 0 and 1 replace the defaults.
            if (!string.IsNullOrEmpty(actionId) && string.IsNullOrEmpty(parameterName))
            {
                var yesLabel = translatedLabels != null && translatedLabels.Count > 0 && !string.IsNullOrEmpty(translatedLabels[0])
                    ? translatedLabels[0]
                    : Loc.Get("Choice_Yes");
                var noLabel = translatedLabels != null && translatedLabels.Count > 1 && !string.IsNullOrEmpty(translatedLabels[1])
                    ? translatedLabels[1]
                    : Loc.Get("Choice_No");
                return new List<AgentChoice> { new(yesLabel, "true"), new(noLabel, "false") };
            }

            // Both ids and a loaded catalog are needed to derive choices from a parameter.
            if (string.IsNullOrEmpty(actionId) || string.IsNullOrEmpty(parameterName) || _actionCatalog == null)
            {
                return null;
            }

            var action = _actionCatalog.Actions.Find(a => string.Equals(a.Id, actionId, StringComparison.OrdinalIgnoreCase));
            if (action == null)
            {
                return null;
            }

            var parameter = action.Parameters.Find(p => string.Equals(p.Name, parameterName, StringComparison.OrdinalIgnoreCase));
            if (parameter == null)
            {
                return null;
            }

            // A choice parameter offers each allowed value, labelled by the translated label at
            // the same index or by the value itself.
            if (string.Equals(parameter.Type, "choice", StringComparison.OrdinalIgnoreCase) && parameter.Choices.Count > 0)
            {
                var list = new List<AgentChoice>(parameter.Choices.Count);
                for (int i = 0; i < parameter.Choices.Count; i++)
                {
                    var value = parameter.Choices[i];
                    var label = translatedLabels != null && i < translatedLabels.Count && !string.IsNullOrEmpty(translatedLabels[i])
                        ? translatedLabels[i]
                        : value;
                    list.Add(new AgentChoice(label, value));
                }

                return list;
            }

            // A switch parameter becomes an on/off pair with values true and false.
            if (string.Equals(parameter.Type, "switch", StringComparison.OrdinalIgnoreCase))
            {
                // Without a translated or display name, long descriptions are shortened: a
                // 50-character description becomes its first 37 characters plus "...", 40 in all.
                var onLabel = translatedLabels != null && translatedLabels.Count > 0 && !string.IsNullOrEmpty(translatedLabels[0])
                    ? translatedLabels[0]
                    : !string.IsNullOrEmpty(parameter.DisplayName)
                        ? parameter.DisplayName
                        : parameter.Description.Length > 40
                            ? parameter.Description.Substring(0, 37) + "..."
                            : parameter.Description;
                var offLabel = translatedLabels != null && translatedLabels.Count > 1 && !string.IsNullOrEmpty(translatedLabels[1])
                    ? translatedLabels[1]
                    : !string.IsNullOrEmpty(parameter.NegativeDisplayName)
                        ? parameter.NegativeDisplayName
                        : Loc.Get("Choice_NoSkip");
                // The parameter's warning, when present, is attached to the on choice only.
                var onChoice = new AgentChoice(onLabel, "true", string.IsNullOrEmpty(parameter.Warning) ? null : parameter.Warning);
                var offChoice = new AgentChoice(offLabel, "false");
                return new List<AgentChoice> { onChoice, offChoice };
            }

            return null;
        }

        /// <summary>
        /// Asks the user for consent to screen control, unless the stored setting already
        /// decides it. Default deny: a timeout or cancellation means no consent.
        /// </summary>
        private async Task<bool> RequestAutopilotConsentAsync(CancellationToken cancellationToken)
        {
            // The stored setting decides first: Never denies without asking.
            var consent = ComputerUseSettings.Consent;
            if (consent == ComputerUseConsent.Never)
            {
                return false;
            }

            // Any stored value other than Never or Ask grants consent without a prompt.
            if (consent != ComputerUseConsent.Ask)
            {
                return true;
            }

            // The UI completes this source with the user's choice.
            var tcs = new TaskCompletionSource<ComputerUseConsent>();
            OnConsentRequired?.Invoke(this, new ConsentRequest(tcs));

            ComputerUseConsent granted;
            try
            {
                // The wait ends after 5 minutes or on turn cancellation, and either counts as no
                // consent.
                using var timeoutCts = new CancellationTokenSource(TimeSpan.FromMinutes(5));
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);
                granted = await tcs.Task.WaitAsync(linked.Token);
            }
            catch (OperationCanceledException)
            {
                return false;
            }

            // A returned Ask is read as no decision and Never as a refusal, neither as consent.
            return granted != ComputerUseConsent.Ask && granted != ComputerUseConsent.Never;
        }

        /// <summary>
        /// Asks the human for YES/NO consent before executing a medium-high or high risk action.
        /// Default deny: no subscriber, a timeout or cancellation means no action. The prompt is
        /// persisted as a choice card so a reopened session shows it with its answer.
        /// </summary>
        private async Task<bool> RequestRiskConsentAsync(string actionName, string? context, CancellationToken cancellationToken)
        {
            // With nothing listening no dialog can appear, so the action is denied.
            if (OnRiskConsentRequired is null)
            {
                return false;
            }

            // The prompt is also kept as a choice card so a reopened session shows the question
            // with its answer.
            var summary = new ChoicePromptSummary
            {
                Question = string.Format(Loc.Get("RiskConsent_BodyFormat"), actionName),
                Choices = new List<ChoicePromptOption>
                {
                    new() { Label = Loc.Get("RiskConsent_Allow"), Value = ConsentRunValue },
                    new() { Label = Loc.Get("RiskConsent_Cancel"), Value = ConsentDeclineValue }
                }
            };

            ChatMessage? promptMessage = null;
            if (_sessionStore.HasSession)
            {
                // Persisted before the dialog opens, so the card exists even if the app closes
                // while waiting.
                promptMessage = _sessionStore.CurrentSession.AddChoicePrompt(summary);
                await _sessionStore.SaveCurrentSessionAsync();
            }

            // Continuations run asynchronously, so the UI completing the source does not run the
            // rest of the action on its own stack.
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            OnRiskConsentRequired.Invoke(this, new RiskConsentRequest(actionName, tcs, context));

            try
            {
                using var timeoutCts = new CancellationTokenSource(TimeSpan.FromMinutes(5));
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);
                var approved = await tcs.Task.WaitAsync(linked.Token);
                // The answer is recorded on the card before the decision is returned.
                await RecordConsentAnswerAsync(promptMessage, summary, approved);
                return approved;
            }
            catch (OperationCanceledException)
            {
                // On timeout or cancellation the source is closed with false so the dialog's
                // holder sees a decision; the persisted card keeps no answer.
                tcs.TrySetResult(false);
                return false;
            }
        }

        /// <summary>
        /// Reads the current bundle directly, so an action counts as gated only while the loaded
        /// bundle lists it with medium-high or high risk.
        /// </summary>
        internal bool IsConsentGated(string actionId)
        {
            if (!string.IsNullOrEmpty(actionId)
                && _bundleService.Current is { } bundle
                && bundle.Actions.TryGetValue(actionId, out var action))
            {
                return action.RiskLevel is "medium-high" or "high";
            }

            return false;
        }

        /// <summary>
        /// A prompt that was never persisted has no card to update.
        /// </summary>
        private async Task RecordConsentAnswerAsync(ChatMessage? promptMessage, ChoicePromptSummary summary, bool approved)
        {
            if (promptMessage == null || !_sessionStore.HasSession)
            {
                return;
            }

            // Maps the boolean back to the card's run or decline value so the card shows the
            // pressed button.
            ApplyChoiceAnswer(summary, approved ? ConsentRunValue : ConsentDeclineValue);
            _sessionStore.CurrentSession.UpdateChoicePrompt(promptMessage, summary);
            await _sessionStore.SaveCurrentSessionAsync();
        }

        /// <summary>
        /// The narration shown in the consent dialog: flattened, stripped of markdown, and
        /// dropped when too long or when it contains a link.
        /// </summary>
        private static string? ConsentContext(string? narration)
        {
            // Null means the consent dialog shows no context line.
            if (string.IsNullOrWhiteSpace(narration))
            {
                return null;
            }

            // Line breaks and tabs become single spaces before markdown markers are stripped.
            var text = string.Join(' ', narration.Split(new[] { '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries)).Trim();
            // Example: "**Restart** the\nprint_spooler" becomes "Restart the print spooler" once
            // spaces are collapsed below.
            text = text.Replace("**", " ").Replace('*', ' ').Replace('`', ' ').Replace('_', ' ');
            text = string.Join(' ', text.Split(' ', StringSplitOptions.RemoveEmptyEntries));
            // Empty text, or text over 300 characters after cleaning, is dropped rather than
            // shortened.
            if (text.Length == 0 || text.Length > ConsentContextMaxLength)
            {
                return null;
            }

            // Any text containing a web link is dropped entirely, so the dialog never shows a
            // link.
            if (text.Contains("http://", StringComparison.OrdinalIgnoreCase) || text.Contains("https://", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return text;
        }

        /// <summary>
        /// Runs the parameterless low-risk companion scripts of an action. Companions that are
        /// missing, risky, or need parameters are skipped and audited.
        /// </summary>
        private async Task RunCompanionScriptsAsync(IReadOnlyList<string> companionIds, string primaryActionId, string phase)
        {
            foreach (var companionId in companionIds)
            {
                // Checked before each companion so a stopped turn runs no more of them.
                _currentCancellationToken.ThrowIfCancellationRequested();
                try
                {
                    // Companions are fetched from the bundle like the main action; a missing one
                    // is logged and skipped.
                    var companion = await _bundleService.GetActionAsync(companionId, false, _currentCancellationToken);
                    if (companion == null)
                    {
                        PostFixScanLog.Write($"RunCompanionScripts[{phase}]: '{companionId}' not in bundle — skipped");
                        await _auditLog.LogActionAsync(companionId, null, "skipped", 0,
                            phase + " companion of " + primaryActionId + ": not in the verified bundle.");
                        continue;
                    }

                    // Risky companions never run here because they would need their own consent
                    // dialog.
                    if (companion.RiskLevel is "medium-high" or "high")
                    {
                        PostFixScanLog.Write($"RunCompanionScripts[{phase}]: '{companionId}' is {companion.RiskLevel} risk — skipped");
                        await _auditLog.LogActionAsync(companionId, null, "skipped", 0,
                            $"{phase} companion of {primaryActionId}: {companion.RiskLevel} risk — never runs without its own consent.");
                        continue;
                    }

                    // A schema that rejects an empty object requires parameters, and companions
                    // are always run without any.
                    using var emptyInput = JsonDocument.Parse("{}");
                    if (!JsonSchemaLite.TryValidate(companion.InputSchema, emptyInput.RootElement, out _))
                    {
                        PostFixScanLog.Write($"RunCompanionScripts[{phase}]: '{companionId}' requires parameters — skipped");
                        await _auditLog.LogActionAsync(companionId, null, "skipped", 0,
                            phase + " companion of " + primaryActionId + ": signed schema requires parameters (companions run parameterless).");
                        continue;
                    }

                    // The same wrapper as the main script, without the parameter block.
                    var wrappedScript = "\r\n$scriptBlock = {\r\n" + companion.Script
                        + "\r\n}\r\n& $scriptBlock | ForEach-Object { Write-Information $_ -InformationAction Continue }";
                    var sw = Stopwatch.StartNew();
                    var result = await _powerShellService.ExecuteScriptAsync(wrappedScript, _currentCancellationToken, false, null);
                    sw.Stop();

                    // A missing success flag counts as success; only an explicit false in the
                    // envelope or a host failure counts as failure.
                    var succeeded = result.Success && TryReadScriptReportedSuccess(result.Output) != false;
                    await _auditLog.LogActionAsync(companionId, null, succeeded ? "success" : "failure", sw.ElapsedMilliseconds,
                        succeeded
                            ? phase + " companion of " + primaryActionId
                            : $"{phase} companion of {primaryActionId}: {string.Join("; ", result.Errors)}");
                }
                catch (OperationCanceledException)
                {
                    // Cancellation must reach the caller; other failures are audited and the loop
                    // goes on with the next companion.
                    throw;
                }
                catch (Exception ex)
                {
                    PostFixScanLog.Write($"RunCompanionScripts[{phase}]: '{companionId}' threw: {ex.Message}");
                    await _auditLog.LogActionAsync(companionId, null, "failure", 0,
                        $"{phase} companion of {primaryActionId} threw: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Checks the script's result envelope: a mismatched scriptId fails the run; output that
        /// fails the signed outputSchema is only logged.
        /// </summary>
        private async Task<bool> ValidateResultEnvelopeAsync(string actionId, BundleAction bundleAction, string? output)
        {
            // Output without a JSON object passes, because there is nothing to check against.
            if (string.IsNullOrWhiteSpace(output))
            {
                return true;
            }

            var start = output.IndexOf('{');
            if (start < 0)
            {
                return true;
            }

            try
            {
                using var doc = JsonDocument.Parse(output[start..]);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                {
                    return true;
                }

                // An envelope naming a different script id fails the run, so output from the wrong
                // script is never counted as this fix.
                if (root.TryGetProperty("scriptId", out var scriptIdEl)
                    && scriptIdEl.ValueKind == JsonValueKind.String
                    && !string.Equals(scriptIdEl.GetString(), actionId, StringComparison.OrdinalIgnoreCase))
                {
                    await _auditLog.LogActionAsync(actionId, null, "verification_failure", 0,
                        $"Result envelope echoed scriptId '{scriptIdEl.GetString()}' for action '{actionId}'.");
                    return false;
                }

                // A mismatch with the signed output schema is only logged as drift and does not
                // demote the run.
                if (bundleAction.OutputSchema.ValueKind == JsonValueKind.Object
                    && !JsonSchemaLite.TryValidate(bundleAction.OutputSchema, root, out var outputErrors))
                {
                    PostFixScanLog.Write("ValidateResultEnvelope: '" + actionId + "' output failed the signed outputSchema (log-only): " + string.Join("; ", outputErrors));
                    await _auditLog.LogActionAsync(actionId, null, "schema_drift", 0,
                        "Output failed the signed outputSchema (run not demoted): " + string.Join("; ", outputErrors));
                }

                return true;
            }
            catch (JsonException)
            {
                // Unparseable output after the brace is not treated as a mismatch.
                return true;
            }
        }

        /// <summary>
        /// Hands control to the autopilot session: relays its events, feeds it this round's
        /// sibling tool results, and records its summary and spend. Returns the context-limit
        /// handoff notice, if any.
        /// </summary>
        private async Task<string?> HandleAutopilotHandoffAsync(
            ChatToolUse toolUse,
            IReadOnlyList<ChatToolResult> siblingResults,
            string narration,
            string? systemDetails,
            string messageLanguage,
            CancellationToken cancellationToken)
        {
            // The handoff belongs to the calling turn's generation; a stop during autopilot makes
            // its final events go quiet.
            int myGen = _turnGeneration;
            UpdateState(AgentState.Executing);

            // Events for the taskbar and chat go through the dispatcher so the UI receives them on
            // its own thread.
            var dispatcher = _dispatcherQueue ?? DispatcherQueue.GetForCurrentThread();
            dispatcher.TryEnqueue(() => OnComputerUseSessionStarting?.Invoke(this, EventArgs.Empty));
            EmitMessage(Loc.Get("ComputerUse_ChatStatus"));

            // The autopilot session runs vetted actions through the same pipeline, flagged for
            // autopilot and with its own narration.
            _cuSession = new ComputerUseSession(_apiService, dispatcher, _auditLog,
                (t, m) => ExecuteVettedActionToolAsync(t, true, m));
            // Each relayed action event carries the localized action name.
            _cuSession.OnActionStarting += (s, e) => OnComputerUseActionStarting?.Invoke(this, LocalizeCuActionName(e));
            _cuSession.OnActionCompleted += (s, e) => OnComputerUseAction?.Invoke(this, LocalizeCuActionName(e));
            _cuSession.OnPaused += (s, e) => OnComputerUsePaused?.Invoke(this, e);
            _cuSession.OnResumed += (s, e) => OnComputerUseResumed?.Invoke(this, e);
            _cuSession.OnLongRunning += (s, e) => OnComputerUseLongRunning?.Invoke(this, e);

            // The autopilot session reports this round's other tool results together with the
            // autopilot call's own result, so every call of the round is answered.
            var toolResults = new List<AutopilotToolResult>(siblingResults.Count + 1);
            foreach (var sibling in siblingResults)
            {
                toolResults.Add(new AutopilotToolResult { ToolUseId = sibling.ToolUseId, Output = sibling.Output, IsError = sibling.IsError });
            }

            toolResults.Add(new AutopilotToolResult
            {
                ToolUseId = toolUse.Id,
                Output = "Autopilot is engaged: the user granted screen control, and the computer tool now operates their desktop."
            });

            // Only thinking and title updates are relayed here; text from the autopilot session
            // arrives through its summary.
            var streamHandlers = new TurnStreamHandlers
            {
                OnThinkingDelta = delta =>
                {
                    if (IsCurrentTurn(myGen))
                    {
                        OnThinkingDelta?.Invoke(this, delta);
                    }
                },
                OnSessionTitle = title =>
                {
                    if (!IsCurrentTurn(myGen))
                    {
                        return;
                    }

                    _sessionStore.CurrentSession.Title = title;
                    OnSessionTitleChanged?.Invoke(this, title);
                }
            };

            // Stays Cancelled unless the run returns normally, so the finally block reports a
            // sensible outcome.
            var endedOutcome = ComputerUseOutcome.Cancelled;
            string? summaryText;
            long chargeMicroUsd;
            string? handoffNotice;
            try
            {
                (endedOutcome, summaryText, chargeMicroUsd, handoffNotice) = await _cuSession.RunAsync(
                    _sessionStore.CurrentSession.SessionId, toolResults, narration, systemDetails, messageLanguage,
                    streamHandlers, cancellationToken);
                // A cancellation that arrives just as the session returns still goes down the
                // cancel path.
                cancellationToken.ThrowIfCancellationRequested();
            }
            catch (OperationCanceledException)
            {
                endedOutcome = ComputerUseOutcome.Cancelled;
                throw;
            }
            catch
            {
                endedOutcome = ComputerUseOutcome.Error;
                throw;
            }
            finally
            {
                // Always disposes the session; the ended event and state change go out only while
                // this turn is still current.
                _cuSession?.Dispose();
                _cuSession = null;
                if (IsCurrentTurn(myGen))
                {
                    OnComputerUseSessionEnded?.Invoke(this, endedOutcome);
                    UpdateState(AgentState.WaitingForUser);
                }
            }

            // A stale handoff records no spend, summary or notice, since a newer turn owns the
            // transcript.
            if (!IsCurrentTurn(myGen))
            {
                return null;
            }

            // The autopilot charge is added to the session total, which is persisted by the save
            // below.
            if (chargeMicroUsd > 0)
            {
                _sessionStore.CurrentSession.SpentMicroUsd += chargeMicroUsd;
            }

            if (!string.IsNullOrEmpty(summaryText))
            {
                _sessionStore.CurrentSession.AddAgentMessage(summaryText);
                EmitMessage(summaryText);
            }

            // The context-limit notice is returned so the turn can raise OnContextLimitHandoff
            // when it ends.
            if (!string.IsNullOrEmpty(handoffNotice))
            {
                _sessionStore.CurrentSession.AddAgentMessage(handoffNotice);
                EmitMessage(handoffNotice);
            }

            await _sessionStore.SaveCurrentSessionAsync();
            return handoffNotice;
        }

        /// <summary>
        /// Starts a new chat session and begins building the environment digest in the background.
        /// </summary>
        public async Task<AgentSession> StartNewSessionAsync(string? initialProblem = null, bool suppressWelcome = false, string reason = "unspecified")
        {
            // Bumping the generation and clearing the stop carry and parked question make a new
            // session start with no leftovers of the old one.
            EnsureInitialized();
            _turnGeneration++;
            _pendingCancellation = null;
            CancelPendingToolAnswer();

            var session = await _sessionStore.CreateSessionAsync(initialProblem);
            UpdateState(AgentState.Idle);

            // The audit call is started without being awaited.
            _auditLog.LogAppEventAsync("chat-session-started", "info", 0, null,
                new Dictionary<string, string> { ["reason"] = reason });

            // Background digest work: resolves while the user types their first prompt, so
            // the first turn awaits an already-finished task instead of building it inline.
            _envDigestTask = Task.Run(SystemEnvironmentDigest.TryBuild);

            // An initial problem shows the analyzing line; otherwise the welcome line appears
            // unless the caller suppressed it.
            if (!string.IsNullOrEmpty(initialProblem))
            {
                EmitMessage(Loc.Get("Agent_AnalyzingProblem"));
            }
            else if (!suppressWelcome)
            {
                EmitMessage(Loc.Get("Agent_WelcomeMessage"));
            }

            return session;
        }

        /// <summary>
        /// Resumes an existing session from storage.
        /// </summary>
        public Task ResumeSessionAsync(AgentSession session)
        {
            // Same reset as starting a session, so nothing from a previous conversation leaks into
            // the resumed one.
            EnsureInitialized();
            _turnGeneration++;
            _pendingCancellation = null;
            CancelPendingToolAnswer();

            // Terminal sessions keep their state; anything else resumes waiting for the user.
            var restoredState = session.State is AgentState.Complete or AgentState.Error ? session.State : AgentState.WaitingForUser;
            // A session that ended as Complete or Error keeps that state; any other state resumes
            // as waiting for the user.
            UpdateState(restoredState);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Processes a user input message. Starts a session if none exists.
        /// </summary>
        public Task ProcessUserInputAsync(
            string input,
            CancellationToken cancellationToken = default)
            => RunChatTurnAsync(input, additionalContext: null, cancellationToken);

        /// <summary>
        /// Continues a session that a turn had to conclude for context-fit reasons. A bridge line
        /// is shown first, then the handoff notice rides along as context with no user text.
        /// </summary>
        public async Task ContinueFromContextLimitAsync(
            string handoffNotice,
            CancellationToken cancellationToken = default)
        {
            // The bridge line is persisted and shown before the continuation turn starts.
            var bridge = Loc.Get("Agent_ContextHandoffContinuing");
            _sessionStore.CurrentSession.AddAgentMessage(bridge);
            await _sessionStore.SaveCurrentSessionAsync();
            EmitMessage(bridge);

            // Null input, so the handoff notice travels as context with no user text.
            await RunChatTurnAsync(
                null, additionalContext: handoffNotice, cancellationToken);
        }

        /// <summary>
        /// Resumes a turn the server parked with tool calls still to be answered.
        /// </summary>
        public Task ResumeParkedToolCallsAsync(
            IReadOnlyList<ChatToolUse> parkedToolUses,
            string? parkedAssistantText,
            CancellationToken cancellationToken = default)
        {
            // Nothing parked means there is no turn to resume.
            if (parkedToolUses == null || parkedToolUses.Count == 0)
                return Task.CompletedTask;

            return RunChatTurnAsync(
                null,
                additionalContext: null,
                cancellationToken,
                parkedToolUses: parkedToolUses,
                parkedAssistantText: parkedAssistantText);
        }

        /// <summary>
        /// Is this parked turn a single question the user can answer with a button?
        /// </summary>
        internal static bool IsResumableParkedQuestion(IReadOnlyList<ChatToolUse> parkedToolUses)
            => parkedToolUses.Count == 1
                && parkedToolUses[0].Name is AskUserQuestionTool or RequestConfirmationTool;

        /// <summary>
        /// Re-asks a parked question and continues the turn with the user's answer.
        /// </summary>
        internal Task ResumeParkedQuestionAsync(
            IReadOnlyList<ChatToolUse> parkedToolUses,
            string? parkedAssistantText,
            CancellationToken cancellationToken)
        {
            // Only a single question or confirmation call can be re-asked with buttons.
            if (!IsResumableParkedQuestion(parkedToolUses))
                return Task.CompletedTask;

            return RunChatTurnAsync(
                null,
                additionalContext: null,
                cancellationToken,
                parkedToolUses: parkedToolUses,
                parkedAssistantText: parkedAssistantText,
                restoringParkedQuestion: true);
        }

        /// <summary>
        /// The shared turn lifecycle. <paramref name="input"/> null means "continue the session":
        /// the wire message carries no user text and only <paramref name="additionalContext"/>
        /// rides along.
        /// </summary>
        private async Task RunChatTurnAsync(
            string? input,
            string? additionalContext,
            CancellationToken cancellationToken,
            IReadOnlyList<ChatToolUse>? parkedToolUses = null,
            string? parkedAssistantText = null,
            bool restoringParkedQuestion = false)
        {
            // The token is stored for code that reads the turn's token from the field, such as
            // ExecuteVettedAction.
            EnsureInitialized();
            _currentCancellationToken = cancellationToken;

            if (!_sessionStore.HasSession)
            {
                // A parked answer arriving after its session is gone has no turn to continue, so
                // it does not start a new session.
                if (parkedToolUses != null)
                {
                    // A parked answer arrived after its session is gone; there is no turn to continue.
                    return;
                }

                // A first message with no session starts one quietly, without the welcome line.
                await StartNewSessionAsync(suppressWelcome: true, reason: "first-message-bootstrap");
            }

            // User text is persisted before the network call, so it is kept even if the send
            // fails.
            if (input != null)
            {
                _sessionStore.CurrentSession.AddUserMessage(input);
                await _sessionStore.SaveCurrentSessionAsync();
            }

            // Awaits the digest started at session start; a resumed session with no digest task
            // builds one now.
            var systemDetails = await (_envDigestTask ??= Task.Run(SystemEnvironmentDigest.TryBuild));

            // "match-display" is an alias, not a language tag: resolve it to the UI language.
            var messageLanguage = SettingsStore.GetLannetecMessageLanguage();
            // A "match-display" setting becomes the effective UI language before it goes over the
            // wire.
            if (messageLanguage == "match-display")
            {
                messageLanguage = LocalizationService.Instance.ResolveEffectiveLanguage();
            }

            // Stop-note carry, consumed only when there is a server session to pair it against.
            var wireInput = input;
            // Consumed at once, so the stop note is used by this send only, even if the send
            // fails.
            var cancellation = _pendingCancellation;
            _pendingCancellation = null;

            List<ChatToolResult>? cancellationResults = null;
            // The carry is used only when the server already knows this session; otherwise it is
            // dropped, since there is nothing to pair it with.
            if (cancellation != null && _sessionStore.CurrentSession.ServerSessionEstablished)
            {
                if (cancellation.ToolUses != null)
                {
                    // The interrupted turn was driving tools - close exactly those calls.
                    // Completed results pass through as they were; the rest read as the
                    // possibly-not-applied note.
                    cancellationResults = new List<ChatToolResult>(cancellation.ToolUses.Count);
                    // Each interrupted call gets exactly one result: its finished one, or the
                    // possibly-not-applied note.
                    foreach (var toolUse in cancellation.ToolUses)
                    {
                        var completedResult = cancellation.CompletedResults.FirstOrDefault(r => r.ToolUseId == toolUse.Id);
                        cancellationResults.Add(completedResult ?? new ChatToolResult(toolUse.Id, BuildCancelledToolResultText()));
                    }
                }
                else if (wireInput != null)
                {
                    // Example: "still broken" becomes the stop note, a blank line, then "still
                    // broken"; with no user text the note is dropped.
                    wireInput = BuildStoppedTurnNote() + "\n\n" + wireInput;
                }
            }

            // The bump marks this as the live turn and makes any older turn's continuations stale.
            int myGen = ++_turnGeneration;
            // A restored parked question keeps its waiting state rather than flashing Reasoning.
            if (!restoringParkedQuestion)
            {
                UpdateState(AgentState.Reasoning);
            }

            // Turn telemetry: ties "started" and its terminal outcome into one unit.
            var turnStopwatch = Stopwatch.StartNew();
            // A random id links the turn's start and end audit records.
            var turnId = Guid.NewGuid().ToString("N");
            // Tracks whether an end record was written, so the finally block can add an abandoned
            // one.
            bool turnTerminalLogged = false;
            // Metadata shared by the start and end audit records of this turn.
            Dictionary<string, string> TurnMetadata() => new()
            {
                ["turnId"] = turnId,
                ["generation"] = myGen.ToString(System.Globalization.CultureInfo.InvariantCulture),
            };
            // Writing an end record flips the flag first so the finally block never writes a
            // second one.
            Task LogTurnTerminal(string outcome, string? error = null)
            {
                turnTerminalLogged = true;
                return _auditLog.LogAppEventAsync("chat-turn", outcome, turnStopwatch.ElapsedMilliseconds, error, TurnMetadata());
            }

            string? contextLimitHandoffNotice = null;
            // Awaited so the start record is written before any outcome record.
            await _auditLog.LogAppEventAsync("chat-turn", "started", 0, null, TurnMetadata());

            try
            {
                try
                {
                    // Narration is collected per turn, so consent dialogs never quote an earlier
                    // turn.
                    _turnNarration.Clear();

                    // Adopts the server's session id as soon as the stream reveals it, so a stop
                    // before the turn finishes can still pair its carry.
                    void AdoptServerSession(string sid)
                    {
                        if (!IsCurrentTurn(myGen) || string.IsNullOrEmpty(sid))
                        {
                            return;
                        }

                        // The adoption is started without being awaited, so the stream handler
                        // returns at once.
                        _sessionStore.AdoptBackendSessionAsync(sid);
                        OnBackendSessionStarted?.Invoke(this, sid);
                    }

                    // Every handler checks the generation, so a stream that outlives its turn
                    // updates nothing.
                    var streamHandlers = new TurnStreamHandlers
                    {
                        OnMessageStart = AdoptServerSession,
                        OnTextDelta = delta =>
                        {
                            // Streamed text is dropped while a UI tool or parked replay owns the
                            // screen.
                            if (IsCurrentTurn(myGen) && !_suppressNextResponse)
                            {
                                _turnNarration.Append(delta);
                                OnAssistantTextDelta?.Invoke(this, delta);
                            }
                        },
                        OnThinkingDelta = delta =>
                        {
                            if (IsCurrentTurn(myGen) && !_suppressNextResponse)
                            {
                                OnThinkingDelta?.Invoke(this, delta);
                            }
                        },
                        OnMessageBreak = () =>
                        {
                            if (IsCurrentTurn(myGen) && !_suppressNextResponse)
                            {
                                OnMessageBreak?.Invoke(this, EventArgs.Empty);
                            }
                        },
                        OnTurnReset = () =>
                        {
                            // A server reset discards the text so far, including the narration a
                            // consent dialog would quote.
                            if (IsCurrentTurn(myGen) && !_suppressNextResponse)
                            {
                                _turnNarration.Clear();
                                OnTurnReset?.Invoke(this, EventArgs.Empty);
                            }
                        },
                        OnSessionTitle = title =>
                        {
                            if (!IsCurrentTurn(myGen))
                            {
                                return;
                            }

                            _sessionStore.CurrentSession.Title = title;
                            OnSessionTitleChanged?.Invoke(this, title);
                        }
                    };

                    ChatTurnResult turn;
                    // A parked turn already has its tool calls, so no model call is made and the
                    // loop starts with them.
                    if (parkedToolUses != null)
                    {
                        // This turn's calls are already in hand: no model call.
                        turn = new ChatTurnResult
                        {
                            SessionId = _sessionStore.CurrentSession.SessionId,
                            AssistantText = parkedAssistantText ?? string.Empty,
                            ToolUses = parkedToolUses
                        };

                        // The parked text was already shown when the turn was parked.
                        _suppressNextResponse = true;
                    }
                    else
                    {
                        // A null session id asks the server to start a new session; otherwise the
                        // turn continues the established one.
                        var sessionId = _sessionStore.CurrentSession.ServerSessionEstablished
                            ? _sessionStore.CurrentSession.SessionId
                            : null;
                        // The Streaming phase lets a stop here produce a plain note instead of
                        // tool closures.
                        _turnPhase = TurnPhase.Streaming;
                        turn = await _apiService.SendChatTurnAsync(
                            sessionId, wireInput, cancellationResults, systemDetails, messageLanguage,
                            additionalContext, streamHandlers, cancellationToken);
                        // A stale turn does not adopt its session id, so the new turn keeps its
                        // own.
                        if (IsCurrentTurn(myGen) && !string.IsNullOrEmpty(turn.SessionId))
                        {
                            await _sessionStore.AdoptBackendSessionAsync(turn.SessionId);
                        }
                    }

                    // Counts how many rounds of tool results have been sent in this turn.
                    int round = 0;
                    while (true)
                    {
                        // Each iteration, including the first, stops at once on cancellation or
                        // when a newer turn takes over.
                        cancellationToken.ThrowIfCancellationRequested();
                        if (!IsCurrentTurn(myGen))
                        {
                            return;
                        }

                        // Every model response's charge is added to the session total, including
                        // tool rounds.
                        if (turn.TurnChargeMicroUsd > 0)
                        {
                            _sessionStore.CurrentSession.SpentMicroUsd += turn.TurnChargeMicroUsd;
                        }

                        var responseText = turn.AssistantText;

                        // Consuming read: this text is either rendered or suppressed, once.
                        var suppressText = _suppressNextResponse;
                        // Cleared here so suppression applies to exactly one response.
                        _suppressNextResponse = false;

                        // Visible text is persisted before it is emitted, so the transcript
                        // matches what the user saw.
                        if (!string.IsNullOrEmpty(responseText) && !suppressText)
                        {
                            _sessionStore.CurrentSession.AddAgentMessage(responseText);
                            await _sessionStore.SaveCurrentSessionAsync();
                            EmitMessage(responseText);
                        }
                        else if (turn.TurnChargeMicroUsd > 0)
                        {
                            // No visible text, but real spend - persist it.
                            await _sessionStore.SaveCurrentSessionAsync();
                        }

                        // A closed session ends the loop; its notice, if any, is shown now and
                        // raised as a handoff after the turn.
                        if (turn.SessionClosed)
                        {
                            contextLimitHandoffNotice = turn.ContextLimitNotice;
                            if (!string.IsNullOrEmpty(contextLimitHandoffNotice))
                            {
                                _sessionStore.CurrentSession.AddAgentMessage(contextLimitHandoffNotice);
                                await _sessionStore.SaveCurrentSessionAsync();
                                EmitMessage(contextLimitHandoffNotice);
                            }
                            break;
                        }

                        // No tool calls, or the round limit reached, ends the turn with the text
                        // already shown.
                        if (turn.ToolUses.Count == 0 || round >= MaxToolRoundsPerTurn)
                            break;

                        // An autopilot request is handled after this round's other tools, with
                        // their results handed to the autopilot session.
                        ChatToolUse? autopilotToolUse = turn.ToolUses.FirstOrDefault(t =>
                            t.Name == StartAutopilotTool);

                        // The tool loop's state is published for cancellation snapshots before any
                        // tool runs.
                        var results = new List<ChatToolResult>(turn.ToolUses.Count);
                        _turnPhase = TurnPhase.ExecutingTools;
                        _turnToolUses = turn.ToolUses;
                        _turnToolResults = results;

                        foreach (var toolUse in turn.ToolUses)
                        {
                            cancellationToken.ThrowIfCancellationRequested();

                            // The autopilot call runs last, after the round's other tools, with
                            // their results.
                            if (ReferenceEquals(toolUse, autopilotToolUse))
                            {
                                continue;
                            }

                            // Tools run one at a time, in the order the model listed them.
                            results.Add(await ExecuteToolUseAsync(toolUse, cancellationToken));
                        }

                        // A stop or new session during the tools discards this round's results.
                        if (!IsCurrentTurn(myGen))
                        {
                            return;
                        }

                        if (autopilotToolUse is not null)
                        {
                            // Declining, a timeout or cancellation all count as no consent.
                            if (await RequestAutopilotConsentAsync(cancellationToken))
                            {
                                // The autopilot phase carries no tool list, so a stop during it
                                // gives a plain note rather than tool closures.
                                _turnPhase = TurnPhase.Autopilot;
                                _turnToolUses = null;
                                _turnToolResults = null;
                                contextLimitHandoffNotice = await HandleAutopilotHandoffAsync(
                                    autopilotToolUse, results, turn.AssistantText,
                                    systemDetails, messageLanguage, cancellationToken);
                                if (!IsCurrentTurn(myGen))
                                {
                                    return;
                                }

                                // Autopilot ends the turn: its summary stands as the reply, and no
                                // further model call is made in this turn.
                                _suppressNextResponse = false;
                                break;
                            }

                            // Declined: close the autopilot call and let the model continue without it.
                            results.Add(new ChatToolResult(autopilotToolUse.Id, DeniedToolResult));
                        }

                        // Clears the tool state before sending results, so a stop during the send
                        // gives a plain note.
                        UpdateState(AgentState.Reasoning);
                        _turnPhase = TurnPhase.Streaming;
                        _turnToolUses = null;
                        _turnToolResults = null;
                        turn = await _apiService.SendChatToolResultsAsync(
                            _sessionStore.CurrentSession.SessionId, results,
                            systemDetails, messageLanguage, streamHandlers, cancellationToken);
                        // Counted only after results are sent, so the limit check on the next
                        // response sees the rounds used.
                        round++;
                    }

                    // Reached by every path that leaves the loop normally, including session close
                    // and autopilot.
                    UpdateState(AgentState.WaitingForUser);

                    // The scan offer waits while a restart card is pending, and is not shown
                    // after a context-limit handoff.
                    if (_pendingScanOffer)
                    {
                        // The flag is consumed here whether or not an offer follows.
                        _pendingScanOffer = false;
                        if (_pendingRestartAttempt is not null)
                        {
                            PostFixScanLog.Write("Scan offer held: a restart card is pending for this turn.");
                        }
                        else if (contextLimitHandoffNotice is null)
                        {
                            TryEmitPostFixScanOffer();
                        }
                    }

                    // Fired after the reply and after any scan offer decision, so the restart card
                    // comes last.
                    if (_pendingRestartAttempt is not null)
                    {
                        var pendingRestart = _pendingRestartAttempt;
                        _pendingRestartAttempt = null;
                        OnRestartRequired?.Invoke(this, pendingRestart);
                    }

                    // Logged before the handoff event so the success record is written first.
                    await LogTurnTerminal("success");

                    // The handoff is raised last, after all other end-of-turn UI has been shown.
                    if (!string.IsNullOrEmpty(contextLimitHandoffNotice))
                    {
                        OnContextLimitHandoff?.Invoke(this, contextLimitHandoffNotice);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Every cancelled turn gets a stopped record, even a stale one.
                    await LogTurnTerminal("stopped");

                    if (!IsCurrentTurn(myGen))
                    {
                        // A newer turn owns the transcript now. Our cancelled turn must not
                        // append a stale "stopped" line or regain the UI state.
                        return;
                    }

                    // Only the live turn snapshots its work for the next send; the guard inside
                    // also keeps an earlier snapshot.
                    CaptureCancellationContext();
                    if (_sessionStore.HasSession)
                    {
                        _sessionStore.CurrentSession.AddAgentMessage(Loc.Get("Agent_Stopped"));
                        await _sessionStore.SaveCurrentSessionAsync();
                    }

                    EmitMessage(Loc.Get("Agent_Stopped"));
                    UpdateState(AgentState.WaitingForUser);
                }
                catch (Exception ex)
                {
                    // Every failed turn gets a failure record, even a stale one.
                    await LogTurnTerminal("failure", ex.Message);

                    if (!IsCurrentTurn(myGen))
                    {
                        // A stale turn crash should stay contained to its own generation.
                        return;
                    }

                    // Classifies and records the error, then shows it and returns to waiting.
                    await EmitErrorAsync(ex, input);
                }
            }
            finally
            {
                // Catches paths that skipped both catch blocks, such as returns taken because the
                // turn went stale.
                if (!turnTerminalLogged)
                {
                    // A turn that ended without a terminal record still gets one.
                    try
                    {
                        await LogTurnTerminal("abandoned");
                    }
                    catch
                    {
                        // Best-effort: never let bookkeeping mask the original exception path.
                    }
                }

                // Resets the shared token and the restart carry whatever the outcome.
                _currentCancellationToken = CancellationToken.None;
                _pendingRestartAttempt = null;
                // Only the live turn clears the phase fields, so a stale turn does not wipe a
                // newer turn's tool state.
                if (IsCurrentTurn(myGen))
                {
                    _turnPhase = TurnPhase.None;
                    _turnToolUses = null;
                    _turnToolResults = null;
                }
            }
        }

        private async Task<ChatToolResult> ExecuteToolUseAsync(ChatToolUse toolUse, CancellationToken cancellationToken)
        {
            // Known UI tool names go to their handlers; every other name is treated as a vetted
            // action id.
            switch (toolUse.Name)
            {
                case AskUserQuestionTool:
                    return await RunAuditedUiToolAsync(
                        AskUserQuestionTool,
                        () => HandleAskUserQuestionAsync(toolUse, cancellationToken));
                case RequestConfirmationTool:
                    return await RunAuditedUiToolAsync(
                        RequestConfirmationTool,
                        () => HandleRequestConfirmationAsync(toolUse, cancellationToken));
                case RestartComputerTool:
                    return await RunAuditedUiToolAsync(
                        RestartComputerTool,
                        () => Task.FromResult(HandleRestartComputer(toolUse)));
                case ShowSummaryTool:
                    return await RunAuditedUiToolAsync(
                        ShowSummaryTool,
                        () => HandleShowSummaryAsync(toolUse));
                case DetectIssuesTool:
                    // The detection tool writes its own audit record with scan metadata.
                    return await HandleDetectIssuesAsync(toolUse, cancellationToken);
                default:
                    return await ExecuteVettedActionToolAsync(toolUse);
            }
        }

        /// <summary>
        /// Runs a UI tool handler and records a "tool:&lt;name&gt;" audit line with its outcome
        /// and elapsed time; a cancelled handler is recorded as "stopped".
        /// </summary>
        private async Task<ChatToolResult> RunAuditedUiToolAsync(string toolName, Func<Task<ChatToolResult>> run)
        {
            // Timed so the audit record carries how long the UI tool took, including the user's
            // wait.
            var sw = Stopwatch.StartNew();

            try
            {
                var result = await run();

                // An error result is recorded as a failure, with its text as the detail.
                await _auditLog.LogAppEventAsync(
                    "tool:" + toolName,
                    result.IsError ? "failure" : "success",
                    sw.ElapsedMilliseconds,
                    result.IsError ? result.Output : null);

                return result;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is recorded as stopped and then rethrown to reach the turn.
                await _auditLog.LogAppEventAsync("tool:" + toolName, "stopped", sw.ElapsedMilliseconds);
                throw;
            }
        }

        /// <summary>
        /// Runs the requested detection checks (or every catalog check) and returns the findings.
        /// </summary>
        private async Task<ChatToolResult> HandleDetectIssuesAsync(ChatToolUse toolUse, CancellationToken cancellationToken)
        {
            // Only non-blank strings from checkIds are used; an empty or absent list means run
            // every check.
            List<string>? requestedChecks = null;
            if (toolUse.Input.ValueKind == JsonValueKind.Object
                && toolUse.Input.TryGetProperty("checkIds", out var checkIdsEl)
                && checkIdsEl.ValueKind == JsonValueKind.Array)
            {
                requestedChecks = new List<string>();
                foreach (var checkIdEl in checkIdsEl.EnumerateArray())
                {
                    if (checkIdEl.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(checkIdEl.GetString()))
                    {
                        requestedChecks.Add(checkIdEl.GetString()!);
                    }
                }

                if (requestedChecks.Count == 0)
                {
                    requestedChecks = null;
                }
            }

            // Example: no checkIds in the input and a catalog with two checks runs both; with no
            // catalog the list is empty.
            var checkIds = requestedChecks
                ?? _actionCatalog?.Actions
                    .Where(a => !string.IsNullOrEmpty(a.Detection?.CheckId))
                    .Select(a => a.Detection!.CheckId)
                    .ToList()
                ?? new List<string>();

            if (checkIds.Count == 0)
            {
                return new ChatToolResult(toolUse.Id, "Error: no detection checks are available (catalog not loaded or it declares none).", true);
            }

            // The scan shows as the Observing state in the UI.
            UpdateState(AgentState.Observing);
            var sw = Stopwatch.StartNew();
            var scan = await _detectionService.ScanAsync(checkIds, null, cancellationToken, await GetScannerScriptAsync());
            sw.Stop();

            // The number of checks run is always recorded; findings and failed ids are added when
            // the scan produced them.
            var metadata = new Dictionary<string, string> { ["checksRun"] = checkIds.Count.ToString() };
            if (scan != null)
            {
                metadata["findings"] = scan.Findings.Count.ToString();
                if (scan.Findings.Count > 0)
                {
                    metadata["findingCheckIds"] = string.Join(",", scan.Findings.Select(f => f.CheckId));
                }

                if (scan.PartialFailures.Count > 0)
                {
                    metadata["failedCheckIds"] = string.Join(",", scan.PartialFailures.Select(pf => pf.CheckId));
                }
            }

            await _auditLog.LogAppEventAsync(
                "tool:" + DetectIssuesTool,
                scan == null ? "failure" : "success",
                sw.ElapsedMilliseconds,
                scan == null ? "Scanner could not run or produced unparseable output." : null,
                metadata);

            if (scan == null)
            {
                return new ChatToolResult(toolUse.Id, "Error: the detection scanner could not run or produced unparseable output.", true);
            }

            // The model receives the checks run, the findings with evidence when present, and any
            // checks that could not be read.
            var json = JsonSerializer.Serialize(new
            {
                checksRun = checkIds,
                findings = scan.Findings.Select(f => new
                {
                    checkId = f.CheckId,
                    actionId = f.ActionId,
                    severity = f.Severity,
                    title = f.Title,
                    evidence = f.Evidence.ValueKind == JsonValueKind.Undefined ? null : (object)f.Evidence
                }),
                partialFailures = scan.PartialFailures.Select(pf => new
                {
                    checkId = pf.CheckId,
                    error = pf.Error
                })
            });
            return new ChatToolResult(toolUse.Id, json, false);
        }

        /// <summary>
        /// Reads a string property off a tool call's input object, null when absent or not a string.
        /// </summary>
        private static string? ReadInputString(JsonElement input, string property)
            => input.ValueKind == JsonValueKind.Object
                && input.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;

        /// <summary>
        /// Waits for the user's answer to the question on screen. No timeout: the user may leave
        /// and come back; cancellation of the turn, or a session reset, abandons the await.
        /// </summary>
        private async Task<string> AwaitUserAnswerAsync(CancellationToken cancellationToken)
        {
            // Continuations run asynchronously, so submitting an answer from the UI does not run
            // the turn's rest on the UI call stack.
            var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Arms the slot that TrySubmitToolAnswer completes; it replaces any earlier slot.
            _pendingToolAnswer = tcs;
            UpdateState(AgentState.WaitingForUser);

            // Turn cancellation cancels the wait; there is no timeout, since the user may come
            // back much later.
            using var registration = cancellationToken.Register(() => tcs.TrySetCanceled(cancellationToken));

            try
            {
                return await tcs.Task;
            }
            finally
            {
                // Never leave a dead slot armed.
                if (ReferenceEquals(_pendingToolAnswer, tcs))
                {
                    _pendingToolAnswer = null;
                }
            }
        }

        private async Task<ChatToolResult> HandleAskUserQuestionAsync(
            ChatToolUse toolUse,
            CancellationToken cancellationToken)
        {
            // A missing or blank question is sent back to the model as an error result.
            var question = ReadInputString(toolUse.Input, "question");
            if (string.IsNullOrWhiteSpace(question))
            {
                return new ChatToolResult(toolUse.Id, "Error: AskUserQuestion requires a non-empty 'question'.", true);
            }

            List<AgentChoice>? choices = null;
            if (toolUse.Input.ValueKind == JsonValueKind.Object
                && toolUse.Input.TryGetProperty("choices", out var choicesEl)
                && choicesEl.ValueKind == JsonValueKind.Array)
            {
                choices = new List<AgentChoice>();
                foreach (var choiceEl in choicesEl.EnumerateArray())
                {
                    // Only objects with a non-blank label count; a choice without a value uses its
                    // label as the value.
                    if (choiceEl.ValueKind != JsonValueKind.Object) continue;
                    var label = choiceEl.TryGetProperty("label", out var labelEl) ? labelEl.GetString() : null;
                    if (string.IsNullOrWhiteSpace(label)) continue;
                    var value = choiceEl.TryGetProperty("value", out var valueEl) ? valueEl.GetString() : null;
                    choices.Add(new AgentChoice(label, string.IsNullOrEmpty(value) ? label : value));
                }
                if (choices.Count == 0) choices = null;
            }

            // Example: one valid choice, or six, gives the error result; two to five proceed.
            if (choices == null || choices.Count is < 2 or > 5)
            {
                return new ChatToolResult(toolUse.Id, "Error: AskUserQuestion requires 2-5 choices. Ask open-ended questions in normal chat.", true);
            }

            // Multi-select is on only for a literal JSON true.
            var allowMultiple = toolUse.Input.ValueKind == JsonValueKind.Object
                                && toolUse.Input.TryGetProperty("allowMultiple", out var am)
                                && am.ValueKind == JsonValueKind.True;

            // The call id is kept so the result answers this exact call after the wait.
            var callId = toolUse.Id;
            var answer = await AskAndAwaitAnswerAsync(question, choices, cancellationToken, allowMultiple);
            return new ChatToolResult(callId, answer, false);
        }

        /// <summary>
        /// Records a restart requirement; the restart prompt is shown after the turn's reply.
        /// </summary>
        private ChatToolResult HandleRestartComputer(ChatToolUse toolUse)
        {
            // A missing or blank reason is sent back to the model as an error.
            var reason = ReadInputString(toolUse.Input, "reason");
            if (string.IsNullOrWhiteSpace(reason))
            {
                return new ChatToolResult(toolUse.Id, "Error: RestartComputer requires a non-empty 'reason'.", true);
            }

            // The first restart request of the turn wins; later ones in the same turn do not
            // replace it.
            _pendingRestartAttempt ??= new ActionAttempt
            {
                ActionId = RestartComputerTool,
                ActionName = reason,
                Success = true,
                RequiresRestart = true,
                RestartReason = reason
            };

            return new ChatToolResult(toolUse.Id, "The restart prompt will be shown to the user after your reply. They may decline, so do not tell them the computer has restarted — explain briefly why it needs to.", false);
        }

        /// <summary>
        /// Asks a Yes/No confirmation with launcher-provided choices and waits for the answer.
        /// </summary>
        private async Task<ChatToolResult> HandleRequestConfirmationAsync(
            ChatToolUse toolUse,
            CancellationToken cancellationToken)
        {
            var message = ReadInputString(toolUse.Input, "message");
            if (string.IsNullOrWhiteSpace(message))
            {
                return new ChatToolResult(toolUse.Id, "Error: request_confirmation requires a non-empty 'message'.", true);
            }

            // An optional detail is shown below the message, separated by a blank line.
            var detail = ReadInputString(toolUse.Input, "detail");
            var prompt = string.IsNullOrWhiteSpace(detail) ? message : message + "\n\n" + detail;
            // Yes and No are the launcher's own localized labels, and the model receives confirmed
            // or declined.
            var choices = new List<AgentChoice>
            {
                new(Loc.Get("Choice_Yes"), "confirmed"),
                new(Loc.Get("Choice_No"), "declined")
            };

            var callId = toolUse.Id;
            var answer = await AskAndAwaitAnswerAsync(prompt, choices, cancellationToken, false);
            return new ChatToolResult(callId, answer, false);
        }

        /// <summary>
        /// Shows a prompt (as a persisted choice card, or as plain text without choices), waits
        /// for the answer and records it in the session.
        /// </summary>
        private async Task<string> AskAndAwaitAnswerAsync(
            string prompt,
            List<AgentChoice>? choices,
            CancellationToken cancellationToken,
            bool allowMultiple = false)
        {
            // A prompt with choices becomes a persisted choice card; one without choices is a
            // plain agent message.
            var summary = choices != null
                ? new ChoicePromptSummary
                {
                    Question = prompt,
                    AllowMultiple = allowMultiple,
                    Choices = choices.Select(choice => new ChoicePromptOption { Label = choice.Label, Value = choice.Value }).ToList()
                }
                : null;

            ChatMessage? promptMessage = null;
            if (_sessionStore.HasSession)
            {
                if (summary != null)
                {
                    // The card is kept so the answer can be written into it once it arrives.
                    promptMessage = _sessionStore.CurrentSession.AddChoicePrompt(summary);
                }
                else
                {
                    _sessionStore.CurrentSession.AddAgentMessage(prompt);
                }

                await _sessionStore.SaveCurrentSessionAsync();
            }

            if (choices != null)
            {
                OnChoicePrompt?.Invoke(this, new AgentChoicePrompt(prompt, choices, allowMultiple));
            }
            else
            {
                EmitMessage(prompt);
            }

            // Throws on cancellation, so nothing below records an answer for a stopped turn.
            var answer = await AwaitUserAnswerAsync(cancellationToken);

            if (_sessionStore.HasSession)
            {
                // A card records the selection on itself; a plain question records the answer as a
                // user message.
                if (promptMessage != null && summary != null)
                {
                    ApplyChoiceAnswer(summary, answer);
                    _sessionStore.CurrentSession.UpdateChoicePrompt(promptMessage, summary);
                }
                else
                {
                    _sessionStore.CurrentSession.AddUserMessage(answer);
                }

                await _sessionStore.SaveCurrentSessionAsync();
            }

            // The answer goes back to the model next, so the state returns to Reasoning.
            UpdateState(AgentState.Reasoning);
            return answer;
        }

        internal static void ApplyChoiceAnswer(ChoicePromptSummary summary, string answer)
        {
            // A reply that matches no choice value is kept as a typed answer instead.
            summary.Selected = ParseSelectedValues(summary, answer);
            summary.TypedAnswer = summary.Selected.Count > 0 ? null : answer;
        }

        /// <summary>
        /// Matching is exact and case-sensitive, and the result keeps the card's choice order.
        /// </summary>
        private static List<string> ParseSelectedValues(ChoicePromptSummary summary, string answer)
        {
            var values = summary.Choices.Select(choice => choice.Value).ToList();
            var selected = new HashSet<string>(StringComparer.Ordinal);
            // Multi-select answers arrive as a JSON array of values; any other text selects
            // nothing and is later kept as typed.
            if (summary.AllowMultiple)
            {
                try
                {
                    using var doc = JsonDocument.Parse(answer);
                    if (doc.RootElement.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var item in doc.RootElement.EnumerateArray())
                        {
                            if (item.ValueKind == JsonValueKind.String)
                            {
                                selected.Add(item.GetString() ?? string.Empty);
                            }
                        }
                    }
                }
                catch (JsonException)
                {
                    // A typed answer selects nothing.
                }
            }
            else
            {
                selected.Add(answer);
            }

            // Example: choices a, b, c with answer ["c","a","x"] give [a, c]; x matches no choice
            // and is dropped.
            return values.Where(selected.Contains).ToList();
        }

        /// <summary>
        /// Shows a summary message in the chat.
        /// </summary>
        private async Task<ChatToolResult> HandleShowSummaryAsync(ChatToolUse toolUse)
        {
            // A missing or blank body is sent back to the model as an error.
            var body = ReadInputString(toolUse.Input, "body");
            if (string.IsNullOrWhiteSpace(body))
            {
                return new ChatToolResult(toolUse.Id, "Error: show_summary requires a non-empty 'body'.", true);
            }

            var title = ReadInputString(toolUse.Input, "title");
            // A title, when present, is shown above the body with a blank line between.
            var summary = string.IsNullOrWhiteSpace(title) ? body : title + "\n\n" + body;
            if (_sessionStore.HasSession)
            {
                _sessionStore.CurrentSession.AddAgentMessage(summary);
                await _sessionStore.SaveCurrentSessionAsync();
            }

            EmitMessage(summary);
            // The model only needs to know the summary was shown.
            return new ChatToolResult(toolUse.Id, "acknowledged", false);
        }

        private async Task<ChatToolResult> ExecuteVettedActionToolAsync(ChatToolUse toolUse, bool forAutopilot = false, string? narration = null)
        {
            // The tool name itself is the action id.
            var actionId = toolUse.Name;
            var action = _actionCatalog?.Actions.Find(a => string.Equals(a.Id, actionId, StringComparison.OrdinalIgnoreCase));
            // Only an object input is passed as parameters; any other kind runs with none.
            var parameters = toolUse.Input.ValueKind == JsonValueKind.Object ? toolUse.Input.GetRawText() : null;
            // Without narration from the autopilot session, the turn's streamed text explains the
            // action in consent dialogs.
            var outcome = await ExecuteVettedAction(actionId, action?.Name ?? actionId, parameters,
                narration ?? _turnNarration.ToString(), forAutopilot);
            // Refusals are marked as error results so the model sees the call did not run.
            return new ChatToolResult(toolUse.Id, outcome, IsRefusal(outcome));
        }

        private void EmitMessage(string message)
        {
            OnAgentMessage?.Invoke(this, message);
        }

        private async Task EmitErrorAsync(Exception ex, string? lastUserInput)
        {
            // Turns the exception into a user-facing error kind and title.
            var error = AgentErrorClassifier.Classify(ex, lastUserInput);
            await _auditLog.LogAppEventAsync("chat-turn", "failure", 0, $"{error.Kind}: {error.Title}");

            if (_sessionStore.HasSession)
            {
                // An error marker is added so a reopened session shows where the turn failed.
                _sessionStore.CurrentSession.AddErrorMarker(error);
                try
                {
                    await _sessionStore.SaveCurrentSessionAsync();
                }
                catch
                {
                    // The error is still surfaced even when it cannot be persisted.
                }
            }

            OnError?.Invoke(this, error);
            UpdateState(AgentState.WaitingForUser);
        }

        private void UpdateState(AgentState state)
        {
            // The session state is updated only when a session exists, while the event fires
            // either way.
            if (_sessionStore.HasSession)
            {
                _sessionStore.CurrentSession.State = state;
            }

            OnStateChanged?.Invoke(this, state);
        }

        /// <summary>
        /// Converts the JSON parameters into a PowerShell hashtable; invalid names and nulls are
        /// dropped, objects and arrays pass as raw JSON text.
        /// </summary>
        private static Hashtable BuildPowerShellParameterTable(string jsonParameters)
        {
            // Keys are compared without case, matching how PowerShell treats parameter names.
            var table = new Hashtable(StringComparer.OrdinalIgnoreCase);
            try
            {
                using var doc = JsonDocument.Parse(jsonParameters);
                foreach (var property in doc.RootElement.EnumerateObject())
                {
                    var name = property.Name;
                    var value = property.Value;
                    // Names that are not plain identifiers are skipped rather than passed to the
                    // script.
                    if (!IsValidParameterName(name))
                    {
                        continue;
                    }

                    switch (value.ValueKind)
                    {
                        // Example: {"Count":3,"Ratio":0.5,"Tags":["a"],"X":null} gives Count as a
                        // long 3, Ratio as a double 0.5, Tags as the text ["a"], and no X.
                        case JsonValueKind.Null:
                            continue;
                        case JsonValueKind.True:
                            table[name] = true;
                            continue;
                        case JsonValueKind.False:
                            table[name] = false;
                            continue;
                        case JsonValueKind.String:
                            table[name] = value.GetString() ?? string.Empty;
                            continue;
                        case JsonValueKind.Number:
                            // Whole numbers become longs; other numbers become doubles.
                            if (value.TryGetInt64(out var integer))
                            {
                                table[name] = integer;
                            }
                            else if (value.TryGetDouble(out var number))
                            {
                                table[name] = number;
                            }
                            continue;
                        default:
                            // Objects and arrays arrive as raw JSON text for the script to parse
                            // itself.
                            table[name] = value.GetRawText();
                            continue;
                    }
                }
            }
            catch (JsonException)
            {
                // Unparseable parameters yield an empty table.
            }

            // Unparseable JSON gives an empty table, so the script runs with its defaults.
            return table;
        }

        private static bool IsValidParameterName(string name)
        {
            // Names are limited to 64 characters of letters, digits and underscores;
            // "drive_letter" passes and "drive-letter" fails.
            if (string.IsNullOrEmpty(name) || name.Length > 64)
            {
                return false;
            }

            foreach (var c in name)
            {
                if (!char.IsLetterOrDigit(c) && c != '_')
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Holds what TryReadActionResultFacts reads from a script's envelope.
        /// </summary>
        private sealed class ActionResultFacts
        {
            /// <summary>
            /// True when the script listed issues or fixes, or reported success without listing
            /// anything.
            /// </summary>
            public bool ChangedSomething { get; set; }
            public string Message { get; set; } = string.Empty;
            public List<string> IssuesFound { get; } = new List<string>();
            public List<string> FixesApplied { get; } = new List<string>();
            public List<string> Temperatures { get; } = new List<string>();
        }

        /// <summary>
        /// Where the in-flight turn is; CaptureCancellationContext uses it to decide between tool
        /// closures and a plain stop note.
        /// </summary>
        private enum TurnPhase
        {
            /// <summary>
            /// No turn in flight, so a stop has nothing to capture.
            /// </summary>
            None = 0,
            Streaming = 1,
            /// <summary>
            /// Tools are running, so a stop closes each pending call with a result.
            /// </summary>
            ExecutingTools = 2,
            Autopilot = 3,
        }
    }
}
