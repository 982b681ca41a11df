using System.Runtime.CompilerServices;

namespace QuataLix.Tests;

/// <summary>
/// Every test run gets a home of its own before any store reads its path, so the program's files
/// (settings, sessions, logs, dev-config) never touch the user's.
/// </summary>
internal static class TestHome
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "quatalix-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        // The data home must exist: where it does not, the runtime answers "" for local application
        // data, and every store's path would fall back to the working folder.
        Directory.CreateDirectory(Path.Combine(Root, ".local", "share"));
        Environment.SetEnvironmentVariable("HOME", Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, ".local", "share"));
        Environment.SetEnvironmentVariable("LOCALAPPDATA", Path.Combine(Root, ".local", "share"));
        // The temp folder too (TMPDIR here, TMP on Windows): the stand-in bundle's scripts work in
        // <temp>/lannetec-standin, which another test run must not share.
        Directory.CreateDirectory(Path.Combine(Root, "tmp"));
        Environment.SetEnvironmentVariable("TMPDIR", Path.Combine(Root, "tmp"));
        Environment.SetEnvironmentVariable("TMP", Path.Combine(Root, "tmp"));
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(Root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { } };
    }

    /// <summary>The Lannetec folder of local application data, as the program computes it.</summary>
    public static string DataFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lannetec");
}
