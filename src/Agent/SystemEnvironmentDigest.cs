using System.Globalization;
using System.Runtime.InteropServices;

namespace QuataLix.Agent;

/// <summary>
/// A short description of this machine that the backend's agent gets with every chat request:
/// the system and its version, the architecture, the languages and the program's version.
/// </summary>
internal static class SystemEnvironmentDigest
{
    /// <summary>The digest, or null when it cannot be built.</summary>
    public static string? TryBuild()
    {
        try
        {
            return string.Join("\n",
                $"OS: {RuntimeInformation.OSDescription} ({Environment.OSVersion.Version})",
                $"Architecture: {RuntimeInformation.OSArchitecture}",
                $"64-bit OS: {Environment.Is64BitOperatingSystem}",
                $"Processors: {Environment.ProcessorCount}",
                $"Display language: {CultureInfo.CurrentUICulture.Name}",
                $"Regional format: {CultureInfo.CurrentCulture.Name}",
                $"Time zone: {TimeZoneInfo.Local.Id}",
                $"Launcher version: {Services.AppVersion.DisplayString}");
        }
        catch (Exception)
        {
            return null;
        }
    }
}
