using System.Text.Json;
using System.Text.Json.Nodes;

namespace QuataLix.Services;

/// <summary>
/// The program's own settings, kept as one JSON file under the Lannetec folder of local
/// application data. Reads never throw: a missing or unreadable file gives the defaults. The file
/// is read once and kept in memory (every log line asks for the verbosity); saves write it through.
/// </summary>
public static class SettingsStore
{
    private static readonly object Gate = new();
    private static JsonObject? _settings;

    private static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lannetec", "settings.json");

    public static string? GetString(string key)
    {
        lock (Gate)
        {
            return Load()[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
        }
    }

    public static void SaveString(string key, string? value)
    {
        lock (Gate)
        {
            var all = Load();
            all[key] = value;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
                File.WriteAllText(SettingsPath, all.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception) { /* settings must never crash the app */ }
        }
    }

    private static JsonObject Load()
    {
        try
        {
            return _settings ??= File.Exists(SettingsPath) && JsonNode.Parse(File.ReadAllText(SettingsPath)) is JsonObject o ? o : new JsonObject();
        }
        catch (Exception)
        {
            return _settings = new JsonObject();
        }
    }

    private static bool GetBool(string key, bool fallback) => bool.TryParse(GetString(key), out var b) ? b : fallback;

    /// <summary>"System", "Light" or "Dark".</summary>
    public static string GetTheme() => GetString("theme") ?? "System";
    public static void SaveTheme(string theme) => SaveString("theme", theme);

    /// <summary>The language the agent answers in; null follows the UI language.</summary>
    public static string? GetLannetecMessageLanguage() => GetString("lannetecMessageLanguage");
    public static void SaveLannetecMessageLanguage(string? language) => SaveString("lannetecMessageLanguage", language);

    public static bool GetDiagnosticsEnabled() => GetBool("diagnosticsEnabled", false);
    public static void SaveDiagnosticsEnabled(bool enabled) => SaveString("diagnosticsEnabled", enabled.ToString());

    public static LogVerbosity GetLogVerbosity() =>
        Enum.TryParse<LogVerbosity>(GetString("logVerbosity"), out var v) ? v : LogVerbosity.Normal;
    public static void SaveLogVerbosity(LogVerbosity verbosity) => SaveString("logVerbosity", verbosity.ToString());

    public static bool GetAutoUpdateEnabled() => GetBool("autoUpdateEnabled", true);
    public static void SaveAutoUpdateEnabled(bool enabled) => SaveString("autoUpdateEnabled", enabled.ToString());

    public static bool GetIntroTourSeen() => GetBool("introTourSeen", false);
    public static void SaveIntroTourSeen(bool seen) => SaveString("introTourSeen", seen.ToString());

    /// <summary>The hint last shown; -1 before any, so the first showing starts at the first hint.</summary>
    public static int GetChatHintIndex() => int.TryParse(GetString("chatHintIndex"), out var i) ? i : -1;
    public static void SaveChatHintIndex(int index) => SaveString("chatHintIndex", index.ToString());
}
