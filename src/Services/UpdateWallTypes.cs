namespace QuataLix.Services;

/// <summary>What a bundle needs of the program: a launcher of at least its minimum version, or nothing beyond the bundle.</summary>
public enum ProgramScope
{
    Program,
    BundleOnly
}

/// <summary>The user's answer to the offer of a staged bundle.</summary>
public enum BundleUpdateChoice
{
    Later,
    UpdateNow
}

/// <summary>Why the program restarts for an update, and what it moves to (a launcher version or a bundle's sequence), for the version log.</summary>
public sealed record AgentUpdateContext(string Reason, object? Target);

/// <summary>A signed bundle's manifest: its sequence, the launcher it needs, and what it needs of the program.</summary>
public sealed record BundleManifest(long Version, Version? MinProgramVersion, ProgramScope RequiresProgram);

/// <summary>A verified bundle that the bundle service holds but does not run; only its manifest is kept.</summary>
public sealed record StagedBundle(BundleManifest Manifest);

/// <summary>A published launcher release newer than this one, and where its binary is downloaded.</summary>
public sealed record AvailableLauncher(string Download)
{
    /// <summary>The release that UpdateService's last check found, its signed manifest verified; null until one is found.</summary>
    public static AvailableLauncher? Current { get; internal set; }
}

/// <summary>Tells a copy that winget installed from one the program installed itself.</summary>
public static class WingetInstallDetector
{
    /// <summary>True when this exe runs from winget's package folders, or winget holds a Lannetec package for this user or machine.</summary>
    public static bool LooksLikeWingetInstall()
    {
        if (Environment.ProcessPath?.Contains(@"\WinGet\Packages\", StringComparison.OrdinalIgnoreCase) == true) return true;
        string[] roots =
        [
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "WinGet", "Packages"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WinGet", "Packages"),
        ];
        return roots.Any(root => Directory.Exists(root) && Directory.EnumerateDirectories(root, "*Lannetec*").Any());
    }
}

/// <summary>Pages of the webapp that the program sends the user to.</summary>
public static class WebappUrls
{
    /// <summary>Where a user whose licence lacks the release download goes instead of it: the pricing page.</summary>
    public const string DownloadEntitlementFallback = "https://app.example/pricing";
}
