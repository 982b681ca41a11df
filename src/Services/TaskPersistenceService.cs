using System.Text.Json;
using QuataLix.Models;

namespace QuataLix.Services;

/// <summary>
/// Keeps the one fix waiting on a reboot as pending-task.json under the Lannetec folder of local
/// application data, and has the program started once with --resume at the next sign-in.
/// </summary>
public sealed class TaskPersistenceService
{
    private static readonly string TaskPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lannetec", "pending-task.json");

    /// <summary>Boot times computed twice differ by the tick jitter; a reboot moves it by more than this.</summary>
    private static readonly TimeSpan BootTimeTolerance = TimeSpan.FromMinutes(1);

    /// <summary>Null when no task is saved or its file can't be read.</summary>
    public async Task<PersistedTask?> GetPendingTaskAsync()
    {
        try
        {
            return File.Exists(TaskPath)
                ? JsonSerializer.Deserialize(await File.ReadAllTextAsync(TaskPath), LannetecJsonContext.Default.PersistedTask)
                : null;
        }
        catch (Exception) { return null; }
    }

    public async Task SaveTaskAsync(PersistedTask task)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(TaskPath)!);
        await File.WriteAllTextAsync(TaskPath, JsonSerializer.Serialize(task, LannetecJsonContext.Default.PersistedTask));
    }

    public Task ClearTaskAsync()
    {
        File.Delete(TaskPath);
        return Task.CompletedTask;
    }

    /// <summary>The current user's RunOnce key starts this exe with --resume once; nothing elsewhere.</summary>
    public void RegisterForStartup()
    {
        if (!OperatingSystem.IsWindows()) return;
        using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\RunOnce");
        key.SetValue("Lannetec", $"\"{Environment.ProcessPath}\" --resume");
    }

    public static DateTime GetSystemBootTimeUtc() =>
        DateTime.UtcNow - TimeSpan.FromMilliseconds(Environment.TickCount64);

    /// <summary>True when the machine booted later than it had at save time (beyond the jitter).</summary>
    public static bool HasRebootedSince(DateTime bootTimeAtSave) =>
        GetSystemBootTimeUtc() - bootTimeAtSave > BootTimeTolerance;
}
