// STAND-IN (part of stubs/StandIn, see Program.cs): how the stand-in starts and the running server,
// its address, the dev-config.json that points the program at it, and what a test may change.

using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuataLix.StandIn;

/// <summary>How the stand-in starts. Every value has a default, so a test sets only what it needs.</summary>
public sealed class StandInOptions
{
    /// <summary>Port on 127.0.0.1; 0 picks a free one (read it back from <see cref="StandInServer.BaseUrl"/>).</summary>
    public int Port { get; set; }
    /// <summary>The expires_in of every access token issued; the token stops working after it too.
    /// The program refreshes 60 seconds early, so anything below 60 makes it refresh on each use.</summary>
    public int ExpiresInSeconds { get; set; } = 3600;
    /// <summary>GET /api/v1/launcher/version answers, and Latest is the version of the release
    /// under /releases; null: the stand-in's own version.</summary>
    public string? Latest { get; set; }
    public string? MinSupported { get; set; }
    /// <summary>The bundle's ES256 development key (PKCS#8, base64); null: a new key each start.</summary>
    public string? SigningKeyPkcs8 { get; set; }
    public string KeyId { get; set; } = "standin-dev";
    /// <summary>The served bundleVersion; null: the one in scripts/bundle.json.</summary>
    public long? BundleVersion { get; set; }
}

/// <summary>
/// The running stand-in: the web app, its address, and what a test may look at or change.
/// </summary>
public sealed partial class StandInServer : IAsyncDisposable, IDisposable
{
    /// <summary>The one user who signs in.</summary>
    public const string UserId = "user_standin";
    public const string UserEmail = "standin@example.com";

    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        // The program reads a number field with TryGetInt64, which throws on a JSON null.
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    private readonly StandInOptions _options;
    private readonly object _gate = new();

    public WebApplication App { get; }
    /// <summary>e.g. http://127.0.0.1:5055 (no trailing slash): the program's ApiBaseUrl and OAuthOrigin.</summary>
    public string BaseUrl { get; }
    /// <summary>The options it started with; a test may change what the version check answers.</summary>
    public StandInOptions Options => _options;
    /// <summary>Balance in micro-USD that GET /api/v1/info/balance and every turn report: 0 (unpaid, and turns are refused)
    /// until a test sets it.</summary>
    public long Balance { get; set; }
    /// <summary>While true every backend route answers 503, as a backend that is down for a while.</summary>
    public bool Unavailable { get; set; }

    private StandInServer(StandInOptions options, WebApplication app)
    {
        _options = options;
        App = app;
        _signingKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        if (options.SigningKeyPkcs8 is { Length: > 0 } pkcs8)
            _signingKey.ImportPkcs8PrivateKey(Convert.FromBase64String(pkcs8), out _);
        _manifest = LoadManifest();
        BundleVersion = options.BundleVersion ?? _manifest["bundleVersion"]!.GetValue<long>();

        app.MapGet("/api/v1/launcher/version", () =>
        {
            return Results.Json(new { latest = options.Latest ?? OwnVersion, minSupported = options.MinSupported ?? OwnVersion }, Json);
        });
        MapSignIn(app);
        MapReleases(app);
        // Every backend route but the version check refuses a request without a live token it issued.
        var api = app.MapGroup("/api/v1").AddEndpointFilter(async (context, next) =>
            Unavailable ? Results.Json(new { error = "service unavailable", errorCode = "UNAVAILABLE" }, Json, statusCode: 503)
            : UserOf(context.HttpContext) is null
                ? Results.Json(new { error = "missing or expired bearer token", errorCode = "UNAUTHORIZED" }, Json, statusCode: 401)
                : await next(context));
        api.MapGet("/info/balance", () => Results.Json(new { balance = Balance }, Json));
        MapChat(api);
        MapBundle(api);

        app.Start();
        BaseUrl = app.Urls.First().TrimEnd('/');
    }

    /// <summary>Starts the stand-in on 127.0.0.1 and returns once it listens.</summary>
    public static StandInServer Start(StandInOptions? options = null)
    {
        options ??= new StandInOptions();
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.UseUrls($"http://127.0.0.1:{options.Port}");
        return new StandInServer(options, builder.Build());
    }

    /// <summary>The program's dev-config.json (DevConfig's property names) pointing it here.</summary>
    public string DevConfigJson => JsonSerializer.Serialize(new
    {
        ApiBaseUrl = BaseUrl,
        OAuthOrigin = BaseUrl,
        OAuthClientId = "standin-client",
        BundleDevPublicKey = DevPublicKey,
        ReleasesBaseUrl = BaseUrl + "/releases",
        ForceSoftwareDeviceKey = true
    }, new JsonSerializerOptions { Encoder = Json.Encoder });

    /// <summary>Stopping it is how a test sees "backend down".</summary>
    public async ValueTask DisposeAsync()
    {
        await App.StopAsync();
        await App.DisposeAsync();
        _signingKey.Dispose();
    }

    public void Dispose() => DisposeAsync().AsTask().GetAwaiter().GetResult();
}
