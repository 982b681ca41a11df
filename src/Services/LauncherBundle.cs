/*
 * Holds a published bundle of action definitions: version and issue metadata, actions keyed by
 * string (case-insensitive by default), and per-action metadata, JSON schemas and script bytes.
 * Script text is exposed only through properties that pass the internal byte arrays to
 * ScriptProtection.Reveal on every read, with nothing cached.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuataLix.Services;

/// <summary>
/// A bundle of vetted action definitions, shipped independently of
/// the EXE so new tweaks can be published without a launcher rebuild.
/// </summary>
public sealed class LauncherBundle
{
    public long BundleVersion { get; init; }
    public DateTime IssuedAt { get; init; }
    public Version MinLauncherVersion { get; init; } = new(0, 0, 0);
    public IReadOnlyDictionary<string, BundleAction> Actions { get; init; } =
        new Dictionary<string, BundleAction>(StringComparer.OrdinalIgnoreCase);
    internal byte[] ProtectedDetectionScript { get; init; } = Array.Empty<byte>();
    public string DetectionScript => ScriptProtection.Reveal(ProtectedDetectionScript);

    /// <summary>
    /// The bundle is stale once more than 30 days have passed since IssuedAt. The subtraction
    /// ignores DateTimeKind, so a non-UTC IssuedAt shifts the cutoff by the local offset.
    /// </summary>
    public bool IsStale => DateTime.UtcNow - IssuedAt > TimeSpan.FromDays(30);
}

public sealed class BundleAction
{
    public string ScriptId { get; init; } = string.Empty;
    public string Category { get; init; } = string.Empty;
    public IReadOnlyList<string> Runners { get; init; } = Array.Empty<string>();
    public string RiskLevel { get; init; } = "low";
    public bool RequiresRestart { get; init; }
    public bool AdminRequired { get; init; }
    public string EstimatedDuration { get; init; } = "seconds";
    public string? LongDurationWarning { get; init; }
    public IReadOnlyList<string> RunBefore { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> RunAfter { get; init; } = Array.Empty<string>();
    public VettedActionDetection? Detection { get; init; }
    public LocalizedString? DisplayName { get; init; }
    /// <summary>
    /// When left unset, these hold a default JsonElement whose ValueKind is Undefined.
    /// </summary>
    public JsonElement ParamDisplay { get; init; }
    public JsonElement InputSchema { get; init; }
    public JsonElement OutputSchema { get; init; }
    internal byte[] ProtectedScript { get; init; } = Array.Empty<byte>();
    public string Script => ScriptProtection.Reveal(ProtectedScript);
}
