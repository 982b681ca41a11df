using System.Text.Json;

namespace QuataLix.Services;

/// <summary>
/// Licence signals that the signed-in user's service states as claims of its userinfo answer,
/// kept for the rest of the process.
/// </summary>
public static class ClaimSignalCache
{
    /// <summary>
    /// Whether the user's licence includes the release download (the userinfo claim
    /// "artifact_caching"): true only once the service has said so; false before that and when
    /// it says no or leaves the claim out. Never null: the update wall refuses only on false, so
    /// an unknown answer must not read as granted.
    /// </summary>
    public static bool? ArtifactCachingEntitled { get; private set; } = false;

    /// <summary>Takes the signals of a userinfo answer; the sign-in calls it for each one it reads.</summary>
    internal static void Record(JsonElement userInfo) =>
        ArtifactCachingEntitled = userInfo.TryGetProperty("artifact_caching", out var claim)
            && claim.ValueKind == JsonValueKind.True;

    /// <summary>Signing out ends what the user's service said.</summary>
    internal static void Clear() => ArtifactCachingEntitled = false;
}
