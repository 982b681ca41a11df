using QuataLix.Agent;
using QuataLix.Models;
using QuataLix.Services;
using QuataLix.StandIn;
using Xunit;

namespace QuataLix.Tests;

/// <summary>
/// The agent's jobs end to end: LannetecAgent built as the window builds it (no UI thread, so no
/// DispatcherQueue), against the stand-in, whose agent answers "/tool NAME {json}" lines by calling
/// that tool and echoes the tool results it gets back ("Tool results: NAME: output").
/// </summary>
[Collection(StandInCollection.Name)]
public class AgentJobsTests(StandInFixture standIn)
{
    /// <summary>Where the stand-in bundle's scripts leave their files.</summary>
    private static readonly string StandInFolder = Path.Combine(Path.GetTempPath(), "lannetec-standin");

    /// <summary>
    /// The window's services (MainWindow.Startup.cs, the constructor) and its agent (MainWindow.AgentSetup.cs, CreateAndWireAgent),
    /// initialized as InitializeChatModeAsync does; returns once the agent holds the bundle's catalog.
    /// Without a <paramref name="store"/> holding a session to resume, the agent starts a new one.
    /// </summary>
    private async Task<LannetecAgent> NewAgentAsync(SessionStoreService? store = null)
    {
        // Signing in comes first: without a live bearer token every /api/v1 route except the
        // version check answers 401, and the bundle could not be fetched.
        await standIn.SignInAsync();
        var api = new LannetecApiService();
        // This has to be read before the ??= below, because after that line store is never null.
        var resuming = store is not null;
        store ??= new SessionStoreService();
        var bundle = new LauncherBundleService(api, new DeviceKeyService());
        var agent = new LannetecAgent(store, new PowerShellService(), api, bundle, null, null);
        await agent.InitializeAsync();
        // The catalog can arrive after InitializeAsync returns, so this polls up to 300 times 50
        // ms, about 15 seconds; if it never arrives, the assert's message is the bundle's
        // UnavailableReason.
        for (var i = 0; i < 300 && !agent.IsActionVerifiable("clear-standin-marker"); i++)
            await Task.Delay(50);
        Assert.True(agent.IsActionVerifiable("clear-standin-marker"), bundle.UnavailableReason);
        // A resumed agent gets its session from the caller's ResumeSessionAsync, so only a fresh
        // agent starts one here.
        if (!resuming)
            await agent.StartNewSessionAsync(null, false, "startup");
        return agent;
    }

    private static List<string> Messages(LannetecAgent agent)
    {
        var messages = new List<string>();
        // Subscribed after NewAgentAsync, so startup messages are not in the list and the last
        // entry belongs to the test's own turn.
        agent.OnAgentMessage += (_, m) => messages.Add(m);
        return messages;
    }

    [Fact]
    public async Task A_chat_turn_streams_its_reply_adopts_the_backend_session_and_saves_it()
    {
        standIn.Server.Balance = StandInFixture.Credit;
        var agent = await NewAgentAsync();
        var messages = Messages(agent);
        var streamed = "";
        string? backendId = null;
        agent.OnAssistantTextDelta += (_, d) => streamed += d;
        agent.OnBackendSessionStarted += (_, id) => backendId = id;

        await agent.ProcessUserInputAsync("My printer is offline");

        Assert.Equal("You said: My printer is offline", streamed);
        Assert.Equal(streamed, messages[^1]);
        Assert.StartsWith("sess_", backendId);
        // The backend's session id ("sess_" prefix) becomes the agent's job id.
        Assert.Equal(backendId, agent.CurrentJobId);
        // This is read through a new SessionStoreService, so the session has to be found by the
        // backend id it adopted.
        var saved = await new SessionStoreService().LoadSessionAsync(backendId!);
        Assert.True(saved!.ServerSessionEstablished);
        Assert.Contains(saved.ConversationHistory, m => m.Content == streamed);
    }

    [Fact]
    public async Task A_question_is_put_to_the_user_and_the_answer_goes_back_as_its_tool_result()
    {
        standIn.Server.Balance = StandInFixture.Credit;
        var agent = await NewAgentAsync();
        var messages = Messages(agent);
        // The prompt is raised while the turn is still running, so the turn is not awaited until
        // after the answer has been submitted.
        var asked = new TaskCompletionSource<AgentChoicePrompt>();
        agent.OnChoicePrompt += (_, p) => asked.TrySetResult(p);

        var turn = agent.ProcessUserInputAsync(
            """/tool AskUserQuestion {"question":"Which printer?","choices":[{"label":"Office","value":"office"},{"label":"Home","value":"home"}]}""");
        var prompt = await asked.Task.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal("Which printer?", prompt.Question);
        Assert.Equal(["office", "home"], prompt.Choices.Select(c => c.Value));
        // The prompt event can fire before the agent accepts an answer, so this polls up to 300
        // times 10 ms.
        for (var i = 0; i < 300 && !agent.HasPendingToolAnswer; i++)
            await Task.Delay(10);
        Assert.True(agent.TrySubmitToolAnswer("office"));
        await turn;

        Assert.Equal("Tool results: AskUserQuestion: office", messages[^1]);
        // The question was answered once, so nothing is pending and a second answer is rejected.
        Assert.False(agent.TrySubmitToolAnswer("home"));
    }

    [Fact]
    public async Task A_high_risk_fix_runs_only_with_consent_and_a_parameter_outside_its_schema_is_refused_first()
    {
        standIn.Server.Balance = StandInFixture.Credit;
        var agent = await NewAgentAsync();
        var messages = Messages(agent);
        // The first consent prompt is declined and the second granted; Dequeue throws if a third
        // is asked.
        var answers = new Queue<bool>([false, true]);
        var asked = 0;
        agent.OnRiskConsentRequired += (_, request) =>
        {
            asked++;
            request.Completion.SetResult(answers.Dequeue());
        };
        // The folder is created first, so its later absence proves the reset script ran.
        Directory.CreateDirectory(StandInFolder);

        // The first line's parameter is outside the schema and is refused before any consent is
        // asked. Only the second line asks, and it is declined, so asked is 1 and the folder
        // stays.
        await agent.ProcessUserInputAsync("/tool reset-standin-folder {\"everything\":true}\n/tool reset-standin-folder {}");

        Assert.Equal(1, asked);
        Assert.True(Directory.Exists(StandInFolder));
        Assert.Contains("\"refused\":\"invalid-parameters\"", messages[^1]);
        Assert.Contains("\"refused\":\"user-declined\"", messages[^1]);

        // The second consent prompt is granted, so this call runs the script and deletes the
        // folder.
        await agent.ProcessUserInputAsync("/tool reset-standin-folder {}");

        Assert.Equal(2, asked);
        Assert.False(Directory.Exists(StandInFolder));
        Assert.StartsWith("Tool results: reset-standin-folder: {\"scriptId\":\"reset-standin-folder\",\"success\":true", messages[^1]);
        Assert.Contains("Reset the stand-in folder", messages[^1]);
    }

    /// <summary>The window's path: the scan offer's "Yes" runs the post-fix scan, and "Fix selected"
    /// on its findings card sends the ticked findings.</summary>
    [Fact]
    public async Task Detection_finds_issues_and_a_verified_fix_offers_a_scan_whose_selected_finding_is_fixed()
    {
        standIn.Server.Balance = StandInFixture.Credit;
        var agent = await NewAgentAsync();
        var messages = Messages(agent);
        var offers = 0;
        agent.OnPostFixScanPrompt += (_, _) => offers++;
        var scanned = new TaskCompletionSource<PostFixFindingsEvent>();
        agent.OnPostFixFindings += (_, e) => scanned.TrySetResult(e);

        await agent.ProcessUserInputAsync("/tool set-standin-marker {\"note\":\"paper jam\"}\n/tool detect_issues {}");
        Assert.Contains("{\"checkId\":\"standin-marker\",\"actionId\":\"clear-standin-marker\"", messages[^1]);
        Assert.Contains("\"note\":\"paper jam\"", messages[^1]);
        // Detection alone raises no post-fix scan offer.
        Assert.Equal(0, offers);

        // clear-standin-marker is the verifiable action that NewAgentAsync waits for, and running
        // it raises exactly one offer.
        await agent.ProcessUserInputAsync("/tool clear-standin-marker {}");
        Assert.Equal(1, offers);

        await agent.RunPostFixScanAsync();
        // The scan finds exactly one remaining issue, the leftover file, which is fixed by sending
        // its check id as the window's "Fix selected" does.
        var finding = Assert.Single((await scanned.Task).Findings);
        Assert.Equal(("standin-leftover", "clear-standin-leftover"), (finding.CheckId, finding.ActionId));

        await agent.SendSelectedFindingsAsync([finding.CheckId]);
        Assert.False(File.Exists(Path.Combine(StandInFolder, "leftover.tmp")));
        Assert.StartsWith("Tool results: clear-standin-leftover: {\"scriptId\":\"clear-standin-leftover\",\"success\":true", messages[^1]);
    }

    /// <summary>A restart asked for in a chat (RestartComputer), the task the window saves for it
    /// (SaveAgentTaskForRestartAsync), and the next start after a reboot (App.OnLaunched,
    /// ResumeAfterRestartAsync), which takes the same backend session up again.</summary>
    [Fact]
    public async Task After_a_reboot_the_saved_task_resumes_its_chat_in_the_same_backend_session()
    {
        standIn.Server.Balance = StandInFixture.Credit;
        var agent = await NewAgentAsync();
        var events = new List<string>();
        ActionAttempt? restart = null;
        agent.OnAgentMessage += (_, m) => events.Add(m);
        // The handler records the reason and also keeps the attempt, whose ActionId goes into the
        // saved task.
        agent.OnRestartRequired += (_, attempt) => events.Add("restart: " + (restart = attempt).RestartReason);
        await agent.ProcessUserInputAsync("/tool RestartComputer {\"reason\":\"finish the driver update\"}");
        // The restart card comes after the turn's reply.
        Assert.Equal("restart: finish the driver update", events[^1]);
        Assert.StartsWith("Tool results: RestartComputer: The restart prompt will be shown", events[^2]);
        var sessionId = agent.CurrentJobId!;
        var persistence = new TaskPersistenceService();
        // The task is saved as the window saves it, with the boot time at the moment of saving.
        await persistence.SaveTaskAsync(new PersistedTask
        {
            JobId = sessionId, ScriptId = restart!.ActionId, Problem = "driver update", SessionId = sessionId,
            Status = "restart_required", RequiresRestart = true, BootTimeAtSave = TaskPersistenceService.GetSystemBootTimeUtc(),
        });

        var task = await new TaskPersistenceService().GetPendingTaskAsync();
        // The boot time has not changed since saving, so no reboot is seen.
        Assert.False(TaskPersistenceService.HasRebootedSince(task!.BootTimeAtSave));
        // As if saved before the boot this machine last had.
        Assert.True(TaskPersistenceService.HasRebootedSince(task.BootTimeAtSave.AddHours(-1)));
        var store = new SessionStoreService();
        // Passing the store makes NewAgentAsync skip starting a new session, so ResumeSessionAsync
        // below sets the session.
        var resumed = await NewAgentAsync(store);
        await resumed.ResumeSessionAsync((await store.LoadSessionAsync(task.SessionId!))!);
        await resumed.ProcessUserInputAsync("It works now");

        Assert.Equal(sessionId, resumed.CurrentJobId);
        var (_, history) = await new LannetecApiService().GetSessionHistoryAsync(sessionId);
        // [^2] is used because the turn's reply follows the user's message in the backend history.
        Assert.Equal("It works now", history!.Messages[^2].Text);
        // Clearing the task leaves no pending task behind for later tests.
        await persistence.ClearTaskAsync();
        Assert.Null(await persistence.GetPendingTaskAsync());
    }

    [Fact]
    public async Task Screen_control_refused_at_the_consent_prompt_closes_the_autopilot_call_as_declined()
    {
        standIn.Server.Balance = StandInFixture.Credit;
        var agent = await NewAgentAsync();
        var messages = Messages(agent);
        // Answering Never refuses screen control.
        agent.OnConsentRequired += (_, request) => request.Completion.SetResult(ComputerUseConsent.Never);

        await agent.ProcessUserInputAsync("/tool start-autopilot {}");

        Assert.Equal("Tool results: start-autopilot: " + LannetecAgent.DeniedToolResult, messages[^1]);
    }

    [Fact]
    public async Task Backend_refusals_reach_the_user_as_typed_errors()
    {
        var agent = await NewAgentAsync();
        var errors = new List<AgentErrorKind>();
        agent.OnError += (_, e) => errors.Add(e.Kind);
        // Enough for one turn of "Hi": its charge leaves too little for the next.
        standIn.Server.Balance = StandInServer.ChargePerTurn + StandInServer.ChargePerChar * "Hi".Length + 10;

        await agent.ProcessUserInputAsync("Hi");
        // Balance was one turn's charge for "Hi" plus 10, so 10 is left and the second "Hi" cannot
        // be paid for.
        Assert.Equal(10, standIn.Server.Balance);
        await agent.ProcessUserInputAsync("Hi");
        await agent.ProcessUserInputAsync("/error 401");

        // The first turn raised no error, the unpaid second raises OutOfCredits, and the "/error
        // 401" line raises AuthExpired, in that order.
        Assert.Equal([AgentErrorKind.OutOfCredits, AgentErrorKind.AuthExpired], errors);
    }

    [Fact]
    public async Task Stop_during_a_script_ends_the_turn_and_the_next_message_closes_the_stopped_call()
    {
        standIn.Server.Balance = StandInFixture.Credit;
        var agent = await NewAgentAsync();
        var messages = Messages(agent);
        // The turn's token, cancelled from inside the handler below.
        using var cts = new CancellationTokenSource();
        // Stop pressed as the script starts, as the window stops (StopAutopilotNow): the agent stops
        // the turn, then the turn's token is cancelled.
        agent.OnActionExecuting += (_, _) =>
        {
            agent.StopCurrentTurnNow();
            cts.Cancel();
        };
        // Removed first, so a missing issue.flag shows that the script left nothing behind.
        if (Directory.Exists(StandInFolder))
            Directory.Delete(StandInFolder, true);

        await agent.ProcessUserInputAsync("/tool set-standin-marker {\"note\":\"stopped\"}", cts.Token);

        Assert.Equal(Loc.Get("Agent_Stopped"), messages[^1]);
        // After the stop the session waits for the user rather than staying in a running state.
        Assert.Equal(AgentState.WaitingForUser, agent.Session!.State);
        Assert.False(File.Exists(Path.Combine(StandInFolder, "issue.flag")));

        // The next message first closes the stopped tool call with the cancelled result, then gets
        // its own reply, so both appear in one message.
        await agent.ProcessUserInputAsync("Did it work?");

        Assert.StartsWith("Tool results: set-standin-marker: " + LannetecAgent.CancelledToolResultText, messages[^1]);
        Assert.EndsWith("You said: Did it work?", messages[^1]);
    }
}
