using QuataLix.Services;
using QuataLix.StandIn;
using Xunit;

namespace QuataLix.Tests;

/// <summary>
/// One stand-in (backend and sign-in service, stubs/StandIn) for the whole run, with the program
/// pointed at it: its dev-config.json is written into the test home before anything reads
/// <see cref="DevConfig"/> (read once per process), and the browser stand-in (stubs/browser) is
/// first on PATH. Tests that talk to the backend or sign in join <c>[Collection(StandInCollection.Name)]</c>
/// and take this fixture in their constructor; no test outside it may touch DevConfig.
/// </summary>
public sealed class StandInFixture : IDisposable
{
    /// <summary>What a test that needs credit gives the user; the stand-in starts unpaid.</summary>
    public const long Credit = 5_000_000;

    public StandInServer Server { get; }
    /// <summary>e.g. http://127.0.0.1:40123: the program's ApiBaseUrl and OAuthOrigin.</summary>
    public string BaseUrl => Server.BaseUrl;

    public StandInFixture()
    {
        Server = StandInServer.Start();
        Directory.CreateDirectory(TestHome.DataFolder);
        File.WriteAllText(Path.Combine(TestHome.DataFolder, "dev-config.json"), Server.DevConfigJson);
        if (DevConfig.ApiBaseUrl != BaseUrl)
            throw new InvalidOperationException("DevConfig was read before the stand-in fixture wrote dev-config.json.");

        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "QuataLix.slnx")))
            root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar))!;
        Environment.SetEnvironmentVariable("PATH",
            Path.Combine(root, "stubs", "browser") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    /// <summary>Signs the program in through the browser, as the user does, unless it already is.</summary>
    public async Task SignInAsync()
    {
        if (!ClerkAuthService.Instance.IsSignedIn)
            Assert.True(await ClerkAuthService.Instance.StartSignInAsync());
    }

    public void Dispose() => Server.Dispose();
}

[CollectionDefinition(Name)]
public sealed class StandInCollection : ICollectionFixture<StandInFixture>
{
    public const string Name = "StandIn";
}
