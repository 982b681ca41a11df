using System;
using System.IO;
using System.Text.Json;

namespace QuataLix.Services
{
    /// <summary>
    /// Local-development configuration for pointing the launcher at a
    /// development stack instead of the production defaults.
    ///
    /// Every property below returns null (or false) when no override is
    /// set, and always in a Release build; its call sites then fall back to
    /// the production values.
    ///
    /// Deliberately NOT writable: this is development tooling, not an
    /// end-user settings surface.
    /// </summary>
    public static class DevConfig
    {
        /// <summary>
        /// The path is per user under local application data, so each Windows account has its own
        /// file.
        /// </summary>
        public static readonly string ConfigPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Lannetec",
            "dev-config.json");

        /// <summary>
        /// Init-only properties make a snapshot immutable once loaded, so every reader sees the
        /// same values for the whole process.
        /// </summary>
        private sealed class Snapshot
        {
            /// <summary>
            /// Each string is null when no override is set. Its call site then uses the production
            /// value.
            /// </summary>
            public string? LauncherAuthUrl { get; init; }
            public string? ApiBaseUrl { get; init; }
            public string? DevBearerToken { get; init; }
            public string? OAuthClientId { get; init; }
            public string? OAuthOrigin { get; init; }
            public string? BundleDevPublicKey { get; init; }
            public string? ReleasesBaseUrl { get; init; }
            /// <summary>
            /// False means the normal device-key path is used.
            /// </summary>
            public bool ForceSoftwareDeviceKey { get; init; }
        }

        // Read once per process.
        private static readonly Lazy<Snapshot> _snapshot = new(Load);

        /// <summary>
        /// In a Debug build, reads <see cref="ConfigPath"/> (JSON with the snapshot's property names,
        /// any case) when it exists. In a Release build, without the file, or when it can't be read,
        /// every property is unset, so each getter below yields null or false.
        /// </summary>
        private static Snapshot Load()
        {
#if DEBUG
            try
            {
                if (File.Exists(ConfigPath))
                    return JsonSerializer.Deserialize<Snapshot>(File.ReadAllText(ConfigPath),
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new Snapshot();
            }
            catch (Exception) { }
#endif

            // A new instance leaves all strings null and the bool false.
            return new Snapshot();
        }

        /// <summary>OPTIONAL launcher auth URL override.</summary>
        public static string? LauncherAuthUrl => _snapshot.Value.LauncherAuthUrl;

        /// <summary>OPTIONAL apiBaseUrl — see <see cref="LauncherAuthUrl"/>.</summary>
        public static string? ApiBaseUrl => _snapshot.Value.ApiBaseUrl;

        /// <summary>
        /// OPTIONAL oauthClientId override; null/empty leaves the production
        /// client ID unchanged.
        /// </summary>
        public static string? OAuthClientId => _snapshot.Value.OAuthClientId;

        /// <summary>
        /// OPTIONAL oauthOrigin override under the same rules as
        /// <see cref="OAuthClientId"/> above.
        /// </summary>
        public static string? OAuthOrigin => _snapshot.Value.OAuthOrigin;

        /// <summary>
        /// OPTIONAL development bearer token. STAGING/LOCAL ONLY.
        /// </summary>
        public static string? DevBearerToken => _snapshot.Value.DevBearerToken;

        /// <summary>
        /// OPTIONAL development bundle public key, for local/staging
        /// verification only.
        /// </summary>
        public static string? BundleDevPublicKey => _snapshot.Value.BundleDevPublicKey;

        /// <summary>
        /// OPTIONAL releasesBaseUrl override: where the release manifest
        /// (latest.json) and the release binaries are fetched.
        /// </summary>
        public static string? ReleasesBaseUrl => _snapshot.Value.ReleasesBaseUrl;

        /// <summary>
        /// OPTIONAL forceSoftwareDeviceKey — dev/test hook that forces the
        /// software device key.
        /// </summary>
        public static bool ForceSoftwareDeviceKey => _snapshot.Value.ForceSoftwareDeviceKey;
    }
}
