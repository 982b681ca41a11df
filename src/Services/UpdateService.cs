using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using Microsoft.Windows.AppLifecycle;

namespace QuataLix.Services;

/// <summary>
/// Downloads new versions, stages them inside the Program Files `update` folder
/// and swaps the staged binary in when the launcher restarts.
/// </summary>
public sealed class UpdateService
{
    private static readonly LannetecLogger Log = LannetecLogger.For("updates.log");

    private static readonly string UpdateDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        "Lannetec",
        "update");

    private static readonly string StagedExePath = Path.Combine(UpdateDirectory, "staged.exe");
    private static readonly string PendingInfoPath = Path.Combine(UpdateDirectory, "pending.json");
    private static readonly string PartialPath = Path.Combine(UpdateDirectory, "download.tmp");

    private const string ReleasesBaseUrl = "https://updates.example/releases";

    private static readonly TimeSpan InitialCheckDelay = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(4);

    // Cap the download so a stalled or hostile server can’t wedge auto-update forever (45 MB exe — generous).
    private static readonly TimeSpan DownloadTimeout = TimeSpan.FromMinutes(30);

    // Hard ceiling against a corrupt/hostile Content-Length: the exe is ~45 MB, so 512 MB is generous.
    private const long MaxUpdateBytes = 512L * 1024 * 1024;

    // Written after the static fields above: its constructor reads DownloadTimeout.
    public static UpdateService Instance { get; } = new();

    private readonly HttpClient _httpClient;
    private readonly HttpClient _downloadClient;
    private readonly string _apiBaseUrl;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private bool _loopStarted;

    public UpdateState State { get; private set; } = UpdateState.Idle;
    public Version? AvailableVersion { get; private set; }
    public DateTime? LastCheckedUtc { get; private set; }
    public double DownloadProgress { get; private set; }

    public event EventHandler<UpdateState>? StateChanged;
    public event EventHandler<double>? DownloadProgressChanged;

    private UpdateService()
    {
        _apiBaseUrl = LannetecApiService.ResolveApiBaseUrl();
        _httpClient = new HttpClient(LannetecApiService.CreateApiHandler())
        {
            Timeout = TimeSpan.FromSeconds(30),
            MaxResponseContentBufferSize = 64 * 1024
        };
        _downloadClient = new HttpClient(LannetecApiService.CreateApiHandler())
        {
            Timeout = DownloadTimeout
        };
    }

    /// <summary>
    /// Startup hook: if an update is already staged, swap it in before the UI initializes.
    /// The swapped process exits and relaunches, so calling this first keeps startup clean.
    /// </summary>
    /// <returns>True if a swap and relaunch are in progress (the caller should stop startup); false otherwise.</returns>
    public bool TryApplyStagedUpdateOnLaunch(string[]? forwardArgs = null)
    {
        // Cleanup runs before the staged build is read, so a half-written download.tmp or the
        // ".old" exe from the last swap is gone before anything else starts.
        CleanupLeftovers();
        InstallationService.RefreshUninstallDisplayVersion();
        var pending = ReadValidStagedUpdate();
        if (pending is null) return false;

        Log.Info($"Applying staged update {pending.Version} on launch (current {AppVersion.DisplayString}).");
        return SwapAndRestart(forwardArgs);
    }

    /// <summary>
    /// Kicks off the periodic background check. Safe to call multiple times.
    /// </summary>
    public void Start()
    {
        // This flag is not synchronized, so two calls racing from different threads could both
        // start the loop.
        if (_loopStarted) return;
        _loopStarted = true;
        _ = Task.Run(async () =>
        {
            await Task.Delay(InitialCheckDelay);
            // The loop never ends; each failure is logged and the next check still runs
            // CheckInterval later.
            while (true)
            {
                try
                {
                    await CheckAndStageAsync(SettingsStore.GetAutoUpdateEnabled());
                }
                catch (Exception ex)
                {
                    Log.Warning("Background update check failed: " + ex.Message);
                }

                await Task.Delay(CheckInterval);
            }
        });
    }

    /// <summary>
    /// Invoked when the user toggles Settings → Automatic updates. Toggling ON kicks
    /// off an immediate download+stage instead of waiting for the next periodic tick,
    /// so the user doesn't have to sit through up to 4 h before the launcher even
    /// notices there's something to install.
    /// </summary>
    public void NotifyAutoUpdatePreferenceChanged(bool enabled)
    {
        // Ready and Downloading are skipped; any other in-flight check (one that may not download)
        // is waited for, then this one runs.
        if (enabled && State != UpdateState.Ready && State != UpdateState.Downloading)
        {
            _ = CheckAndStageAsync(waitForRunningCheck: true);
        }
    }

    /// <summary>
    /// Ensures a new version is staged ready to install, running a check first when nothing
    /// is staged yet.
    /// </summary>
    /// <returns>True when an update is staged; false when none is available or the download failed.</returns>
    public async Task<bool> TryStageForRequiredUpdateAsync()
    {
        if (State != UpdateState.Ready)
        {
            await CheckAndStageAsync(waitForRunningCheck: true);
        }

        if (State == UpdateState.Ready) return true;

        // If the check did not stage anything the user falls back to the download page.
        Log.Warning($"Update-required prompt could not stage an update (state {State}) — " +
            $"falling back to the download page.");
        return false;
    }

    /// <summary>
    /// Checks the update server and stages a new build. Only one check runs at a time.
    /// When allowDownload is false (auto-update preference off) the update is detected
    /// and its version recorded, but never staged.
    /// </summary>
    public async Task CheckAndStageAsync(bool allowDownload = true, bool waitForRunningCheck = false)
    {
        // A zero timeout makes overlapping callers return at once instead of queuing, so a
        // concurrent caller may see the state from the check still running. A caller that needs
        // its own check (the user's) waits for the running one instead.
        if (!await _gate.WaitAsync(waitForRunningCheck ? Timeout.Infinite : 0)) return;

        try
        {
            SetState(UpdateState.Checking);
            var info = await FetchUpdateInfoAsync();
            LastCheckedUtc = DateTime.UtcNow;

            if (info is null || info.Version <= AppVersion.Current)
            {
                // Nothing new online - drop any staged build that is no longer the latest.
                DiscardStagedUpdate();
                SetState(UpdateState.UpToDate);
                return;
            }

            AvailableVersion = info.Version;
            AvailableLauncher.Current = new(info.Url);

            var existingStaged = ReadValidStagedUpdate();
            // Matching only on the version keeps a valid staged copy and skips a repeat download
            // of the same release.
            if (existingStaged is not null && Version.TryParse(existingStaged.Version, out var stagedVersion)
                && stagedVersion == info.Version)
            {
                // Already downloaded and ready to install.
                SetState(UpdateState.Ready);
                return;
            }

            if (!allowDownload)
            {
                // Auto-update is off: report the version, don't download.
                SetState(UpdateState.UpToDate);
                return;
            }

            await DownloadAndStageAsync(info);
            SetState(UpdateState.Ready);
            Log.Info($"Update {info.Version} staged and ready.");
        }
        catch (Exception ex)
        {
            Log.Warning($"Update check failed: {ex.Message}");
            SetState(UpdateState.Failed);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<UpdateInfo?> FetchUpdateInfoAsync()
    {
        // Advisory version signal (not authenticated); the published release manifest below supplies the binary.
        try
        {
            using var response = await _httpClient.GetAsync($"{_apiBaseUrl}/api/v1/launcher/version");
            response.EnsureSuccessStatusCode();
            // Only VersionChannel consumes this result; any failure is logged and the signed
            // release manifest below is still fetched.
            using var doc = System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            var root = doc.RootElement;
            var latest = root.TryGetProperty("latest", out var latestEl) ? latestEl.GetString() : null;
            var minSupported = root.TryGetProperty("minSupported", out var minEl) ? minEl.GetString() : null;
            VersionChannel.Report(latest, minSupported);
        }
        catch (Exception ex)
        {
            Log.Warning("Advisory version check failed: " + ex.Message);
        }

        return await FetchLatestReleaseAsync();
    }

    private async Task<UpdateInfo?> FetchLatestReleaseAsync()
    {
        var releasesBaseUrl = string.IsNullOrEmpty(DevConfig.ReleasesBaseUrl) ? ReleasesBaseUrl : DevConfig.ReleasesBaseUrl;
        var latestUrl = $"{releasesBaseUrl}/latest.json";
        using var response = await _httpClient.GetAsync(latestUrl);

        if (response.StatusCode == HttpStatusCode.NotFound) return null;
        response.EnsureSuccessStatusCode();

        using var jsonDoc = System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        var root = jsonDoc.RootElement;

        var pending = new PendingUpdate
        {
            Version = root.GetProperty("version").GetString() ?? string.Empty,
            Sha256 = root.GetProperty("sha256").GetString() ?? string.Empty,
            Signature = root.GetProperty("signature").GetString() ?? string.Empty,
            KeyId = root.GetProperty("keyId").GetString() ?? string.Empty,
        };

        // The signature covers only version and sha256. The size is not signed, so it is bounded
        // separately below, and the binary is bound to the signature through the hash checked
        // after download.
        if (!VerifyPendingSignature(pending))
            throw new InvalidOperationException("The release manifest signature did not verify.");

        var sizeBytes = root.GetProperty("sizeBytes").GetInt64();
        if (sizeBytes <= 0 || sizeBytes > MaxUpdateBytes)
            throw new InvalidOperationException("The release exceeds the allowed update size.");

        return new UpdateInfo(
            Version.Parse(pending.Version),
            $"{releasesBaseUrl}/{pending.Version}/quatalix.exe",
            pending.Sha256,
            sizeBytes,
            pending.Signature,
            pending.KeyId);
    }

    private async Task DownloadAndStageAsync(UpdateInfo info)
    {
        Directory.CreateDirectory(UpdateDirectory);

        DownloadProgress = 0;
        SetState(UpdateState.Downloading);

        using var fetchCts = new CancellationTokenSource(DownloadTimeout);
        try
        {
            using var response = await _downloadClient.GetAsync(
                info.Url,
                HttpCompletionOption.ResponseHeadersRead,
                fetchCts.Token);
            response.EnsureSuccessStatusCode();

            // Content-Length is optional; when it is absent only the byte count in the loop
            // enforces the size. When it is present it must equal the signed-manifest size
            // exactly.
            if (info.SizeBytes <= 0 || info.SizeBytes > MaxUpdateBytes ||
                (response.Content.Headers.ContentLength is { } contentLength && contentLength != info.SizeBytes))
                throw new InvalidOperationException("The update download size is invalid.");
            long totalBytes = info.SizeBytes;

            using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var source = await response.Content.ReadAsStreamAsync(fetchCts.Token))
            await using (var target = File.Create(PartialPath))
            {
                var buffer = new byte[81920];
                long readTotal = 0;
                int read;
                var lastReport = DateTime.MinValue;
                while ((read = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), fetchCts.Token)) > 0)
                {
                    // Checking before the write stops at the declared size, so a server streaming
                    // more than sizeBytes cannot grow the file past the cap checked earlier.
                    if (read > totalBytes - readTotal)
                        throw new InvalidOperationException("The update download exceeds its size limit.");
                    await target.WriteAsync(buffer.AsMemory(0, read), fetchCts.Token);
                    hasher.AppendData(buffer, 0, read);
                    readTotal += read;

                    // Progress is reported at most about every 100 ms, so a fast download does not
                    // flood the event handlers.
                    if (totalBytes > 0 && (DateTime.UtcNow - lastReport).TotalMilliseconds > 100)
                    {
                        lastReport = DateTime.UtcNow;
                        DownloadProgress = Math.Clamp(readTotal / (double)totalBytes, 0, 1);
                        DownloadProgressChanged?.Invoke(this, DownloadProgress);
                    }
                }
                // A stream that ends early is rejected here; otherwise the short file would fail
                // only on the hash with a less clear message.
                if (readTotal != totalBytes)
                    throw new InvalidOperationException("The update download is incomplete.");

                var computedHash = Convert.ToHexString(hasher.GetHashAndReset()).ToLowerInvariant();
                if (!string.Equals(computedHash, info.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(
                        $"Downloaded update hash mismatch. Expected {info.Sha256}, got {computedHash}.");
                }
            }

            // The staged exe appears only after size and hash have passed, and pending.json is
            // written only after that. A crash in between leaves an exe without info, which
            // ReadValidStagedUpdate ignores.
            File.Move(PartialPath, StagedExePath, overwrite: true);
        }
        finally
        {
            // Runs on success too; after the move the partial file no longer exists, and
            // File.Delete does not throw for a missing file.
            try { File.Delete(PartialPath); }
            catch (Exception ex) { Log.Warning("Removing partial update failed: " + ex.Message); }
        }

        File.WriteAllText(PendingInfoPath, System.Text.Json.JsonSerializer.Serialize(new PendingUpdate
        {
            Version = info.Version.ToString(),
            Sha256 = info.Sha256,
            Signature = info.Signature,
            KeyId = info.KeyId,
        }, LannetecJsonContext.Default.PendingUpdate));

        DownloadProgress = 1;
        DownloadProgressChanged?.Invoke(this, 1);
    }

    /// <summary>
    /// Swaps the staged build in and relaunches - the user-initiated "Restart to update" path.
    /// The swap is safe mid-session because the running binary is renamed aside (Windows
    /// allows renaming a loaded image).
    /// </summary>
    public bool ApplyAndRestart()
    {
        var pending = ReadValidStagedUpdate();
        if (pending is null) return false;

        Log.Info("Applying staged update " + pending.Version + " via restart button.");
        return SwapAndRestart(null);
    }

    private bool SwapAndRestart(string[]? forwardArgs)
    {
        var currentExe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(currentExe)) return false;

        var oldExe = currentExe + ".old";
        try
        {
            // A leftover ".old" from an earlier swap would make the move fail, so it is removed
            // first; CleanupLeftovers also deletes it on the next launch.
            if (File.Exists(oldExe)) File.Delete(oldExe);
            // The running image is renamed aside, not overwritten; Windows lets a loaded exe be
            // renamed, so the old process keeps running while the new file takes its name.
            File.Move(currentExe, oldExe);
            try
            {
                File.Move(StagedExePath, currentExe);
            }
            catch
            {
                // Roll back so the machine is never left without a launcher binary.
                File.Move(oldExe, currentExe);
                throw;
            }
        }
        catch (Exception ex)
        {
            Log.Error("Update swap failed: " + ex.Message);
            // After a failed swap the staged build is discarded, so the next check downloads it
            // again instead of retrying the same swap on every launch.
            DiscardStagedUpdate();
            return false;
        }

        // The exe is already in place, so a leftover pending.json would only point at a missing
        // staged file; deleting it is best effort.
        try { File.Delete(PendingInfoPath); } catch { }
        InstallationService.RefreshUninstallDisplayVersion();

        try
        {
            // Release our app instance key before spawning the new process.
            try
            {
                // The instance key is released first so the new process can claim it and is not
                // redirected to this exiting instance.
                AppInstance.GetCurrent().UnregisterKey();
            }
            catch
            {
                /* best-effort */
            }

            var startInfo = new ProcessStartInfo
            {
                FileName = currentExe,
                UseShellExecute = true,
                Verb = "runas",
            };
            // ProcessStartInfo.Arguments is a single string; ArgumentList applies the same
            // quoting rules as CreateProcess (embedded quotes/backslashes escaped correctly —
            // deep-link URIs contain both).
            if (forwardArgs is not null)
            {
                foreach (var arg in forwardArgs) startInfo.ArgumentList.Add(arg);
            }
            Process.Start(startInfo);
            // Exit follows at once so the old and new launcher do not both run; the return below
            // is reached only if Exit is not honoured.
            Environment.Exit(0);
            return true;
        }
        catch (Exception ex)
        {
            // The swap has already happened, so a failed relaunch still leaves the new binary in
            // place for the next start.
            Log.Error($"Relaunch after swap failed: {ex.Message}. New version will run on next launch.");
            return false;
        }
    }

    /// <summary>
    /// An update is only trusted if its ECDSA signature verifies against a key pinned in this build.
    /// </summary>
    private static bool VerifyPendingSignature(PendingUpdate pending)
    {
        if (LauncherBundleService.PinnedSigningKeys.Count == 0)
        {
            Log.Warning("No signing keys are pinned in this build; refusing update.");
            return false;
        }
        if (string.IsNullOrEmpty(pending.KeyId) || string.IsNullOrEmpty(pending.Signature)) return false;
        if (!LauncherBundleService.PinnedSigningKeys.TryGetValue(pending.KeyId, out var spkiBase64))
        {
            Log.Warning("Staged update signed by unknown key id '" + pending.KeyId + "'.");
            return false;
        }

        try
        {
            // Payload: version + "\n" + sha256 as UTF-8 bytes, SHA-256, signature in base64.
            var payload = System.Text.Encoding.UTF8.GetBytes(pending.Version + "\n" + pending.Sha256);
            var sig = Convert.FromBase64String(pending.Signature);
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(spkiBase64), out _);
            return ecdsa.VerifyData(payload, sig, HashAlgorithmName.SHA256);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or ArgumentException)
        {
            Log.Warning("Staged update signature check failed: " + ex.Message);
            return false;
        }
    }

    private PendingUpdate? ReadValidStagedUpdate()
    {
        try
        {
            if (!File.Exists(StagedExePath) || !File.Exists(PendingInfoPath)) return null;

            var pending = System.Text.Json.JsonSerializer.Deserialize(
                File.ReadAllText(PendingInfoPath),
                LannetecJsonContext.Default.PendingUpdate);
            if (pending is null || !Version.TryParse(pending.Version, out _)) return null;
            // A staged build that is not newer than the running one, for example after a manual
            // install, is deleted rather than applied as a downgrade.
            if (Version.Parse(pending.Version) <= AppVersion.Current)
            {
                DiscardStagedUpdate();
                return null;
            }

            string computedHash;
            using (var stream = File.OpenRead(StagedExePath))
            {
                // The hash and signature are rechecked on every read because the staged file may
                // have been altered on disk since the download.
                computedHash = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
            }
            if (!string.Equals(computedHash, pending.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                Log.Warning("Staged update failed its integrity re-check; discarding.");
                DiscardStagedUpdate();
                return null;
            }
            if (!VerifyPendingSignature(pending))
            {
                Log.Warning("Staged update signature did not verify; discarding.");
                DiscardStagedUpdate();
                return null;
            }

            return pending;
        }
        catch (Exception ex)
        {
            Log.Warning("Reading staged update failed: " + ex.Message);
            return null;
        }
    }

    private static void DiscardStagedUpdate()
    {
        try { if (File.Exists(StagedExePath)) File.Delete(StagedExePath); } catch { }
        try { if (File.Exists(PendingInfoPath)) File.Delete(PendingInfoPath); } catch { }
    }

    private static void CleanupLeftovers()
    {
        try
        {
            var currentExe = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(currentExe))
            {
                var oldExe = currentExe + ".old";
                if (File.Exists(oldExe)) File.Delete(oldExe);
            }
        }
        catch { }

        try { if (File.Exists(PartialPath)) File.Delete(PartialPath); } catch { }

        // Self-extracting bundle sweep. It runs on a background task and never touches an
        // extraction that is still in use: stale extractions are quarantined by rename and
        // quarantines are deleted once they are no longer loaded.
        SweepStaleBundleExtractions();
    }

    /// <summary>
    /// Prefix of quarantined extractions: `.delete-<extraction id>-<32-hex guid>`.
    /// </summary>
    private const string ExtractionQuarantinePrefix = ".delete-";
    private static readonly string[] ExtractionLockProbes = ["Microsoft.ui.xaml.dll", "Microsoft.WindowsAppRuntime.dll"];

    private static void SweepStaleBundleExtractions()
    {
        string? current = FindCurrentExtractionDirectory();
        if (current is null) return; // not running from a self-extracted bundle

        string? root = Path.GetDirectoryName(current);
        if (string.IsNullOrEmpty(root)) return;
        // All extraction siblings are assumed to share the current id's length; directories of any
        // other length are skipped, so this measured value decides what the sweep may rename.
        int bundleIdLength = Path.GetFileName(current).Length; // 64

        _ = Task.Run(() =>
        {
            try
            {
                foreach (string dir in Directory.GetDirectories(root))
                {
                    string name = Path.GetFileName(dir);
                    // Reparse points are skipped before any rename or recursive delete, so the
                    // sweep never follows a junction or symlink out of the extraction root.
                    if ((File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0) continue; // never touch junction/symlink trees

                    if (IsExtractionQuarantine(name, bundleIdLength))
                    {
                        // Only collect a quarantine once it is no longer loaded.
                        if (IsExtractionDirectoryInUse(dir)) continue;
                        // A quarantine is deleted only after its probe DLL opens exclusively; a
                        // directory holding no probe DLL counts as in use and stays, so
                        // quarantines without either DLL are never collected here.
                        try
                        {
                            Directory.Delete(dir, recursive: true);
                            Log.Info($"Removed quarantined bundle extraction {name}.");
                        }
                        catch (Exception ex)
                        {
                            Log.Warning($"Could not remove bundle extraction {name}: {ex.Message}");
                        }
                        continue;
                    }

                    if (name.Length != bundleIdLength) continue; // not an extraction directory
                    // The live extraction is excluded by path even if its probe DLL could be
                    // opened, because this process is running from it.
                    if (string.Equals(dir, current, StringComparison.OrdinalIgnoreCase)) continue;
                    if (IsExtractionDirectoryInUse(dir)) continue; // graceful: still loaded → next launch

                    try
                    {
                        // Quarantine by rename only (cheap, least-break). Keeping the `.delete-`
                        // prefix lets any future sweep recognize it once unlocked.
                        string quarantined = Path.Combine(root, $"{ExtractionQuarantinePrefix}{name}-{Guid.NewGuid():N}");
                        Directory.Move(dir, quarantined);
                        Log.Info($"Quarantined stale bundle extraction {name}.");
                    }
                    catch (Exception ex)
                    {
                        Log.Warning($"Could not quarantine bundle extraction {name}: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning($"Bundle extraction sweep failed: {ex.Message}");
            }
        });
    }

    private static bool IsExtractionQuarantine(string name, int bundleIdLength)
    {
        // Quarantine names are prefix + extraction id + '-' + 32-hex "N" guid; with the 8-char
        // prefix and a 64-char id that is 8 + 64 + 1 + 32 = 105 characters. Any other length is
        // rejected before the guid parse.
        int expected = ExtractionQuarantinePrefix.Length + bundleIdLength + 1 + 32;
        if (name.Length != expected || !name.StartsWith(ExtractionQuarantinePrefix, StringComparison.Ordinal)) return false;
        int idEnd = ExtractionQuarantinePrefix.Length + bundleIdLength;
        return name[idEnd] == '-'
            && Guid.TryParseExact(name.AsSpan(idEnd + 1), "N", out _);
    }

    /// <summary>The extraction directory this process loaded modules from, or null if it’s not bundle-loaded.</summary>
    private static string? FindCurrentExtractionDirectory()
    {
        try
        {
            string? baseDir = Environment.GetEnvironmentVariable("DOTNET_BUNDLE_EXTRACT_BASE_DIR");
            // With no override, the extraction base is "<temp>\.net"; both sides are normalized
            // with GetFullPath and trimmed separators so the comparisons below are not thrown off
            // by a trailing slash.
            if (string.IsNullOrEmpty(baseDir)) baseDir = Path.Combine(Path.GetTempPath(), ".net");
            baseDir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(baseDir));

            string? exeDir = Path.GetDirectoryName(Environment.ProcessPath);
            if (!string.IsNullOrEmpty(exeDir)) exeDir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(exeDir));

            using var proc = Process.GetCurrentProcess();
            foreach (ProcessModule module in proc.Modules)
            {
                string? dir = Path.GetDirectoryName(module.FileName);
                if (string.IsNullOrEmpty(dir)) continue;
                dir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dir));
                // Modules beside the launcher exe are skipped so a runtime host shipped next to it
                // is not mistaken for a bundle extraction.
                if (string.Equals(dir, exeDir, StringComparison.OrdinalIgnoreCase)) continue; // runtimehost beside the launcher

                // Bundle extraction layout: <base>\<appname>\<64-hex id>\runtimehost.exe
                string? idDir = Path.GetDirectoryName(dir);
                if (string.IsNullOrEmpty(idDir)) continue;
                // A module directory counts only when it sits at <base>\<exe name>\<id>; its
                // grandparent must equal the extraction base and its parent the exe name without
                // extension.
                if (!string.Equals(Path.GetDirectoryName(idDir), baseDir, StringComparison.OrdinalIgnoreCase)) continue;
                if (!string.Equals(Path.GetFileName(idDir), Path.GetFileNameWithoutExtension(Environment.ProcessPath),
                        StringComparison.OrdinalIgnoreCase)) continue;
                return dir;
            }
        }
        catch (Exception ex)
        {
            Log.Warning($"Locating the bundle extraction directory failed: {ex.Message}");
        }
        return null;
    }

    /// <summary>
    /// A directory is considered in use when the first probe DLL present in it cannot be opened
    /// exclusively. A directory without any probe DLL is treated as in use.
    /// </summary>
    private static bool IsExtractionDirectoryInUse(string dir)
    {
        foreach (string probe in ExtractionLockProbes)
        {
            string probeFile = Path.Combine(dir, probe);
            if (!File.Exists(probeFile)) continue;
            try
            {
                using var _ = new FileStream(probeFile, FileMode.Open, FileAccess.Read, FileShare.None);
                // FileShare.None only succeeds when no other handle, including a loaded module
                // mapping, holds the file. Any IOException or access denial is treated as in use,
                // so the sweep never deletes a directory it is unsure about.
                return false; // opened exclusively: no module holds it
            }
            catch (IOException)
            {
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                return true;
            }
        }
        // Reached when no probe DLL exists; an unrecognized directory is left alone.
        return true;
    }

    private void SetState(UpdateState state)
    {
        State = state;
        StateChanged?.Invoke(this, state);
    }

    private sealed record UpdateInfo(
        Version Version,
        string Url,
        string Sha256,
        long SizeBytes,
        string Signature,
        string KeyId);
}

/// <summary>
/// The unpackaged build's updater as the update wall runs it: the verified release that
/// UpdateService staged, swapped in over the running exe.
/// </summary>
public static class UnpackagedUpdater
{
    /// <summary>True for an unpackaged build; a packaged one updates through its package.</summary>
    public static bool Exists => !AppVersion.IsPackaged;

    /// <summary>True once a verified release is staged, so the swap has something to run.</summary>
    public static bool CanRunScript => UpdateService.Instance.State == UpdateState.Ready;

    /// <summary>
    /// Swaps the staged release in and relaunches; the process exits. Throws when nothing could be
    /// applied, so the caller stays open. The swap has one mode: <paramref name="quickMode"/>
    /// changes nothing.
    /// </summary>
    public static void RunScript(bool quickMode)
    {
        if (!UpdateService.Instance.ApplyAndRestart())
            throw new InvalidOperationException("No staged update could be applied.");
    }
}
