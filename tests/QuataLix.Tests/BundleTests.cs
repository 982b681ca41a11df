using System.Security.Cryptography;
using QuataLix.Services;
using Xunit;

namespace QuataLix.Tests;

[Collection(StandInCollection.Name)]
public class BundleTests(StandInFixture standIn)
{
    // As MainWindow builds it; InitializeAsync is how the agent starts it.
    private async Task<LauncherBundleService> StartBundleServiceAsync()
    {
        await standIn.SignInAsync();
        var service = new LauncherBundleService(new LannetecApiService(), new DeviceKeyService());
        await service.InitializeAsync();
        return service;
    }

    [Fact]
    public async Task The_device_enrols_and_the_stand_in_bundle_is_decrypted_verified_and_catalogued()
    {
        var service = await StartBundleServiceAsync();

        Assert.True(File.Exists(Path.Combine(TestHome.DataFolder, "device-key.bin")));
        var action = await service.GetActionAsync("set-standin-marker", refreshIfMissing: false);
        Assert.NotNull(action);
        Assert.Contains("param([string]$Note = '')", action.Script);
        Assert.Contains("standin-marker", service.DetectionScript);
        var listed = Assert.Single(service.GetActionCatalog()!.Actions, a => a.Id == "set-standin-marker");
        Assert.Equal("Leave a stand-in issue marker", listed.Name);
        Assert.True(Assert.Single(listed.Parameters).Required);

        // The next start holds the saved bundle, which the stand-in answers as not modified.
        Assert.Null((await StartBundleServiceAsync()).UnavailableReason);
    }

    [Fact]
    public async Task A_bundle_signed_with_an_unknown_key_or_older_than_the_verified_one_is_refused()
    {
        var service = await StartBundleServiceAsync();
        var verified = service.Current!.BundleVersion;
        var server = standIn.Server;
        var devKey = server.SigningKeyPkcs8;
        using var foreignKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);

        // Each step serves a version other than the held one, so no answer is a 304.
        server.BundleVersion = verified + 1;
        server.SigningKeyPkcs8 = Convert.ToBase64String(foreignKey.ExportPkcs8PrivateKey());
        try
        {
            Assert.False(await service.RefreshAsync());
            Assert.Equal(verified + 1, service.ServedBundleVersion); // fetched and decrypted, then refused
            Assert.Equal(verified, service.Current!.BundleVersion);
        }
        finally
        {
            server.SigningKeyPkcs8 = devKey;
        }

        Assert.True(await service.RefreshAsync());
        Assert.Equal(verified + 1, service.Current!.BundleVersion);

        // The stand-in is left serving the newest version, which the shared store now holds.
        server.BundleVersion = verified;
        try
        {
            Assert.False(await service.RefreshAsync());
            Assert.Equal(verified + 1, service.Current!.BundleVersion);
        }
        finally
        {
            server.BundleVersion = verified + 1;
        }
    }
}
