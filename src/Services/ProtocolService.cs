using Microsoft.Win32;

namespace QuataLix.Services;

/// <summary>
/// The current user's handler of lannetec: links (web handoff and deep links): Windows starts
/// the registered exe with the link as its one argument, which App reads.
/// </summary>
public static class ProtocolService
{
    internal const string KeyPath = @"Software\Classes\lannetec";

    private static readonly LannetecLogger Log = LannetecLogger.For("install.log");

    /// <summary>Points the link handler at the running exe. Does nothing off Windows.</summary>
    public static void EnsureProtocolRegistered()
    {
        var exe = Environment.ProcessPath;
        if (!OperatingSystem.IsWindows() || string.IsNullOrEmpty(exe)) return;
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(KeyPath);
            key.SetValue(string.Empty, "URL:Lannetec");
            key.SetValue("URL Protocol", string.Empty);
            using var command = key.CreateSubKey(@"shell\open\command");
            command.SetValue(string.Empty, $"\"{exe}\" \"%1\"");
        }
        catch (Exception ex)
        {
            Log.Warning("Registering the lannetec: link failed: " + ex.Message);
        }
    }
}
