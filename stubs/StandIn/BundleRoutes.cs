// STAND-IN (part of stubs/StandIn, see Program.cs): device enrolment, the script bundle and the
// release channel, signed with the stand-in's own development key, which no build pins.

using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace QuataLix.StandIn;

/// <summary>
/// Device enrolment and the script bundle, built as LauncherBundleService takes it apart: the
/// payload (scripts/bundle.json with the scripts beside it put in) is signed ES256 (IEEE P1363
/// r||s) into {alg, keyId, payloadB64, signatureB64}; that JSON is gzipped and sealed to the
/// device with ECDH-P256 (a fresh ephemeral key, SPKI) → HKDF-SHA256 (no salt, info
/// "lannetec/launcher-bundle/v1:{deviceId}") → AES-256-GCM (12-byte iv, 16-byte tag apart).
/// </summary>
public sealed partial class StandInServer
{
    private readonly ECDsa _signingKey;
    private readonly JsonObject _manifest;
    private readonly DateTime _issuedAt = DateTime.UtcNow;
    private readonly Dictionary<string, byte[]> _devices = new();

    /// <summary>The bundle signing key id the envelope names.</summary>
    public string KeyId => _options.KeyId;
    /// <summary>The development public key (SPKI, base64), the form of PinnedSigningKeys and
    /// DevConfig.BundleDevPublicKey.</summary>
    public string DevPublicKey => Convert.ToBase64String(_signingKey.ExportSubjectPublicKeyInfo());
    /// <summary>The bundleVersion served; a test may lower it to serve an older bundle.</summary>
    public long BundleVersion { get; set; }
    /// <summary>The signing key (PKCS#8, base64); a test may set another so that the bundle served
    /// no longer verifies with the key the program was given.</summary>
    public string SigningKeyPkcs8
    {
        get => Convert.ToBase64String(_signingKey.ExportPkcs8PrivateKey());
        set => _signingKey.ImportPkcs8PrivateKey(Convert.FromBase64String(value), out _);
    }

    private static string OwnVersion => typeof(StandInServer).Assembly.GetName().Version!.ToString(3);

    /// <summary>
    /// The release channel (DevConfig's ReleasesBaseUrl): latest.json names the release of the
    /// version check's latest version, signed as UpdateService checks it (ES256 over
    /// "version\nsha256") but with the stand-in's own key, which no build pins, so the program
    /// refuses it. The "binary" is a short text, not a program.
    /// </summary>
    private void MapReleases(WebApplication app)
    {
        static byte[] Binary(string version) => Encoding.UTF8.GetBytes($"QuataLix stand-in release {version}\n");

        app.MapGet("/releases/latest.json", () =>
        {
            var version = _options.Latest ?? OwnVersion;
            var binary = Binary(version);
            var sha256 = Convert.ToHexString(SHA256.HashData(binary)).ToLowerInvariant();
            var signature = _signingKey.SignData(Encoding.UTF8.GetBytes(version + "\n" + sha256), HashAlgorithmName.SHA256);
            return Results.Json(new { version, sha256, sizeBytes = binary.Length, keyId = KeyId, signature = Convert.ToBase64String(signature) }, Json);
        });
        app.MapGet("/releases/{version}/quatalix.exe", (string version) => Results.Bytes(Binary(version), "application/octet-stream"));
    }

    private void MapBundle(RouteGroupBuilder api)
    {
        api.MapPost("/launcher/devices", (JsonElement body) =>
        {
            byte[] spki;
            try
            {
                using var key = ECDiffieHellman.Create();
                var raw = Convert.FromBase64String(Str(body, "publicKey") ?? "");
                // SubjectPublicKeyInfo, or the bare uncompressed point 04||X||Y.
                if (raw is [0x04, ..] && raw.Length == 65)
                    key.ImportParameters(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = new ECPoint { X = raw[1..33], Y = raw[33..] } });
                else
                    key.ImportSubjectPublicKeyInfo(raw, out _);
                if (key.KeySize != 256)
                    throw new CryptographicException("not P-256");
                spki = key.ExportSubjectPublicKeyInfo();
            }
            catch (Exception ex) when (ex is FormatException or CryptographicException)
            {
                return Results.Json(new { error = "publicKey is not a P-256 public key", errorCode = "INVALID_PUBLIC_KEY" }, Json, statusCode: 400);
            }

            var deviceId = "dev_" + Guid.CreateVersion7().ToString("N");
            lock (_gate) _devices[deviceId] = spki;
            return Results.Json(new { deviceId, createdAt = DateTime.UtcNow }, Json);
        });

        api.MapGet("/launcher/bundle", (HttpContext context, string? deviceId) =>
        {
            byte[]? devicePublicKey;
            lock (_gate) _devices.TryGetValue(deviceId ?? "", out devicePublicKey);
            if (devicePublicKey is null)
                return NotFound("device");

            var version = BundleVersion;
            var etag = $"\"bundle-{version}\"";
            if (context.Request.Headers.IfNoneMatch == etag)
                return Results.StatusCode(304);
            context.Response.Headers.ETag = etag;

            using var device = ECDiffieHellman.Create();
            device.ImportSubjectPublicKeyInfo(devicePublicKey, out _);
            using var ephemeral = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
            var key = HKDF.DeriveKey(HashAlgorithmName.SHA256, ephemeral.DeriveRawSecretAgreement(device.PublicKey), 32,
                salt: null, info: Encoding.UTF8.GetBytes("lannetec/launcher-bundle/v1:" + deviceId));

            var plain = Gzip(SignedBundle(version));
            var iv = RandomNumberGenerator.GetBytes(12);
            var ciphertext = new byte[plain.Length];
            var tag = new byte[16];
            using (var gcm = new AesGcm(key, 16))
                gcm.Encrypt(iv, plain, ciphertext, tag);

            return Results.Json(new
            {
                scheme = "ECDH-P256+HKDF-SHA256+A256GCM",
                contentEncoding = "gzip",
                deviceId,
                bundleVersion = version,
                ephemeralPublicKey = Convert.ToBase64String(ephemeral.ExportSubjectPublicKeyInfo()),
                iv = Convert.ToBase64String(iv),
                ciphertext = Convert.ToBase64String(ciphertext),
                tag = Convert.ToBase64String(tag)
            }, Json);
        });
    }

    /// <summary>The signed envelope JSON of the payload at <paramref name="version"/>.</summary>
    private byte[] SignedBundle(long version)
    {
        var payload = (JsonObject)_manifest.DeepClone();
        payload["bundleVersion"] = version;
        payload["issuedAt"] = _issuedAt.ToString("O");
        var payloadBytes = Encoding.UTF8.GetBytes(payload.ToJsonString());
        return JsonSerializer.SerializeToUtf8Bytes(new
        {
            alg = "ES256",
            keyId = KeyId,
            payloadB64 = Convert.ToBase64String(payloadBytes),
            signatureB64 = Convert.ToBase64String(_signingKey.SignData(payloadBytes, HashAlgorithmName.SHA256))
        });
    }

    private static byte[] Gzip(byte[] bytes)
    {
        using var output = new MemoryStream();
        using (var gzip = new GZipStream(output, CompressionLevel.Optimal))
            gzip.Write(bytes);
        return output.ToArray();
    }

    /// <summary>scripts/bundle.json with each "scriptFile" (and "detectionScriptFile") replaced by
    /// the text of that file beside it.</summary>
    private static JsonObject LoadManifest()
    {
        var manifest = JsonNode.Parse(Resource("bundle.json"))!.AsObject();
        if (manifest.Remove("detectionScriptFile", out var detection))
            manifest["detectionScript"] = Resource(detection!.GetValue<string>());
        foreach (var action in manifest["actions"]!.AsArray().Select(a => a!.AsObject()))
            if (action.Remove("scriptFile", out var file))
                action["script"] = Resource(file!.GetValue<string>());
        return manifest;
    }

    private static string Resource(string name)
    {
        using var stream = typeof(StandInServer).Assembly.GetManifestResourceStream("scripts/" + name)
            ?? throw new FileNotFoundException("No such stand-in script.", name);
        return new StreamReader(stream).ReadToEnd();
    }
}
