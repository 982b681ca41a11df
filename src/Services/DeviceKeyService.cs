/*
 * Gives the device one P-256 key-agreement key, registers its public half with the backend, and
 * later derives raw ECDH secrets with it. GetOrEnrollAsync and ReEnrollAsync share the cached
 * _device and the stored file, and they run one at a time behind _gate. Both fall through to
 * EnrollNewKeyAsync, which gets a key from CreateKey, sends its SPKI public key, and then saves a
 * record that carries the returned device id. DeriveRawSharedSecret reads that same record, so it
 * needs an enrolment to have completed first.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace QuataLix.Services;

/// <summary>
/// The device's P-256 key that the script bundle is encrypted to, and its enrolment with the
/// backend. The key is a non-exportable key of the Platform Crypto Provider (TPM) where Windows
/// has one, else of the software key storage provider, else (not Windows, or
/// DevConfig.ForceSoftwareDeviceKey) a software key kept in the store. The enrolment and the
/// key's handle are kept under the Lannetec folder, protected with DpapiBlob.
/// </summary>
public sealed class DeviceKeyService
{
    public sealed record DeviceEnrollment(string DeviceId, string KeyProtection);

    /// <summary>
    /// The JSON record kept in the store. A provider key sets Provider and KeyName; a software key
    /// sets SoftwareKey as base64 PKCS#8. DeriveRawSharedSecret picks its path by which of these is
    /// set.
    /// </summary>
    private sealed class StoredDevice
    {
        public string DeviceId { get; set; } = string.Empty;
        public string KeyProtection { get; set; } = string.Empty;
        public string? Provider { get; set; }
        public string? KeyName { get; set; }
        public string? SoftwareKey { get; set; }
    }

    private const string PlatformProvider = "Microsoft Platform Crypto Provider";
    private const string SoftwareProvider = "Microsoft Software Key Storage Provider";
    private static readonly LannetecLogger Log = LannetecLogger.For("bundle.log");

    private static string StorePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lannetec", "device-key.bin");

    /// <summary>
    /// Lets only one enrolment or re-enrolment run at a time, so two callers cannot each create and
    /// register a key.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private StoredDevice? _device;

    public async Task<DeviceEnrollment?> GetOrEnrollAsync(LannetecApiService api, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            // The file is read only while nothing is cached. A missing or unreadable file leaves
            // _device null, so the next call reads it again.
            _device ??= Load();
            if (_device != null) return new DeviceEnrollment(_device.DeviceId, _device.KeyProtection);
            return await EnrollNewKeyAsync(api, ct);
        }
        finally { _gate.Release(); }
    }

    public async Task<DeviceEnrollment?> ReEnrollAsync(LannetecApiService api, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            _device ??= Load();
            // Also works when _device is null: the provider key is then skipped, but the file is
            // still removed.
            DeleteKey(_device);
            _device = null;
            return await EnrollNewKeyAsync(api, ct);
        }
        finally { _gate.Release(); }
    }

    /// <summary>The raw ECDH secret between the device key and the bundle's ephemeral key (SPKI, base64).</summary>
    public byte[] DeriveRawSharedSecret(string ephemeralPublicKeyBase64)
    {
        var device = _device ?? Load() ?? throw new CryptographicException("This device has no enrolled key.");
        var spki = Convert.FromBase64String(ephemeralPublicKeyBase64);
        if (device.SoftwareKey != null)
        {
            using var local = ECDiffieHellman.Create();
            local.ImportPkcs8PrivateKey(Convert.FromBase64String(device.SoftwareKey), out _);
            using var peer = ECDiffieHellman.Create();
            peer.ImportSubjectPublicKeyInfo(spki, out _);
            return local.DeriveRawSecretAgreement(peer.PublicKey);
        }
        // A provider key cannot be exported, so the peer's SPKI is converted to a key blob and the
        // secret is derived under the stored provider and key name.
        return NativeEcdh.DeriveRawSecret(device.Provider!, device.KeyName!, NativeEcdh.SpkiToEccPublicBlob(spki));
    }

    private async Task<DeviceEnrollment?> EnrollNewKeyAsync(LannetecApiService api, CancellationToken ct)
    {
        try
        {
            var (device, publicKey) = CreateKey();
            var enrollment = await api.EnrollLauncherDeviceAsync(
                Convert.ToBase64String(publicKey), device.KeyProtection, Environment.MachineName, ct);
            // The record is saved only after the backend has accepted the key, so a failed
            // enrolment writes no file.
            device.DeviceId = enrollment.DeviceId;
            Save(device);
            _device = device;
            Log.Info($"[DeviceKey] Enrolled device {device.DeviceId} ({device.KeyProtection}).");
            return new DeviceEnrollment(device.DeviceId, device.KeyProtection);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Error($"[DeviceKey] Enrolment failed: {ex.Message}");
            return null;
        }
    }

    private static (StoredDevice Device, byte[] PublicKeySpki) CreateKey()
    {
        if (OperatingSystem.IsWindows() && !DevConfig.ForceSoftwareDeviceKey)
        {
            foreach (var (provider, protection) in new[] { (PlatformProvider, "tpm"), (SoftwareProvider, "software-ksp") })
            {
                var name = "Lannetec-Device-" + Guid.NewGuid().ToString("N");
                try
                {
                    var key = CngKey.Create(CngAlgorithm.ECDiffieHellmanP256, name,
                        new CngKeyCreationParameters { Provider = new CngProvider(provider), ExportPolicy = CngExportPolicies.None });
                    // The platform provider passes once it can derive a raw secret. The software
                    // provider must also pass a self-test against managed derivation. A key that
                    // fails is deleted, and the next provider is tried.
                    bool usable = NativeEcdh.CanDeriveRawSecret(provider, name)
                        && (provider == PlatformProvider || NativeEcdh.SelfTestMatchesManagedDerivation(provider, name, key));
                    using var ecdh = new ECDiffieHellmanCng(key);
                    if (usable)
                        return (new StoredDevice { KeyProtection = protection, Provider = provider, KeyName = name }, ecdh.ExportSubjectPublicKeyInfo());
                    key.Delete();
                }
                catch (CryptographicException ex)
                {
                    // Creation or a check threw, so the loop moves on, ending at the software key
                    // below.
                    Log.Warning($"[DeviceKey] {provider} unavailable: {ex.Message}");
                }
            }
        }

        // Used when not on Windows, when DevConfig forces it, or when both providers failed.
        using var software = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        return (new StoredDevice { KeyProtection = "software", SoftwareKey = Convert.ToBase64String(software.ExportPkcs8PrivateKey()) },
            software.ExportSubjectPublicKeyInfo());
    }

    private static void DeleteKey(StoredDevice? device)
    {
        try
        {
            if (device?.KeyName != null && OperatingSystem.IsWindows())
                CngKey.Open(device.KeyName, new CngProvider(device.Provider!)).Delete();
            File.Delete(StorePath);
        }
        catch (Exception ex)
        {
            Log.Warning($"[DeviceKey] Could not delete the old key: {ex.Message}");
        }
    }

    private static StoredDevice? Load()
    {
        try
        {
            // The purpose "device-key" must match the one Save uses; otherwise unprotecting fails
            // and this returns null.
            return File.Exists(StorePath)
                ? JsonSerializer.Deserialize<StoredDevice>(DpapiBlob.UnprotectToString(File.ReadAllBytes(StorePath), "device-key"))
                : null;
        }
        catch (Exception ex)
        {
            Log.Warning($"[DeviceKey] Stored enrolment unreadable: {ex.Message}");
            return null;
        }
    }

    private static void Save(StoredDevice device)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
        File.WriteAllBytes(StorePath, DpapiBlob.ProtectString(JsonSerializer.Serialize(device), "device-key"));
    }
}
