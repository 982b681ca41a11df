// STAND-IN: a small local server that stands in for the two outside services QuataLix talks to
// and that cannot be had here: the Lannetec backend (chat agent, history, feedback, bug reports,
// script bundle, version check, release channel) and the OAuth sign-in service. It is not the real
// backend: its "agent" only answers from what it is sent (see ChatRoutes), its sign-in signs one
// user in at once, and its script bundle and release are signed with its own development key, not
// a pinned one.
//
//   dotnet run --project stubs/StandIn -- --port 5055
//
// Options: --port N (0: a free port), --latest V, --min-supported V, --expires-in SECONDS,
// --signing-key PKCS8_BASE64, --bundle-version N. Tests host it in-process with StandInServer.Start.

namespace QuataLix.StandIn;

public static class Program
{
    public static async Task Main(string[] args)
    {
        var options = new StandInOptions();
        for (var i = 0; i + 1 < args.Length; i += 2)
        {
            var value = args[i + 1];
            switch (args[i])
            {
                case "--port": options.Port = int.Parse(value); break;
                case "--latest": options.Latest = value; break;
                case "--min-supported": options.MinSupported = value; break;
                case "--expires-in": options.ExpiresInSeconds = int.Parse(value); break;
                case "--signing-key": options.SigningKeyPkcs8 = value; break;
                case "--bundle-version": options.BundleVersion = long.Parse(value); break;
                default: throw new ArgumentException($"Unknown option '{args[i]}'.");
            }
        }

        await using var server = StandInServer.Start(options);
        Console.WriteLine($"QuataLix stand-in (backend and sign-in service) listening on {server.BaseUrl}");
        Console.WriteLine($"Bundle signing key id: {server.KeyId}");
        Console.WriteLine($"Bundle development public key (SPKI, base64): {server.DevPublicKey}");
        Console.WriteLine($"dev-config.json pointing the program here: {server.DevConfigJson}");
        await server.App.WaitForShutdownAsync();
    }
}
