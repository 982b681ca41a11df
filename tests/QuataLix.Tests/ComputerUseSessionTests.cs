using System.Text.Json;
using QuataLix.Agent;
using QuataLix.Services;
using Xunit;

namespace QuataLix.Tests;

[Collection(StandInCollection.Name)]
public class ComputerUseSessionTests(StandInFixture standIn)
{
    // Expected: the program's own string for the key, with the value put in.
    [Theory]
    [InlineData("screenshot", "{}", "ComputerUse_Action_Screenshot", "")]
    [InlineData("cursor_position", "{}", "ComputerUse_Action_CursorPosition", "")]
    [InlineData("mouse_move", """{"coordinate":[120,80]}""", "ComputerUse_Action_MouseMoveFormat", "(120, 80)")]
    [InlineData("left_click", """{"coordinate":[5,6]}""", "ComputerUse_Action_ClickFormat", "(5, 6)")]
    [InlineData("double_click", """{"coordinate":[7,8]}""", "ComputerUse_Action_DoubleClickFormat", "(7, 8)")]
    [InlineData("type", """{"text":"ipconfig"}""", "ComputerUse_Action_TypeFormat", "ipconfig")]
    [InlineData("wait", """{"duration":3}""", "ComputerUse_Action_WaitFormat", "3")]
    public void Each_computer_action_is_described_by_its_own_string(string action, string input, string key, string value)
    {
        using var doc = JsonDocument.Parse(input);
        Assert.Equal(string.Format(Loc.Get(key), value), ComputerUseSession.DescribeAction(action, doc.RootElement));
    }

    [Fact]
    public void An_action_without_a_string_is_described_by_its_name()
    {
        Assert.Equal("scroll", ComputerUseSession.DescribeAction("scroll", default));
    }

    /// <summary>A chat turn that hands over to the autopilot, and the autopilot's first results.</summary>
    private async Task<(string SessionId, List<AutopilotToolResult> Results)> HandOverAsync()
    {
        await standIn.SignInAsync();
        var chat = await new LannetecApiService().SendChatTurnAsync(null, "Fix my screen\n/tool start-autopilot {}");
        var handoff = Assert.Single(chat.ToolUses);
        return (chat.SessionId, [new AutopilotToolResult { ToolUseId = handoff.Id, Output = "Autopilot is engaged." }]);
    }

    [Fact]
    public async Task A_run_whose_first_turn_asks_for_no_tools_ends_completed_with_its_text()
    {
        var (sessionId, results) = await HandOverAsync();
        using var session = new ComputerUseSession(new LannetecApiService(), null, new AuditLogService(),
            (_, _) => throw new InvalidOperationException("no script was asked for"));

        var (outcome, summary, charge, notice) = await session.RunAsync(sessionId, results, "Fixing the screen", null, "en-US",
            new TurnStreamHandlers(), CancellationToken.None);

        Assert.Equal(ComputerUseOutcome.Completed, outcome);
        Assert.Equal("Tool results: start-autopilot: Autopilot is engaged.", summary);
        Assert.Equal(0, charge);
        Assert.Null(notice);
    }

    [Fact]
    public async Task A_run_stopped_while_its_turn_streams_ends_cancelled()
    {
        var (sessionId, results) = await HandOverAsync();
        using var session = new ComputerUseSession(new LannetecApiService(), null, new AuditLogService(),
            (_, _) => throw new InvalidOperationException("no script was asked for"));
        using var stop = new CancellationTokenSource();

        var (outcome, summary, _, _) = await session.RunAsync(sessionId, results, "Fixing the screen", null, "en-US",
            new TurnStreamHandlers { OnTextDelta = _ => stop.Cancel() }, stop.Token);

        Assert.Equal(ComputerUseOutcome.Cancelled, outcome);
        Assert.Null(summary);
    }

    [Fact]
    public async Task A_run_whose_turn_the_backend_refuses_as_unpaid_reaches_the_caller_as_that_failure()
    {
        var (sessionId, results) = await HandOverAsync();
        using var session = new ComputerUseSession(new LannetecApiService(), null, new AuditLogService(),
            (_, _) => throw new InvalidOperationException("no script was asked for"));
        var balance = standIn.Server.Balance;
        standIn.Server.Balance = 0;
        try
        {
            var failure = await Assert.ThrowsAnyAsync<Exception>(() => session.RunAsync(sessionId, results, "Fixing the screen", null,
                "en-US", new TurnStreamHandlers(), CancellationToken.None));
            Assert.Equal(AgentErrorKind.OutOfCredits, AgentErrorClassifier.Classify(failure, null).Kind);
        }
        finally { standIn.Server.Balance = balance; }
    }
}
