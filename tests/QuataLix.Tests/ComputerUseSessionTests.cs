/*
 * Exercises ComputerUseSession.RunAsync, the autopilot loop, on sessions that a chat turn has
 * first handed over. HandOverAsync sends a message ending in a "/tool start-autopilot" line, takes
 * the single tool use returned and wraps it as the result for the autopilot's first turn.
 * NewSession builds a session whose script runner either records calls or throws if any script is
 * asked for. The tests cover a completed run, a cancellation raised from the stream handler, and
 * an unpaid turn reaching the caller as an exception classified as out of credits.
 */
using QuataLix.Agent;
using QuataLix.Services;
using Xunit;

namespace QuataLix.Tests;

[Collection(StandInCollection.Name)]
public class ComputerUseSessionTests(StandInFixture standIn)
{
    [Fact]
    public void An_action_without_a_string_is_described_by_its_name()
    {
        // With the second argument at its default, the description is just the action name.
        Assert.Equal("scroll", ComputerUseSession.DescribeAction("scroll", default));
    }

    /// <summary>A chat turn that hands over to the autopilot with <paramref name="input"/>, and the
    /// handover's result that the autopilot's first turn carries.</summary>
    private async Task<(string SessionId, List<AutopilotToolResult> Results)> HandOverAsync(string input = "{}")
    {
        await standIn.SignInAsync();
        standIn.Server.Balance = StandInFixture.Credit;
        // The second line asks the server for a start-autopilot tool use with input as its
        // arguments; Assert.Single fails unless exactly one tool use comes back.
        var chat = await new LannetecApiService().SendChatTurnAsync(null, "Fix my screen\n/tool start-autopilot " + input);
        var handoff = Assert.Single(chat.ToolUses);
        return (chat.SessionId, [new AutopilotToolResult { ToolUseId = handoff.Id, Output = "Autopilot is engaged." }]);
    }

    /// <summary>
    /// The default runner throws, so a test that expects no script step fails loudly if one runs.
    /// </summary>
    private static ComputerUseSession NewSession(Func<ChatToolUse, string?, Task<ChatToolResult>>? runScript = null) =>
        new(new LannetecApiService(), null, new AuditLogService(),
            runScript ?? ((_, _) => throw new InvalidOperationException("no script was asked for")));

    [Fact]
    public async Task A_run_carries_out_each_step_the_backend_asks_for_and_ends_completed_with_its_closing_text()
    {
        // The steps list tells the server which tool uses to send in turn: a screenshot through
        // the computer tool, then the set-standin-marker script.
        var (sessionId, results) = await HandOverAsync(
            """{"steps":["/tool computer {\"action\":\"screenshot\"}","/tool set-standin-marker {\"note\":\"autopilot\"}"]}""");
        var scripts = new List<string>();
        // Records each script name and answers every call with the same text, which later appears
        // in the summary.
        using var session = NewSession((toolUse, _) =>
        {
            scripts.Add(toolUse.Name);
            return Task.FromResult(new ChatToolResult(toolUse.Id, "marker written"));
        });
        var streamed = "";

        var (outcome, summary, charge, _) = await session.RunAsync(sessionId, results, "Fixing the screen", null, "en-US",
            new TurnStreamHandlers { OnTextDelta = d => streamed += d }, CancellationToken.None);

        Assert.Equal(ComputerUseOutcome.Completed, outcome);
        // Off Windows the computer action cannot run, so its result is an error.
        Assert.Contains("Tool results: computer: Error", streamed);
        Assert.Equal(["set-standin-marker"], scripts);
        // The summary is the script's result text followed by the closing text.
        Assert.Equal("Tool results: set-standin-marker: marker written The autopilot steps are done.", summary);
        // A positive charge shows the run was billed.
        Assert.True(charge > 0);
    }

    [Fact]
    public async Task A_run_stopped_while_its_turn_streams_ends_cancelled()
    {
        var (sessionId, results) = await HandOverAsync();
        using var session = NewSession();
        using var stop = new CancellationTokenSource();

        // Cancels on the first streamed piece of text, so the stop arrives mid-turn rather than
        // before the run starts.
        var (outcome, summary, _, _) = await session.RunAsync(sessionId, results, "Fixing the screen", null, "en-US",
            new TurnStreamHandlers { OnTextDelta = _ => stop.Cancel() }, stop.Token);

        Assert.Equal(ComputerUseOutcome.Cancelled, outcome);
        // A cancelled run returns no summary.
        Assert.Null(summary);
    }

    [Fact]
    public async Task A_run_whose_turn_the_backend_refuses_as_unpaid_reaches_the_caller_as_that_failure()
    {
        var (sessionId, results) = await HandOverAsync();
        using var session = NewSession();
        // Set to zero after the handover, so the handover turn was paid but the autopilot's turn
        // is refused.
        standIn.Server.Balance = 0;

        var failure = await Assert.ThrowsAnyAsync<Exception>(() => session.RunAsync(sessionId, results, "Fixing the screen", null,
            "en-US", new TurnStreamHandlers(), CancellationToken.None));
        // ThrowsAnyAsync accepts any exception type; the test pins only what AgentErrorClassifier
        // makes of it.
        Assert.Equal(AgentErrorKind.OutOfCredits, AgentErrorClassifier.Classify(failure, null).Kind);
    }
}
