/*
 * Checks process-wide static helpers: SettingsStore saving and reloading from its file,
 * VersionChannel comparison and floor checks, and Money formatting of credits.
 */
using System.Reflection;
using QuataLix.Services;
using Xunit;

namespace QuataLix.Tests;

// With the stand-in's tests: the update check there reports versions to VersionChannel too.
[Collection(StandInCollection.Name)]
public class SharedServicesTests
{
    [Fact]
    public void Settings_saved_by_the_settings_page_are_read_back_from_the_file_at_the_next_start()
    {
        SettingsStore.SaveTheme("Dark");
        SettingsStore.SaveLogVerbosity(LogVerbosity.Verbose);
        SettingsStore.SaveAutoUpdateEnabled(false);
        SettingsStore.SaveString("language", "fr-FR");
        // The next start has read nothing yet.
        typeof(SettingsStore).GetField("_settings", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);

        // Clearing the private static _settings by reflection makes these getters read the file
        // again.
        Assert.Equal("Dark", SettingsStore.GetTheme());
        Assert.Equal(LogVerbosity.Verbose, SettingsStore.GetLogVerbosity());
        Assert.False(SettingsStore.GetAutoUpdateEnabled());
        Assert.Equal("fr-FR", SettingsStore.GetString("language"));
        // Saving null undoes this test's language change for the tests that follow.
        SettingsStore.SaveString("language", null);
    }

    [Fact]
    public void Version_comparison_ignores_the_revision_and_a_release_satisfies_only_an_equal_or_lower_floor()
    {
        Assert.Equal(0, VersionChannel.CompareThreePart(new Version(1, 2, 3, 9), new Version(1, 2, 3)));
        // Version(1, 2) has Build -1, yet it equals 1.2.0, so a missing part counts as 0.
        Assert.Equal(0, VersionChannel.CompareThreePart(new Version(1, 2), new Version(1, 2, 0)));
        // Compared as numbers, 10 beats 9; compared as text, "1.10" would sort before "1.9".
        Assert.True(VersionChannel.CompareThreePart(new Version(1, 10, 0), new Version(1, 9, 9)) > 0);

        // After this report, a floor of 2.5.0 can be met and one of 2.5.1 cannot.
        VersionChannel.Report("2.5.0", "1.0.0");
        Assert.True(VersionChannel.CanSatisfy(new Version(2, 5, 0)));
        Assert.False(VersionChannel.CanSatisfy(new Version(2, 5, 1)));
    }

    [Fact]
    public void Credits_show_two_decimals_for_whole_amounts_and_up_to_four_for_small_ones()
    {
        // 2,000,000 units show as 2.00 and 12,300 as 0.0123, so one credit is 1,000,000 units.
        Assert.Contains("2.00", Money.FormatCredits(2_000_000));
        Assert.Contains("0.0123", Money.FormatCredits(12_300));
    }
}
