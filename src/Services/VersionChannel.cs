namespace QuataLix.Services;

/// <summary>
/// What the backend says of launcher versions (the newest release and the oldest one it still
/// serves), and the decision between nothing, an update badge and the blocking update wall.
/// </summary>
public static class VersionChannel
{
    public static Version? Latest { get; private set; }
    public static Version? MinSupported { get; private set; }

    /// <summary>A download link voiced by the backend; none is voiced yet.</summary>
    public static string? DownloadUrl => null;

    /// <summary>A limitation voiced by the backend; none is voiced yet.</summary>
    public static string? KnownLimitation => null;

    public static event Action? Changed;

    public static bool IsBehindLatest => Latest != null && CompareThreePart(AppVersion.Current, Latest) < 0;

    /// <summary>The transport in front of every backend request.</summary>
    public sealed class Handler : DelegatingHandler
    {
        public Handler(HttpMessageHandler inner) : base(inner) { }
    }

    /// <summary>Records the advisory version signal; unparseable values leave what was known.</summary>
    public static void Report(string? latest, string? minSupported)
    {
        var newLatest = Version.TryParse(latest, out var l) ? l : Latest;
        var newMin = Version.TryParse(minSupported, out var m) ? m : MinSupported;
        if (Equals(newLatest, Latest) && Equals(newMin, MinSupported)) return;
        Latest = newLatest;
        MinSupported = newMin;
        Changed?.Invoke();
    }

    /// <summary>Compares major.minor.build only; a missing part counts as 0.</summary>
    public static int CompareThreePart(Version a, Version b)
    {
        int c = a.Major.CompareTo(b.Major);
        if (c == 0) c = a.Minor.CompareTo(b.Minor);
        if (c == 0) c = Math.Max(a.Build, 0).CompareTo(Math.Max(b.Build, 0));
        return c;
    }

    /// <summary>True when a published release is at least <paramref name="required"/>.</summary>
    public static bool CanSatisfy(Version required) => Latest != null && CompareThreePart(Latest, required) >= 0;

    public readonly record struct Decision(bool ShowBadge, bool ShowWall, string Reason, string Prompt);

    /// <summary>
    /// The wall when the backend no longer serves this version, or when the settled bundle needs a
    /// newer launcher and none of it is in service; the badge whenever a newer release exists.
    /// </summary>
    public static Decision Decide(Version? bundleFloor, bool bundleInService, bool settled)
    {
        var current = AppVersion.Current;
        if (MinSupported != null && CompareThreePart(current, MinSupported) < 0)
            return new(true, true, "below the backend's minimum supported version", "Update wall");
        if (bundleFloor != null && CompareThreePart(current, bundleFloor) < 0)
        {
            if (settled && !bundleInService)
                return new(true, true, "the script bundle needs a newer launcher and none is in service", "Update wall");
            return new(true, false, "the script bundle needs a newer launcher; the last bundle still serves", "Update badge");
        }
        return IsBehindLatest
            ? new(true, false, "a newer release exists", "Update badge")
            : new(false, false, "up to date", "No prompt");
    }
}
