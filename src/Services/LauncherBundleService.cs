using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using QuataLix.Models;

namespace QuataLix.Services;

/// <summary>
/// Owns the signed, encrypted "script bundle": the single source of truth for everything
/// Lannetec may execute or detect. A bundle is fetched per device, decrypted to this device
/// (ECDH-P256 shared secret → HKDF-SHA256 → AES-256-GCM, gzip body), signature-verified
/// against the launcher's PINNED trusted signing keys, and only then swapped in atomically.
/// The last good bundle is persisted (DPAPI) and IS the runtime: when nothing verifies,
/// actions are simply unavailable — there is no bundled fallback.
///
/// The bundle is an immutable object behind a volatile reference that is swapped
/// atomically and never mutated on the hot path.
/// </summary>
public sealed class LauncherBundleService
{
    /// <summary>Hard ceiling on the decompressed bundle JSON: refuse, never truncate.</summary>
    private const long MaxDecompressedBundleBytes = 32L * 1024 * 1024;

    private static readonly LannetecLogger Log = LannetecLogger.For("bundle.log");

    // Trusted bundle signing public keys (SPKI, base64), keyed by the signing key id.
    internal static readonly Dictionary<string, string> PinnedSigningKeys = new(StringComparer.Ordinal)
    {
        ["https://tekiprodsign335e5213.vault.azure.net/keys/launcher-bundle/c58b4894b91c4e7d85e834d495f52c68"] =
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE7USyhk7qF6jQ2QhJXAQAYvh9lFKHL3N8hW3WFYstiDYs8/fCTOIp3vhK3lLk7dE8xw/co2vimAUYba85CXNecQ=="
    };

    private static readonly string StoreDirectory =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lannetec", "bundle");

    private static readonly string BundlePath = Path.Combine(StoreDirectory, "bundle.bin");
    private static readonly string StatePath = Path.Combine(StoreDirectory, "state.bin");

    /// <summary>
    /// Execution never relies on the periodic timer alone: a request whose last refresh
    /// attempt is older than this triggers an eager refresh.
    /// </summary>
    private static readonly TimeSpan ExecutionProbeInterval = TimeSpan.FromMinutes(5);

    private readonly LannetecApiService _api;
    private readonly DeviceKeyService _deviceKeys;
    private readonly SemaphoreSlim _refreshGate = new(1, 1);

    /// <summary>Why no verified bundle is in service; null means a verified bundle is loaded.</summary>
    public string? UnavailableReason { get; private set; } = "the script bundle has not been loaded yet";

    /// <summary>The minimum launcher version the last rejected bundle required, if any (drives the UX prompt).</summary>
    public Version? PendingMinLauncherVersion { get; private set; }

    /// <summary>
    /// The verified bundle held back because it requires a newer launcher, by its manifest alone
    /// (its sequence is the served marker; no script content is retained); null when none is.
    /// </summary>
    public StagedBundle? StagedBundle => PendingMinLauncherVersion is { } minLauncher
        ? new StagedBundle(new BundleManifest(ServedBundleVersion, minLauncher, ProgramScope.Program))
        : null;

    /// <summary>
    /// The bundle version the backend <b>last proved it is serving</b> on a decrypted
    /// envelope. 0 until proven.
    /// </summary>
    /// <remarks>
    /// The served marker lets the UI distinguish a current launcher from one pinned to an
    /// older catalog when a newer slot is unavailable. It does not affect execution, which
    /// remains signature-gated.
    /// </remarks>
    public long ServedBundleVersion { get; private set; }

    /// <summary>
    /// True when the last proven served version is ahead of the verified bundle in service.
    /// </summary>
    public bool IsBehindServedBundle =>
        ServedBundleVersion > 0 && ServedBundleVersion > (Current?.BundleVersion ?? 0);

    /// <summary>
    /// True when the action is published in a proven newer bundle than the verified
    /// execution bundle — i.e. it exists server-side but this build must not run it yet.
    /// The sets are captured at launcher-floor rejection time only; a newer loadable
    /// bundle clears them.
    /// </summary>
    public bool IsInPendingNewerBundle(string? scriptId) =>
        !string.IsNullOrWhiteSpace(scriptId) &&
        (_pendingActionIds?.Contains(scriptId!) ?? false);

    private HashSet<string>? _pendingActionIds;

    private volatile LauncherBundle? _current;
    private ActionCatalog? _catalog;
    private long _lastVerifiedVersion;
    private string? _etag;
    private DateTime _lastRefreshAttemptUtc = DateTime.MinValue;

    /// <summary>Raised after every bundle swap.</summary>
    public event EventHandler? BundleChanged;

    /// <summary>Raised once the startup bundle load finishes — either way, never left hanging.</summary>
    public event EventHandler? Settled;

    /// <summary>True once startup bundle loading has finished at least once.</summary>
    public bool HasSettled { get; private set; }

    /// <summary>
    /// Raised when a fetched bundle is rejected because the launcher is OLDER than the
    /// bundle's stated minLauncherVersion: the policy says a newer launcher exists, so the
    /// UI can point at it instead of going silent.
    /// </summary>
    public event EventHandler<Version>? LauncherUpdateRequired;

    public LauncherBundleService(LannetecApiService api, DeviceKeyService deviceKeys)
    {
        _api = api;
        _deviceKeys = deviceKeys;
    }

    /// <summary>The currently-verified bundle; null when none is in service.</summary>
    public LauncherBundle? Current => _current;

    /// <summary>The detection pseudo-action (fingerprint roll-up) from the active bundle, or null.</summary>
    public string? DetectionScript => _current?.DetectionScript;

    /// <summary>
    /// Startup: load the persisted bundle immediately, then refresh over the network.
    /// A failed fetch leaves the unavailable state instead of throwing; only cancellation
    /// is rethrown.
    /// </summary>
    public async Task InitializeAsync(CancellationToken ct = default)
    {
        // Order matters: the state file supplies the version floor that LoadPersistedBundle
        // compares against, and only then does the network refresh run. Reversing the first two
        // calls would let any persisted bundle pass the floor check, because the floor would still
        // be 0.
        Log.Info($"[Bundle] Initializing (launcher {AppVersion.DisplayString}).");
        LoadState();
        LoadPersistedBundle();
        try
        {
            await RefreshAsync(ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            SetUnavailable($"the bundle could not be fetched ({ex.Message})");
        }
        finally
        {
            // Always settle, so waiters are never left pending; later refreshes update
            // Current when a fetch succeeds.
            HasSettled = true;
            // This is raised whether the refresh succeeded, failed or threw, so subscribers cannot
            // tell the outcome from the event alone. They have to check Current or
            // UnavailableReason.
            Settled?.Invoke(this, EventArgs.Empty);
        }
    }

    private void SetUnavailable(string reason)
    {
        // While a bundle is held, failures are neither recorded nor logged here. UnavailableReason
        // keeps its null, and the callers' own Log.Error lines are the only trace of the failure.
        if (_current != null)
        {
            return; // a verified bundle (loaded from disk) is still in service
        }
        UnavailableReason = reason;
        Log.Error($"[Bundle] Unavailable: {reason}");
    }

    /// <summary>
    /// Fetch, decrypt, verify and atomically swap in a newer bundle. Serialized; safe to
    /// call while executions are running (they work off the immutable snapshot they took).
    /// Returns true when a new bundle was swapped in.
    /// </summary>
    public async Task<bool> RefreshAsync(CancellationToken ct = default)
    {
        // Only one refresh runs at a time. A second caller waits here and then runs its own full
        // fetch; it does not share the result of the first.
        await _refreshGate.WaitAsync(ct);
        try
        {
            // This is stamped before enrollment or fetch, so a failed or throwing attempt still
            // counts. The 5-minute execution probe and the 1-minute missing-action retry are both
            // measured from attempts, not successes.
            _lastRefreshAttemptUtc = DateTime.UtcNow;

            var device = await _deviceKeys.GetOrEnrollAsync(_api, ct);
            if (device is null)
            {
                SetUnavailable("this device could not be enrolled with the backend (see the DeviceKey lines above)");
                return false;
            }

            var etag = _current != null ? _etag : null; // only send the etag while a bundle is held
            var (status, envelope) = await _api.GetLauncherBundleAsync(device.DeviceId, etag, ct);

            if (status == LannetecApiService.BundleFetchStatus.NotModified)
            {
                return false; // the held version is still current server-side
            }

            if (status == LannetecApiService.BundleFetchStatus.NotFound)
            {
                // The backend does not know THIS device: re-enroll once and retry without
                // sending the etag derived from the old device.
                Log.Error("[Bundle] Backend does not know this device (404) — re-enrolling.");
                // There is one re-enrollment per refresh. A second 404 on the retry lands in the
                // status != Ok branch and is not retried again.
                device = await _deviceKeys.ReEnrollAsync(_api, ct);
                if (device is null)
                {
                    SetUnavailable("this device could not be re-enrolled after the backend rejected its id");
                    return false;
                }
                (status, envelope) = await _api.GetLauncherBundleAsync(device.DeviceId, null, ct);
                if (status != LannetecApiService.BundleFetchStatus.Ok)
                {
                    SetUnavailable($"the backend did not serve a bundle after re-enrollment (status {status})");
                    return false;
                }
            }

            // This catches an Ok status that carries no body. A NotFound that recovered always
            // reaches here with the envelope from the retry.
            if (envelope is null)
            {
                SetUnavailable($"the backend returned no bundle envelope (status {status})");
                return false;
            }

            byte[] signedBundleJson;
            try
            {
                // Any failure in here becomes an unavailable state rather than an exception. That
                // covers a wrong scheme, bad base64, a GCM tag mismatch or an oversized inflate,
                // and it keeps the InitializeAsync catch from seeing crypto errors.
                signedBundleJson = DecryptAndDecompress(envelope, device.DeviceId);
            }
            catch (Exception ex)
            {
                SetUnavailable($"the bundle could not be decrypted with this device's key ({ex.Message})");
                return false;
            }

            // Per-device served marker. Recorded from the decrypted envelope BEFORE
            // verification/version checks on purpose: a non-zero marker means the backend
            // offers that version for this device even when this build refuses to load it.
            if (envelope.BundleVersion > 0)
            {
                ServedBundleVersion = envelope.BundleVersion;
            }

            // VerifyAndParse reports failures in its result and does not throw for bad JSON or
            // base64. Anything else it throws propagates to the caller of RefreshAsync.
            var parsed = VerifyAndParse(signedBundleJson);
            // This check runs before the rejection switch. Signature and early-malformed results
            // carry DeclaredBundleVersion 0 and skip it. A launcher-blocked bundle whose declared
            // version is not above the floor is reported as a rollback, and it does not raise
            // LauncherUpdateRequired. Example: floor 12, blocked bundle v12 → rollback path.
            if (parsed.DeclaredBundleVersion > 0 && parsed.DeclaredBundleVersion <= _lastVerifiedVersion)
            {
                // Rollback or replay of an OLDER bundle. The version floor only ratchets
                // up through a successful swap.
                Log.Error($"[Bundle] Rejected bundle v{parsed.DeclaredBundleVersion}: not newer than " +
                          $"last verified v{_lastVerifiedVersion} (rollback?).");
                SetUnavailable("the backend served an older bundle than this device has already verified");
                return false;
            }

            switch (parsed.Rejection)
            {
                case BundleRejection.Signature:
                    Log.Error($"[Bundle] Rejected fetched bundle: {parsed.Reason}");
                    SetUnavailable("the bundle's signature could not be verified");
                    return false;

                case BundleRejection.RequiresNewerLauncher:
                    // The 0.0.0 fallback is only a guard for the log text. ParseVerifiedPayload
                    // always sets RequiredLauncher on this rejection.
                    var requiredVersion = parsed.RequiredLauncher ?? new Version(0, 0, 0);
                    Log.Error($"[Bundle] Bundle v{parsed.DeclaredBundleVersion} requires launcher {requiredVersion} " +
                              $"(running {AppVersion.DisplayString}) — keeping the current bundle.");
                    SetUnavailable($"the current script bundle requires launcher {requiredVersion} " +
                                   $"(this is {AppVersion.DisplayString})");
                    PendingMinLauncherVersion = requiredVersion;
                    // Capture WHICH actions the rejected bundle publishes so surfaces can say
                    // "available in new version" instead of "action unknown". Only ids —
                    // no script content retained.
                    _pendingActionIds = parsed.RejectedActionIds is { Count: > 0 } ids
                        ? new HashSet<string>(ids, StringComparer.OrdinalIgnoreCase)
                        : null;
                    LauncherUpdateRequired?.Invoke(this, requiredVersion);
                    return false;

                case BundleRejection.Malformed:
                    // A VERIFIED but malformed bundle (formatVersion/shape/empty actions)
                    // is treated exactly like a signature failure: keep the current
                    // bundle, never persist, never advance the floors.
                    Log.Error($"[Bundle] Rejected fetched bundle: {parsed.Reason}");
                    SetUnavailable("the backend served a bundle this version of Lannetec cannot read");
                    return false;
            }

            // Only BundleRejection.None reaches here, and that is the only result built with a
            // non-null Bundle.
            var bundle = parsed.Bundle!;
            // The encrypted envelope is persisted, not the decrypted JSON, so the copy on disk is
            // only usable with this device's key. Persist failures are logged and swallowed, so
            // the swap still happens.
            PersistBundle(envelope, device.DeviceId);
            // The floor and etag are saved together. A later LoadState restores both even if
            // bundle.bin failed to write, and the etag then suppresses the refetch only while a
            // bundle is held (see the etag line above).
            _lastVerifiedVersion = bundle.BundleVersion;
            _etag = envelope.ETag;
            SaveState();
            // The cached catalog is dropped so the next GetActionCatalog rebuilds it from the new
            // bundle.
            _catalog = null;

            // Atomic publish: readers holding the old snapshot finish on it; new readers see this one.
            _current = bundle;
            UnavailableReason = null;
            PendingMinLauncherVersion = null;
            _pendingActionIds = null; // an actually-loadable newer bundle supersedes the capture

            Log.Info($"[Bundle] Verified bundle v{bundle.BundleVersion} active " +
                     $"({bundle.Actions.Count} actions, issued {bundle.IssuedAt:O}).");
            BundleChanged?.Invoke(this, EventArgs.Empty);
            return true;
        }
        finally
        {
            _refreshGate.Release();
        }
    }

    /// <summary>
    /// Execution-time gate probe: when the last refresh attempt is older than
    /// <see cref="ExecutionProbeInterval"/>, refresh NOW instead of waiting for the
    /// periodic timer. Bounded by the interval; failures are non-fatal (the execution
    /// proceeds against the held bundle, signature-gated as always).
    /// </summary>
    public async Task EnsureFreshForExecutionAsync(CancellationToken ct = default)
    {
        // With DateTime.MinValue as the initial stamp, the first call always refreshes.
        if (DateTime.UtcNow - _lastRefreshAttemptUtc < ExecutionProbeInterval)
        {
            return;
        }
        try
        {
            await RefreshAsync(ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Keep the held bundle in service: execution must not depend on reachability.
            SetUnavailable($"the bundle could not be fetched ({ex.Message})");
        }
    }

    /// <summary>
    /// Resolve an action from the verified bundle. Optionally forces one refresh when the
    /// action is unknown (e.g. published since the last fetch) before giving up. Rate-limited
    /// so a stream of unknown-script requests cannot turn into a refresh storm.
    /// </summary>
    public async Task<BundleAction?> GetActionAsync(string scriptId, bool refreshIfMissing, CancellationToken ct = default)
    {
        BundleAction? action;
        if (string.IsNullOrWhiteSpace(scriptId))
        {
            return null;
        }

        if (_current?.Actions.TryGetValue(scriptId, out action) == true)
        {
            return action;
        }

        // A missing action forces at most one refresh per minute, counted from the last attempt. A
        // probe that ran 30 seconds ago therefore blocks the retry, and the lookup falls straight
        // through to null.
        if (refreshIfMissing && (DateTime.UtcNow - _lastRefreshAttemptUtc) > TimeSpan.FromMinutes(1))
        {
            try
            {
                await RefreshAsync(ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                SetUnavailable($"the bundle could not be fetched ({ex.Message})");
            }

            if (_current?.Actions.TryGetValue(scriptId, out action) == true)
            {
                return action;
            }
        }

        Log.Error(_current is null
            ? $"[Bundle] A script was requested but NO bundle is in service: {UnavailableReason}"
            : $"[Bundle] A requested script is not in verified bundle v{_current.BundleVersion}.");
        return null;
    }

    /// <summary>
    /// The shelf/library view of the current bundle. Cached until a new bundle is swapped
    /// in, so the UI does not rebuild it on every read.
    /// </summary>
    public ActionCatalog? GetActionCatalog()
    {
        var bundle = _current;
        if (bundle is null)
        {
            return null;
        }

        // A catalog cached from an older bundle by a read that raced a swap is rebuilt.
        var cached = _catalog;
        if (cached is not null && cached.Version == bundle.BundleVersion.ToString())
        {
            return cached;
        }

        // The catalog version is the bundle's integer sequence rendered as text, e.g. bundle 42 →
        // "42".
        var catalog = new ActionCatalog { Version = bundle.BundleVersion.ToString() };
        foreach (var action in bundle.Actions.Values)
        {
            var vetted = new VettedAction
            {
                Id = action.ScriptId,
                Name = action.DisplayName?.Resolve("en") is { Length: > 0 } name ? name : action.ScriptId,
                Category = action.Category,
                RiskLevel = action.RiskLevel,
                RequiresRestart = action.RequiresRestart,
                AdminRequired = action.AdminRequired,
                Detection = action.Detection,
                Display = action.DisplayName is null ? null : new VettedActionDisplay { Name = action.DisplayName }
            };
            MapParameters(action, vetted);
            catalog.Actions.Add(vetted);
        }

        _catalog = catalog;
        return catalog;
    }

    /// <summary>
    /// Project the action's inputSchema properties into the UI parameter list. The display
    /// name falls back to the raw key unless the bundle carries localized parameter labels.
    /// </summary>
    private static void MapParameters(BundleAction action, VettedAction vetted)
    {
        // An action with no inputSchema (default JsonElement, ValueKind Undefined) or one whose
        // properties value is not an object produces no parameters. It is not an error.
        if (action.InputSchema.ValueKind != JsonValueKind.Object ||
            !action.InputSchema.TryGetProperty("properties", out var props) ||
            props.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        // Required names are matched case-insensitively against property names. Non-string and
        // empty entries in the required array are ignored.
        var required = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (action.InputSchema.TryGetProperty("required", out var reqElement) &&
            reqElement.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in reqElement.EnumerateArray())
            {
                if (item.ValueKind == JsonValueKind.String)
                {
                    var name = item.GetString();
                    if (!string.IsNullOrEmpty(name))
                    {
                        required.Add(name);
                    }
                }
            }
        }

        foreach (var prop in props.EnumerateObject())
        {
            var schema = prop.Value;
            // A property schema that is not an object, or has no string type, is treated as
            // "string".
            var jsonType = schema.ValueKind == JsonValueKind.Object &&
                           schema.TryGetProperty("type", out var typeElement) &&
                           typeElement.ValueKind == JsonValueKind.String
                ? typeElement.GetString()
                : "string";

            var param = new VettedActionParameter
            {
                Name = prop.Name,
                Description = schema.ValueKind == JsonValueKind.Object &&
                              schema.TryGetProperty("description", out var descElement)
                    ? descElement.GetString() ?? string.Empty
                    : string.Empty,
                Required = required.Contains(prop.Name),
                Type = jsonType switch
                {
                    "boolean" => "switch",
                    "integer" or "number" => "number",
                    _ => schema.ValueKind == JsonValueKind.Object && schema.TryGetProperty("enum", out _)
                        ? "choice"
                        : "string"
                }
            };

            // Only non-empty string enum values become choices. For an integer-valued enum the
            // list stays empty, and a "choice" whose enum holds no strings ends up with no
            // choices.
            if (schema.ValueKind == JsonValueKind.Object &&
                schema.TryGetProperty("enum", out var enumElement) &&
                enumElement.ValueKind == JsonValueKind.Array)
            {
                foreach (var value in enumElement.EnumerateArray())
                {
                    if (value.ValueKind == JsonValueKind.String)
                    {
                        var choice = value.GetString();
                        if (!string.IsNullOrEmpty(choice))
                        {
                            param.Choices.Add(choice);
                        }
                    }
                }
            }

            // Product copy (label/negativeLabel locale maps) overrides the raw key; the
            // description stays as the technical text above.
            if (action.ParamDisplay.ValueKind == JsonValueKind.Object &&
                action.ParamDisplay.TryGetProperty(prop.Name, out var pd) &&
                pd.ValueKind == JsonValueKind.Object)
            {
                // Labels are resolved once, at catalog build time. The catalog is cached per
                // bundle, so a later language change is not reflected until the next swap.
                var lang = LocalizationService.Instance.ResolveEffectiveLanguage();
                param.DisplayName = ResolveLocaleMap(pd, "label", lang);
                param.NegativeDisplayName = ResolveLocaleMap(pd, "negativeLabel", lang);
            }

            vetted.Parameters.Add(param);
        }
    }

    /// <summary>Pick the best-language string from a locale map element property, or null.</summary>
    private static string? ResolveLocaleMap(JsonElement parent, string property, string lang)
    {
        if (!parent.TryGetProperty(property, out var map) || map.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        var localized = new LocalizedString();
        foreach (var entry in map.EnumerateObject())
        {
            if (entry.Value.ValueKind == JsonValueKind.String)
            {
                var value = entry.Value.GetString();
                if (!string.IsNullOrEmpty(value))
                {
                    localized[entry.Name] = value;
                }
            }
        }
        var resolved = localized.Resolve(lang);
        // An empty resolution is turned into null so callers fall back to the raw key.
        return string.IsNullOrEmpty(resolved) ? null : resolved;
    }

    // ------------------------------------------------------------------
    // Crypto + verification
    // ------------------------------------------------------------------

    /// <summary>
    /// API → launcher: ECDH-P256 against the device's PRIVATE key → HKDF-SHA256 info
    /// <c>lannetec/launcher-bundle/v1:{deviceId}</c> → AES-256-GCM. Order is decrypt → gzip inflate.
    /// </summary>
    private byte[] DecryptAndDecompress(LannetecApiService.EncryptedBundleEnvelope envelope, string deviceId)
    {
        // Scheme and encoding must match exactly, including case. Anything else throws before any
        // key material is derived.
        if (envelope.Scheme != "ECDH-P256+HKDF-SHA256+A256GCM")
        {
            throw new CryptographicException($"Unsupported encryption scheme '{envelope.Scheme}'.");
        }

        if (envelope.ContentEncoding != "gzip")
        {
            throw new CryptographicException($"Unsupported content encoding '{envelope.ContentEncoding}'.");
        }

        var sharedSecret = _deviceKeys.DeriveRawSharedSecret(envelope.EphemeralPublicKey);
        // The HKDF info ends with the device id, so the same shared secret under a different
        // device id yields a different key. The GCM tag check then fails, which is how a persisted
        // envelope stored for another device id gets refused.
        var aesKey = HKDF.DeriveKey(
            HashAlgorithmName.SHA256,
            sharedSecret,
            outputLength: 32,
            salt: null,
            info: Encoding.UTF8.GetBytes("lannetec/launcher-bundle/v1:" + deviceId));

        byte[]? compressed = null;
        try
        {
            var iv = Convert.FromBase64String(envelope.Iv);
            var ciphertext = Convert.FromBase64String(envelope.Ciphertext);
            var tag = Convert.FromBase64String(envelope.Tag);
            // GCM does not change length, so the plaintext buffer is exactly the ciphertext
            // length.
            compressed = new byte[ciphertext.Length];

            // The tag size is fixed at 16 bytes, so an envelope whose tag decodes to another
            // length is refused by AesGcm.
            using (var gcm = new AesGcm(aesKey, AesGcm.TagByteSizes.MaxSize))
            {
                gcm.Decrypt(iv, ciphertext, tag, compressed); // throws CryptographicException on auth failure
            }

            using var input = new MemoryStream(compressed);
            using var output = new MemoryStream();
            using (var gzip = new System.IO.Compression.GZipStream(input, System.IO.Compression.CompressionMode.Decompress))
            {
                // Bounded inflate: a small authenticated-but-hostile bundle must not be
                // able to expand into an unbounded allocation.
                var buffer = new byte[81920];
                int read;
                while ((read = gzip.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // The check runs before each write. Exactly 32 MiB is accepted, and one more
                    // byte throws. Example: 33,500,000 bytes already written plus an 81,920-byte
                    // read is 33,581,920, which exceeds 33,554,432, so the bundle is refused.
                    if (output.Length + read > MaxDecompressedBundleBytes)
                    {
                        throw new CryptographicException(
                            $"Decompressed bundle exceeds {MaxDecompressedBundleBytes} bytes; refusing.");
                    }
                    output.Write(buffer, 0, read);
                }
            }
            // ToArray copies the output before the finally clears the compressed buffer. The
            // returned JSON itself is not cleared.
            return output.ToArray();
        }
        finally
        {
            // The secret and key are cleared on every path, including the throwing ones.
            CryptographicOperations.ZeroMemory(sharedSecret);
            CryptographicOperations.ZeroMemory(aesKey);
            if (compressed is not null)
            {
                CryptographicOperations.ZeroMemory(compressed);
            }
        }
    }

    /// <summary>Parse the signed envelope, verify against the PINNED keys, and build the bundle.</summary>
    private static BundleParseResult VerifyAndParse(byte[] signedBundleJson)
    {
        try
        {
            using var doc = JsonDocument.Parse(signedBundleJson);
            var root = doc.RootElement;

            // Checking alg before anything else keeps a non-ES256 envelope from ever reaching key
            // lookup.
            var alg = root.TryGetProperty("alg", out var algEl) ? algEl.GetString() : null;
            if (alg != "ES256")
            {
                return Malformed(BundleRejection.Signature, $"unsupported alg '{alg}'");
            }

            var keyId = root.TryGetProperty("keyId", out var keyIdEl) ? keyIdEl.GetString() : null;
            var payloadB64 = root.TryGetProperty("payloadB64", out var payloadEl) ? payloadEl.GetString() : null;
            var signatureB64 = root.TryGetProperty("signatureB64", out var sigEl) ? sigEl.GetString() : null;

            if (string.IsNullOrEmpty(keyId) || string.IsNullOrEmpty(payloadB64) || string.IsNullOrEmpty(signatureB64))
            {
                return Malformed(BundleRejection.Signature, "missing keyId/payloadB64/signatureB64");
            }

            // The payload is exactly the bytes that were signed.
            var payloadBytes = Convert.FromBase64String(payloadB64);
            // VerifyData with ECDsa defaults to the IEEE P1363 format: r||s, 64 bytes for P-256. A
            // DER-encoded signature does not verify.
            var signature = Convert.FromBase64String(signatureB64);

            // Verify ONLY against the launcher-pinned public key for keyId.
            if (!VerifySignature(keyId, payloadBytes, signature, out var verifyError))
            {
                return Malformed(BundleRejection.Signature, verifyError);
            }

            return ParseVerifiedPayload(payloadBytes);
        }
        catch (Exception ex) when (ex is JsonException or FormatException)
        {
            // Bad JSON in the outer envelope and bad base64 are both classed as Signature
            // failures, not Malformed. The only Malformed results come from the verified payload.
            return Malformed(BundleRejection.Signature, $"malformed signed bundle ({ex.GetType().Name})");
        }
    }

    private static BundleParseResult ParseVerifiedPayload(byte[] payloadBytes)
    {
        JsonDocument payloadDoc;
        try
        {
            // The payload is already authenticated at this point, so failures from here on are
            // Malformed rather than Signature.
            payloadDoc = JsonDocument.Parse(payloadBytes);
        }
        catch (JsonException ex)
        {
            return new BundleParseResult(null, BundleRejection.Malformed,
                $"payload is not valid JSON ({ex.Message})", null, 0, null);
        }

        using (payloadDoc)
        {
            var root = payloadDoc.RootElement;

            // The compatibility floor is authenticated: it is part of the signed payload.
            var minLauncher = root.TryGetProperty("minLauncherVersion", out var minEl) &&
                              Version.TryParse(minEl.GetString(), out var parsedMin)
                ? parsedMin
                : new Version(0, 0, 0);

            // The bundle's own sequence, read BEFORE the compatibility decision so a
            // launcher-blocked bundle can still announce it.
            var declaredVersion = root.TryGetProperty("bundleVersion", out var bvEl) && bvEl.TryGetInt64(out var bv) ? bv : 0;

            // Whole-bundle floor: entire-bundle rejection plus the capture of the ids it publishes.
            if (VersionChannel.CompareThreePart(AppVersion.Current, minLauncher) < 0)
            {
                List<string>? ids = null;
                // The body is parsed again only to list its ids. If the blocked body is itself
                // malformed, the ids stay null and the rejection is still RequiresNewerLauncher.
                if (TryParsePayloadBody(root, minLauncher, declaredVersion, out var probe, out _))
                {
                    ids = new List<string>(probe!.Actions.Keys);
                }
                return new BundleParseResult(null, BundleRejection.RequiresNewerLauncher,
                    $"bundle requires launcher {minLauncher} (this is {AppVersion.DisplayString})",
                    minLauncher, declaredVersion, ids);
            }

            if (!TryParsePayloadBody(root, minLauncher, declaredVersion, out var bundle, out var reason))
            {
                // Verified but shape/format problems: Malformed, NOT Signature — the
                // caller surfaces a distinct state and a distinct reason.
                return new BundleParseResult(null, BundleRejection.Malformed, reason,
                    minLauncher, declaredVersion, null);
            }

            return new BundleParseResult(bundle, BundleRejection.None, string.Empty,
                minLauncher, declaredVersion, new List<string>(bundle!.Actions.Keys));
        }
    }

    /// <summary>
    /// Verify an ES256P1363 signature against the PINNED public key for <paramref name="keyId"/>,
    /// or, for another key id, against the development key that DevConfig.BundleDevPublicKey sets.
    /// Unknown key ids reject otherwise (the backend never asserts keys — the pin is the whole
    /// trust decision).
    /// </summary>
    private static bool VerifySignature(string keyId, byte[] payloadBytes, byte[] signature, out string reason)
    {
        string? spkiBase64 = null;
        if (PinnedSigningKeys.TryGetValue(keyId, out var pinned))
        {
            spkiBase64 = pinned;
        }
        spkiBase64 ??= DevConfig.BundleDevPublicKey;

        if (spkiBase64 is null)
        {
            reason = $"unknown keyId '{keyId}'";
            return false;
        }

        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(spkiBase64), out _);
            if (!ecdsa.VerifyData(payloadBytes, signature, HashAlgorithmName.SHA256))
            {
                reason = "signature does not verify";
                return false;
            }
        }
        catch (CryptographicException ex)
        {
            reason = $"signature verification error ({ex.Message})";
            return false;
        }

        reason = string.Empty;
        return true;
    }

    /// <summary>
    /// Convert the camelCase payload into the launcher model + protected script texts.
    /// Returns <c>false</c> with a reason for VERIFIED-but-malformed payloads (formatVersion
    /// mismatch, missing bundleVersion, empty action set).
    /// </summary>
    private static bool TryParsePayloadBody(JsonElement root, Version minLauncher, long bundleVersion,
        out LauncherBundle? bundle, out string reason)
    {
        bundle = null;

        // formatVersion is checked before bundleVersion, so a payload with both wrong reports the
        // format.
        if (!root.TryGetProperty("formatVersion", out var fmtEl) ||
            !fmtEl.TryGetInt32(out var formatVersion) || formatVersion != 1)
        {
            reason = $"formatVersion is not 1 (bundle declares minLauncherVersion {minLauncher})";
            return false;
        }

        // The version comes from ParseVerifiedPayload, where a missing or non-integer
        // bundleVersion reads as 0.
        if (bundleVersion <= 0)
        {
            reason = "missing bundleVersion";
            return false;
        }

        // A missing or unparseable issuedAt becomes the parse time, which makes that bundle's age
        // count from when it was loaded.
        var issuedAt = root.TryGetProperty("issuedAt", out var issuedEl) &&
                       DateTime.TryParse(issuedEl.GetString(), null, System.Globalization.DateTimeStyles.RoundtripKind, out var issued)
            ? issued.ToUniversalTime()
            : DateTime.UtcNow;

        // Duplicate scriptIds are resolved case-insensitively and the last one in the array wins.
        // "Foo" followed by "foo" keeps the second.
        var actions = new Dictionary<string, BundleAction>(StringComparer.OrdinalIgnoreCase);
        if (root.TryGetProperty("actions", out var actionsEl) && actionsEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var element in actionsEl.EnumerateArray())
            {
                var action = ParseAction(element);
                if (action != null)
                {
                    actions[action.ScriptId] = action;
                }
            }
        }

        // Actions dropped by ParseAction do not count. A payload whose every action lacks a script
        // is rejected as empty.
        if (actions.Count == 0)
        {
            reason = "payload contains no actions";
            return false;
        }

        var detectionScript = root.TryGetProperty("detectionScript", out var detectionEl)
            ? detectionEl.GetString() ?? string.Empty
            : string.Empty;

        bundle = new LauncherBundle
        {
            BundleVersion = bundleVersion,
            IssuedAt = issuedAt,
            MinLauncherVersion = minLauncher,
            Actions = actions,
            ProtectedDetectionScript = ScriptProtection.Protect(detectionScript)
        };
        reason = string.Empty;
        return true;
    }

    /// <summary>
    /// This result has no version and no ids, so the rollback check and the pending-id capture both
    /// ignore it.
    /// </summary>
    private static BundleParseResult Malformed(BundleRejection rejection, string reason) =>
        new(null, rejection, reason, null, 0, null);

    private static BundleAction? ParseAction(JsonElement a)
    {
        if (a.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var scriptId = a.TryGetProperty("scriptId", out var idEl) ? idEl.GetString() : null;
        var script = a.TryGetProperty("script", out var scriptEl) ? scriptEl.GetString() : null;
        if (string.IsNullOrEmpty(scriptId) || string.IsNullOrEmpty(script))
        {
            return null; // an action without executable text is useless
        }

        VettedActionDetection? detection = null;
        if (a.TryGetProperty("detection", out var detEl) && detEl.ValueKind == JsonValueKind.Object)
        {
            // A detection block without a checkId is dropped entirely. Severity defaults to
            // "medium" and title to empty.
            var checkId = detEl.TryGetProperty("checkId", out var cid) ? cid.GetString() ?? string.Empty : string.Empty;
            if (checkId.Length > 0)
            {
                detection = new VettedActionDetection
                {
                    CheckId = checkId,
                    Severity = detEl.TryGetProperty("severity", out var sev) ? sev.GetString() ?? "medium" : "medium",
                    Title = detEl.TryGetProperty("title", out var title) ? title.GetString() ?? string.Empty : string.Empty
                };
            }
        }

        // display: the locale-map name drives Library rows/detail title and status
        // messages in the user's language; the params map drives parameter labels.
        // Absent → script-id fallbacks everywhere.
        LocalizedString? displayName = null;
        JsonElement paramDisplay = default;
        if (a.TryGetProperty("display", out var dispEl) && dispEl.ValueKind == JsonValueKind.Object)
        {
            if (dispEl.TryGetProperty("name", out var nameEl) && nameEl.ValueKind == JsonValueKind.Object)
            {
                var localized = new LocalizedString();
                foreach (var entry in nameEl.EnumerateObject())
                {
                    if (entry.Value.ValueKind == JsonValueKind.String && entry.Value.GetString() is { Length: > 0 } s)
                    {
                        localized[entry.Name] = s;
                    }
                }
                // A name map with no non-empty strings is treated as absent, so callers fall back
                // to the script id.
                if (localized.Count > 0)
                {
                    displayName = localized;
                }
            }
            if (dispEl.TryGetProperty("params", out var paramsEl) && paramsEl.ValueKind == JsonValueKind.Object)
            {
                // inputSchema and outputSchema below are cloned for the same reason. Without
                // Clone, reading them after the document is disposed would throw.
                paramDisplay = paramsEl.Clone(); // element outlives the parse document
            }
        }

        return new BundleAction
        {
            ScriptId = scriptId,
            Category = a.TryGetProperty("category", out var cat) ? cat.GetString() ?? string.Empty : string.Empty,
            Runners = [.. ReadStringArray(a, "runners")],
            RiskLevel = a.TryGetProperty("riskLevel", out var risk) ? risk.GetString() ?? "low" : "low",
            RequiresRestart = a.TryGetProperty("requiresRestart", out var rr) && rr.ValueKind == JsonValueKind.True,
            AdminRequired = a.TryGetProperty("adminRequired", out var adm) && adm.ValueKind == JsonValueKind.True,
            EstimatedDuration = a.TryGetProperty("estimatedDuration", out var dur) ? dur.GetString() ?? "seconds" : "seconds",
            LongDurationWarning = a.TryGetProperty("longDurationWarning", out var warn) ? warn.GetString() : null,
            Detection = detection,
            DisplayName = displayName,
            ParamDisplay = paramDisplay,
            InputSchema = a.TryGetProperty("inputSchema", out var input) ? input.Clone() : default,
            OutputSchema = a.TryGetProperty("outputSchema", out var output) ? output.Clone() : default,
            RunBefore = [.. ReadStringArray(a, "runBefore")],
            RunAfter = [.. ReadStringArray(a, "runAfter")],
            ProtectedScript = ScriptProtection.Protect(script)
        };
    }

    /// <summary>
    /// Non-strings and empty strings are skipped, so the result never contains an empty id.
    /// </summary>
    internal static List<string> ReadStringArray(JsonElement parent, string name)
    {
        var list = new List<string>();
        if (parent.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in el.EnumerateArray())
            {
                if (item.ValueKind == JsonValueKind.String)
                {
                    var value = item.GetString();
                    if (!string.IsNullOrEmpty(value))
                    {
                        list.Add(value);
                    }
                }
            }
        }
        return list;
    }

    // ------------------------------------------------------------------
    // Persistence (last good bundle)
    // ------------------------------------------------------------------

    private void LoadPersistedBundle()
    {
        try
        {
            if (!File.Exists(BundlePath))
            {
                return;
            }

            // The outer file is DPAPI-protected, but the inner envelope is still the
            // device-encrypted form and goes through the same decrypt, verify and parse as a
            // fetched one.
            var envelopeJson = DpapiBlob.UnprotectToString(File.ReadAllBytes(BundlePath), "bundle");
            byte[] signedBundleJson;
            try
            {
                using var doc = JsonDocument.Parse(envelopeJson);
                var root = doc.RootElement;
                signedBundleJson = DecryptAndDecompress(new LannetecApiService.EncryptedBundleEnvelope
                {
                    Scheme = RootString("scheme"),
                    ContentEncoding = RootString("contentEncoding"),
                    EphemeralPublicKey = RootString("ephemeralPublicKey"),
                    Iv = RootString("iv"),
                    Ciphertext = RootString("ciphertext"),
                    Tag = RootString("tag")
                }, RootString("deviceId"));
                // Missing fields become empty strings. The scheme check or base64 decoding then
                // rejects them inside the catch below.
                string RootString(string name) =>
                    root.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String ? el.GetString() ?? string.Empty : string.Empty;
            }
            catch (Exception ex)
            {
                // The persisted bundle is bound to THIS device's key pair; a re-keyed device
                // simply refetches. Drop it rather than trusting undecryptable bytes.
                Log.Warning($"[Bundle] Persisted bundle could not be decrypted on load: {ex.Message}");
                return;
            }

            var parsed = VerifyAndParse(signedBundleJson);
            if (parsed.Rejection == BundleRejection.RequiresNewerLauncher)
            {
                // The persisted bundle needs a newer launcher than this one; leave it to the refresh.
                Log.Warning($"[Bundle] Persisted bundle requires launcher {parsed.RequiredLauncher} — not loading (deferring to the refresh).");
                return;
            }
            if (parsed.Rejection != BundleRejection.None || parsed.Bundle is null)
            {
                Log.Error($"[Bundle] Persisted bundle rejected on load ({parsed.Rejection}): {parsed.Reason}");
                return;
            }

            var bundle = parsed.Bundle;
            // Equal is allowed here, unlike in RefreshAsync: SaveState records the version of the
            // bundle that was persisted, so the saved bundle normally equals the floor.
            if (bundle.BundleVersion < _lastVerifiedVersion)
            {
                Log.Error($"[Bundle] Persisted bundle v{bundle.BundleVersion} older than last verified v{_lastVerifiedVersion} — rejecting.");
                return;
            }

            // Loading from disk can raise the floor but never saves it. The state file is only
            // written after a successful network swap.
            _lastVerifiedVersion = bundle.BundleVersion;
            _current = bundle;
            UnavailableReason = null;
            _catalog = null;

            if (bundle.IsStale)
            {
                Log.Warning($"[Bundle] Persisted bundle issued {bundle.IssuedAt:O} is over 30 days old — refreshing eagerly.");
            }

            Log.Info($"[Bundle] Loaded persisted bundle v{bundle.BundleVersion} ({bundle.Actions.Count} actions).");
            BundleChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            Log.Warning($"[Bundle] Could not load the persisted bundle: {ex.Message}");
        }
    }

    private static void PersistBundle(LannetecApiService.EncryptedBundleEnvelope envelope, string deviceId)
    {
        try
        {
            Directory.CreateDirectory(StoreDirectory);
            // The device id is stored alongside the envelope because HKDF needs the same id to
            // rebuild the key on load.
            var json = JsonSerializer.Serialize(new
            {
                deviceId,
                scheme = envelope.Scheme,
                contentEncoding = envelope.ContentEncoding,
                ephemeralPublicKey = envelope.EphemeralPublicKey,
                iv = envelope.Iv,
                ciphertext = envelope.Ciphertext,
                tag = envelope.Tag
            });
            File.WriteAllBytes(BundlePath, DpapiBlob.ProtectString(json, "bundle"));
        }
        catch (Exception ex)
        {
            Log.Warning($"[Bundle] Could not persist the bundle: {ex.Message}");
        }
    }

    private void LoadState()
    {
        try
        {
            if (!File.Exists(StatePath))
            {
                return;
            }
            var stateJson = DpapiBlob.UnprotectToString(File.ReadAllBytes(StatePath), "bundle-state");

            using var doc = JsonDocument.Parse(stateJson);
            // A missing or non-integer value leaves the floor at 0, which disables rollback
            // rejection until the next successful swap.
            if (doc.RootElement.TryGetProperty("lastVerifiedVersion", out var vers) && vers.TryGetInt64(out var version))
            {
                _lastVerifiedVersion = version;
            }
            if (doc.RootElement.TryGetProperty("etag", out var etag) && etag.ValueKind == JsonValueKind.String)
            {
                _etag = etag.GetString();
            }
        }
        catch (Exception ex)
        {
            Log.Warning($"[Bundle] Could not read bundle state: {ex.Message}");
        }
    }

    private void SaveState()
    {
        try
        {
            Directory.CreateDirectory(StoreDirectory);
            var json = JsonSerializer.Serialize(new { lastVerifiedVersion = _lastVerifiedVersion, etag = _etag });
            File.WriteAllBytes(StatePath, DpapiBlob.ProtectString(json, "bundle-state"));
        }
        catch (Exception ex)
        {
            Log.Warning($"[Bundle] Could not persist bundle state: {ex.Message}");
        }
    }

    // Fetch/verify result. Bundle is populated only when Rejection is None; Malformed is
    // split from Signature so the caller can surface a distinct state and reason.
    private enum BundleRejection { None, Signature, RequiresNewerLauncher, Malformed }

    /// <summary>
    /// RequiredLauncher is set only on RequiresNewerLauncher and Malformed results from a verified
    /// payload. DeclaredBundleVersion is 0 for outer-envelope failures.
    /// </summary>
    private readonly record struct BundleParseResult(LauncherBundle? Bundle, BundleRejection Rejection,
        string Reason, Version? RequiredLauncher, long DeclaredBundleVersion, IReadOnlyCollection<string>? RejectedActionIds);
}
