/*
 * Runs one update check against the fixture's server with a newer latest version, then another
 * with a raised minimum supported version, and reads VersionChannel.Decide after each. The
 * singleton UpdateService and the server's options are shared, so the finally block clears both
 * versions and checks once more.
 */
using QuataLix.Services;
using Xunit;

namespace QuataLix.Tests;

[Collection(StandInCollection.Name)]
public class UpdateTests(StandInFixture standIn)
{
    [Fact]
    public async Task A_check_raises_the_badge_or_the_wall_and_the_stand_ins_own_release_is_refused_and_not_staged()
    {
        var options = standIn.Server.Options;
        // The check must leave no file at this path once the release is refused.
        var staged = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Lannetec", "update", "staged.exe");
        try
        {
            options.Latest = "9.0.0";
            await UpdateService.Instance.CheckAndStageAsync();
            // As the window decides (ApplyVersionChannelState), with a bundle that serves.
            var decision = VersionChannel.Decide(null, true, true);
            // Expected result: a badge but no wall, while the service reports Failed and offers no
            // version.
            Assert.Equal((true, false), (decision.ShowBadge, decision.ShowWall));
            Assert.Equal(UpdateState.Failed, UpdateService.Instance.State);
            Assert.Null(UpdateService.Instance.AvailableVersion);
            Assert.False(File.Exists(staged));

            options.MinSupported = "9.0.0";
            await UpdateService.Instance.CheckAndStageAsync();
            Assert.True(VersionChannel.Decide(null, true, true).ShowWall);
        }
        finally
        {
            options.Latest = options.MinSupported = null;
            await UpdateService.Instance.CheckAndStageAsync();
        }
    }
}
