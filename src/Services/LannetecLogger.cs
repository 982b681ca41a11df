namespace QuataLix.Services;

/// <summary>
/// Plain text logs under the Lannetec folder of local application data, one file per area.
/// Honours the log verbosity of the settings: Off writes nothing, Normal writes warnings and
/// errors, Verbose writes everything. Logging never throws.
/// </summary>
public sealed class LannetecLogger
{
    public static string LogDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lannetec", "logs");

    private static readonly object Gate = new();
    private readonly string _path;
    private readonly bool _always;

    private LannetecLogger(string fileName, bool always)
    {
        _path = Path.Combine(LogDirectory, fileName);
        _always = always;
    }

    public static LannetecLogger For(string fileName) => new(fileName, always: false);

    /// <summary>A log written whatever the verbosity (the crash log).</summary>
    public static LannetecLogger AlwaysWrite(string fileName) => new(fileName, always: true);

    public void Info(string message) => Write("INFO", message, LogVerbosity.Verbose);
    public void Warning(string message) => Write("WARN", message, LogVerbosity.Normal);
    public void Error(string message) => Write("ERROR", message, LogVerbosity.Normal);

    private void Write(string level, string message, LogVerbosity needed)
    {
        try
        {
            if (!_always && SettingsStore.GetLogVerbosity() < needed) return;
            lock (Gate)
            {
                Directory.CreateDirectory(LogDirectory);
                File.AppendAllText(_path, $"{DateTime.UtcNow:O} {level} {message}{Environment.NewLine}");
            }
        }
        catch (Exception) { /* logging must never throw */ }
    }
}

/// <summary>The version, update and prompt decisions log.</summary>
public static class VersionLog
{
    private static readonly LannetecLogger Log = LannetecLogger.For("version.log");
    public static void Info(string message) => Log.Info(message);
    public static void Warning(string message) => Log.Warning(message);
}

/// <summary>The post-fix detection scan's trace.</summary>
public static class PostFixScanLog
{
    private static readonly LannetecLogger Log = LannetecLogger.For("postfix-scan.log");
    public static void Write(string message) => Log.Info(message);
}
