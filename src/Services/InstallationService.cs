using System.Diagnostics;
using Microsoft.Win32;

namespace QuataLix.Services;

/// <summary>
/// Installs the program on its first run: the running exe copies itself into the install folder
/// that <see cref="UpdateService"/> stages and swaps updates in (%ProgramFiles%\Lannetec), writes
/// the current user's uninstall entry and relaunches the installed copy. Also uninstalls. All of
/// it is Windows work: elsewhere each step does nothing.
/// </summary>
public sealed class InstallationService
{
    private static readonly LannetecLogger Log = LannetecLogger.For("install.log");

    /// <summary>The install folder; UpdateService's "update" folder is inside it.</summary>
    internal static readonly string InstallDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Lannetec");

    /// <summary>The installed exe, under the name the published releases carry.</summary>
    internal static readonly string InstalledExePath = Path.Combine(InstallDirectory, "quatalix.exe");

    private static readonly string DataDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lannetec");

    internal const string UninstallKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Lannetec";
    private const string RunOnceKeyPath = @"Software\Microsoft\Windows\CurrentVersion\RunOnce";

    private static bool IsRunningInstalledCopy =>
        string.Equals(Environment.ProcessPath, InstalledExePath, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Where this copy is not the installed one, puts it in the install folder, writes the
    /// uninstall entry and starts the installed copy with <paramref name="userArgs"/>. Without
    /// the rights to write Program Files, this copy starts again elevated to do it.
    /// </summary>
    /// <returns>True when another process takes over (this one then exits); false to carry on here.</returns>
    public async Task<bool> EnsureInstalledAndRelaunchAsync(string[] userArgs)
    {
        var exe = Environment.ProcessPath;
        // Only the published single-file exe can copy itself whole; a build running from its
        // output folder, its quatalix.dll beside it, stays where it is.
        if (!OperatingSystem.IsWindows() || AppVersion.IsPackaged || string.IsNullOrEmpty(exe) || IsRunningInstalledCopy
            || File.Exists(Path.ChangeExtension(exe, ".dll")))
        {
            return false;
        }

        try
        {
            Directory.CreateDirectory(InstallDirectory);
            await using (var source = File.OpenRead(exe))
            await using (var target = File.Create(InstalledExePath))
            {
                await source.CopyToAsync(target);
            }

            // The uninstall entry: how Windows lists the program and the command that removes it.
            using var key = Registry.CurrentUser.CreateSubKey(UninstallKeyPath);
            key.SetValue("DisplayName", "Lannetec");
            key.SetValue("DisplayVersion", AppVersion.DisplayString);
            key.SetValue("Publisher", "Lannetec");
            key.SetValue("DisplayIcon", InstalledExePath);
            key.SetValue("InstallLocation", InstallDirectory);
            key.SetValue("UninstallString", $"\"{InstalledExePath}\" --uninstall");
            key.SetValue("NoModify", 1);
            key.SetValue("NoRepair", 1);
        }
        catch (UnauthorizedAccessException) when (!Environment.IsPrivilegedProcess)
        {
            return HandOver(exe, userArgs, elevate: true);
        }
        catch (Exception ex)
        {
            // The program still runs, from where it is; the next launch tries again.
            Log.Warning($"Installing into {InstallDirectory} failed: {ex.Message}; running from {exe}.");
            return false;
        }

        Log.Info($"Installed {AppVersion.DisplayString} into {InstallDirectory}.");
        return HandOver(InstalledExePath, userArgs, elevate: false);
    }

    /// <summary>
    /// Keeps the uninstall entry's version at this build's, after an update swapped a new exe in.
    /// Only the installed copy writes it, and only into an entry the install made.
    /// </summary>
    public static void RefreshUninstallDisplayVersion()
    {
        if (!OperatingSystem.IsWindows() || !IsRunningInstalledCopy) return;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(UninstallKeyPath, writable: true);
            key?.SetValue("DisplayVersion", AppVersion.DisplayString);
        }
        catch (Exception ex)
        {
            Log.Warning("Refreshing the uninstall entry's version failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Removes the uninstall entry, the lannetec: link and the startup entry, and hands the
    /// removal of the running files to a copy of this exe started as
    /// "--cleanup &lt;pid&gt; [--purge-data]", which waits for this process to end.
    /// <paramref name="removeData"/> also removes the Lannetec data folder.
    /// </summary>
    /// <returns>False when nothing was removed: not Windows, or the cleanup copy did not start.</returns>
    public Task<bool> UninstallAsync(bool removeData) => Task.Run(() =>
    {
        var exe = Environment.ProcessPath;
        if (!OperatingSystem.IsWindows() || string.IsNullOrEmpty(exe)) return false;
        try
        {
            // The copy runs from the temp folder: the install folder it deletes holds this exe.
            var cleanupExe = Path.Combine(Path.GetTempPath(), $"lannetec-cleanup-{Guid.NewGuid():N}.exe");
            File.Copy(exe, cleanupExe);
            var pid = Environment.ProcessId.ToString();
            if (!Start(cleanupExe, removeData ? ["--cleanup", pid, "--purge-data"] : ["--cleanup", pid], elevate: true))
            {
                return false;
            }

            Registry.CurrentUser.DeleteSubKeyTree(UninstallKeyPath, throwOnMissingSubKey: false);
            Registry.CurrentUser.DeleteSubKeyTree(ProtocolService.KeyPath, throwOnMissingSubKey: false);
            // The startup entry (a resume after a restart) is the RunOnce value that starts this exe.
            using var runOnce = Registry.CurrentUser.OpenSubKey(RunOnceKeyPath, writable: true);
            foreach (var name in runOnce?.GetValueNames() ?? [])
            {
                if (runOnce!.GetValue(name) is string command && command.Contains(exe, StringComparison.OrdinalIgnoreCase))
                {
                    runOnce.DeleteValue(name);
                }
            }

            Log.Info($"Uninstalled {AppVersion.DisplayString}; the cleanup copy removes the files.");
            return true;
        }
        catch (Exception ex)
        {
            Log.Error("Uninstalling failed: " + ex.Message);
            return false;
        }
    });

    /// <summary>
    /// The "--cleanup" copy's work: waits for the uninstalled process to end, deletes the install
    /// folder (and the Lannetec data folder when <paramref name="purge"/>), and exits.
    /// </summary>
    public static void RunCleanupAndExit(int parentPid, bool purge)
    {
        try
        {
            using var parent = Process.GetProcessById(parentPid);
            parent.WaitForExit();
        }
        catch (ArgumentException)
        {
            // Already ended.
        }

        foreach (var folder in purge ? [InstallDirectory, DataDirectory] : new[] { InstallDirectory })
        {
            // An ended process's files can stay locked for a moment, so a few tries are made.
            for (int attempt = 0; attempt < 10 && Directory.Exists(folder); attempt++)
            {
                try { Directory.Delete(folder, recursive: true); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Thread.Sleep(500); }
            }
        }
        Environment.Exit(0);
    }

    /// <summary>Starts <paramref name="exe"/> and ends this process, which the new one replaces.</summary>
    private static bool HandOver(string exe, string[] args, bool elevate)
    {
        if (!Start(exe, args, elevate)) return false;
        Environment.Exit(0);
        return true;
    }

    private static bool Start(string exe, string[] args, bool elevate)
    {
        try
        {
            var startInfo = new ProcessStartInfo(exe) { UseShellExecute = true };
            if (elevate) startInfo.Verb = "runas";
            foreach (var arg in args) startInfo.ArgumentList.Add(arg);
            Process.Start(startInfo);
            return true;
        }
        catch (Exception ex)
        {
            // A refused elevation lands here too.
            Log.Warning($"Starting {exe} failed: {ex.Message}");
            return false;
        }
    }
}

/// <summary>The launcher copy in the install folder: the one a restart runs.</summary>
public static class InstalledLauncher
{
    /// <summary>True once the installation is in place: the uninstall entry the install writes exists.</summary>
    public static bool IsEstablished
    {
        get
        {
            if (!OperatingSystem.IsWindows()) return false;
            using var key = Registry.CurrentUser.OpenSubKey(InstallationService.UninstallKeyPath);
            return key != null;
        }
    }

    public static bool Exists => File.Exists(InstallationService.InstalledExePath);

    /// <summary>The installed exe's file version (an update swapped in changes it); null when there is none.</summary>
    public static Version? Version
    {
        get
        {
            if (!Exists) return null;
            var info = FileVersionInfo.GetVersionInfo(InstallationService.InstalledExePath);
            return new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
        }
    }
}
