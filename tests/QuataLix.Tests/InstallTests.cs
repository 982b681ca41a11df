using System.Diagnostics;
using System.Text.Json;
using QuataLix.Services;
using Xunit;

namespace QuataLix.Tests;

public class InstallTests
{
    [Fact]
    public void Uninstall_entry_shows_this_version_and_uninstalls_the_copy_in_the_install_folder()
    {
        var entry = InstallationService.UninstallEntryValues().ToDictionary(v => v.Name, v => v.Value);

        Assert.Equal(AppVersion.DisplayString, entry["DisplayVersion"]);
        Assert.Equal(InstallationService.InstallDirectory, entry["InstallLocation"]);
        Assert.Equal($"\"{Path.Combine(InstallationService.InstallDirectory, "quatalix.exe")}\" --uninstall", entry["UninstallString"]);
    }

    [Fact]
    public void Cleanup_deletes_the_install_folder_once_the_uninstalled_process_has_ended_and_keeps_the_data()
    {
        // Off Windows the install folder is relative: it lands in the test's working folder.
        Directory.CreateDirectory(InstallationService.InstallDirectory);
        File.WriteAllText(InstallationService.InstalledExePath, "exe");
        Directory.CreateDirectory(TestHome.DataFolder);
        var dataMarker = Path.Combine(TestHome.DataFolder, "cleanup-marker");
        File.WriteAllText(dataMarker, "data");
        using var parent = Process.Start("sleep", "1");

        InstallationService.RemoveAfterExit(parent.Id, purge: false);

        Assert.True(parent.HasExited);
        Assert.False(Directory.Exists(InstallationService.InstallDirectory));
        Assert.True(File.Exists(dataMarker));
        File.Delete(dataMarker);
    }

    [Fact]
    public void Artifact_caching_is_entitled_only_when_the_userinfo_says_true()
    {
        Assert.False(ClaimSignalCache.ArtifactCachingEntitled);

        ClaimSignalCache.Record(JsonDocument.Parse("""{"sub":"u1","artifact_caching":"true"}""").RootElement);
        Assert.False(ClaimSignalCache.ArtifactCachingEntitled);
        ClaimSignalCache.Record(JsonDocument.Parse("""{"sub":"u1","artifact_caching":true}""").RootElement);
        Assert.True(ClaimSignalCache.ArtifactCachingEntitled);
        ClaimSignalCache.Record(JsonDocument.Parse("""{"sub":"u2"}""").RootElement);
        Assert.False(ClaimSignalCache.ArtifactCachingEntitled);
    }
}
