/*
 * Invokes App's private static ParseLaunchArguments by reflection with a program path and one
 * link, then reads App's static launch state. That state outlives a test, so each resume test
 * first calls TakeWebHandoff to consume anything left behind.
 */
using System.Reflection;
using QuataLix.Models;
using Xunit;

namespace QuataLix.Tests;

/// <summary>
/// What a "lannetec:" link on the command line opens, through App's own parsing of the launch
/// arguments (nothing of WinUI is started).
/// </summary>
public class LaunchLinkTests
{
    private static void Launch(string argument) =>
        typeof(App).GetMethod("ParseLaunchArguments", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, new object[] { new[] { "quatalix.exe", argument } });

    [Fact]
    public void A_resume_link_with_a_backend_session_id_hands_that_session_and_tool_call_over_once()
    {
        // A version 7 Guid is accepted here, while the next test's NewGuid id is dropped.
        var sessionId = $"sess_{Guid.CreateVersion7()}";
        App.TakeWebHandoff();

        Launch($"lannetec://resume?session={sessionId}&v=1&tool=toolu_42");

        Assert.Equal(LaunchMode.WebHandoff, App.CurrentLaunchMode);
        Assert.Equal((sessionId, "toolu_42"), App.TakeWebHandoff());
        // The second take returns nulls, so the handoff is handed out once.
        Assert.Equal((null, null), App.TakeWebHandoff());
    }

    [Fact]
    public void A_resume_link_whose_session_id_is_not_a_backend_id_is_dropped()
    {
        App.TakeWebHandoff();

        Launch($"lannetec://resume?session=sess_{Guid.NewGuid()}&v=1&tool=toolu_42");

        Assert.Equal(LaunchMode.DirectChat, App.CurrentLaunchMode);
        Assert.Equal((null, null), App.TakeWebHandoff());
    }

    [Fact]
    public void A_chat_link_without_slashes_opens_a_chat_with_the_decoded_problem()
    {
        // The form without "//" is parsed too, and %20 is decoded to spaces.
        Launch("lannetec:chat?problem=No%20sound%20after%20update");

        Assert.Equal(LaunchMode.DirectChat, App.CurrentLaunchMode);
        Assert.Equal("No sound after update", App.LaunchProblem);
    }
}
