using System.Runtime.InteropServices;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;

namespace QuataLix.Services;

/// <summary>Brings the program's windows forward and changes their presenter state.</summary>
public static class WindowActivation
{
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    public static void BringToFront(Window? window)
    {
        if (window == null) return;
        try
        {
            if (window.AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized } p) p.Restore();
            window.Activate();
            SetForegroundWindow(WinRT.Interop.WindowNative.GetWindowHandle(window));
        }
        catch (Exception) { /* activation is best effort */ }
    }

    public static void Maximize(Window window)
    {
        if (window.AppWindow.Presenter is OverlappedPresenter p) p.Maximize();
    }

    /// <summary>Restores a maximized or minimized window and returns the state it was in.</summary>
    public static OverlappedPresenterState RestoreForGeometry(Window window)
    {
        if (window.AppWindow.Presenter is not OverlappedPresenter p) return OverlappedPresenterState.Restored;
        var state = p.State;
        if (state != OverlappedPresenterState.Restored) p.Restore();
        return state;
    }
}

/// <summary>
/// Windows' protected event logging policy: where this program turned it on (it marks the policy
/// key as its own), it is turned off again.
/// </summary>
public static class ProtectedEventLoggingPolicy
{
    private const string PolicyKey = @"SOFTWARE\Policies\Microsoft\Windows\EventLog\ProtectedEventLogging";

    public static void DisableIfOwned()
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(PolicyKey, writable: true);
            if (key?.GetValue("Owner") as string == "Lannetec")
                key.SetValue("EnableProtectedEventLogging", 0, Microsoft.Win32.RegistryValueKind.DWord);
        }
        catch (Exception) { /* needs rights the user may not have */ }
    }
}
