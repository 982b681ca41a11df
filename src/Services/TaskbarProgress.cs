/*
 * Lazily creates the taskbar COM object on first use and caches it in shared static fields. Any
 * failure, whether at creation or during a call, sets a sticky flag, after which every public call
 * does nothing. SetIndeterminate, SetValue and Clear each change the progress display of the
 * window handle they are given.
 */
using System;
using System.Runtime.InteropServices;

namespace QuataLix.Services;

/// <summary>
/// COM ITaskbarList3 wrapper drawing determinate or indeterminate progress bars
/// directly on the Windows taskbar button.
/// </summary>
internal static class TaskbarProgress
{
    private static readonly Guid TaskbarListClsid = new("56FDF344-FD6D-11d0-958A-006097C9A090");

    private static ITaskbarList3? _taskbar;
    /// <summary>
    /// Once set, this flag is never cleared, so the taskbar stays disabled for the rest of the
    /// process.
    /// </summary>
    private static bool _unavailable;

    private static ITaskbarList3? Instance
    {
        get
        {
            if (_unavailable) return null;
            if (_taskbar != null) return _taskbar;
            try
            {
                var type = Type.GetTypeFromCLSID(TaskbarListClsid);
                if (type == null) { _unavailable = true; return null; }
                var obj = Activator.CreateInstance(type) as ITaskbarList3;
                if (obj == null) { _unavailable = true; return null; }
                // Initialised before caching, so later calls only ever see an initialised
                // instance.
                obj.HrInit();
                _taskbar = obj;
                return _taskbar;
            }
            catch
            {
                _unavailable = true; // COM not registered in this environment
                return null;
            }
        }
    }

    public static void SetIndeterminate(nint hwnd)
    {
        try { Instance?.SetProgressState(hwnd, TBPFLAG.INDETERMINATE); }
        catch { _unavailable = true; }
    }

    public static void SetValue(nint hwnd, int completed, int total)
    {
        try
        {
            var t = Instance;
            if (t == null) return;
            // The state goes to normal before the value is set, so the bar shows a determinate
            // fill. For example, completed 3 of total 10 fills 30%.
            t.SetProgressState(hwnd, TBPFLAG.NORMAL);
            t.SetProgressValue(hwnd, (ulong)completed, (ulong)total);
        }
        catch { _unavailable = true; }
    }

    public static void Clear(nint hwnd)
    {
        try { Instance?.SetProgressState(hwnd, TBPFLAG.NOPROGRESS); }
        catch { _unavailable = true; }
    }

    private enum TBPFLAG
    {
        NOPROGRESS = 0,
        INDETERMINATE = 1,
        NORMAL = 2,
        ERROR = 4,
        PAUSED = 8
    }

    /// <summary>
    /// Method order must match the COM vtable slots; reordering or inserting members would invoke
    /// the wrong slot.
    /// </summary>
    [ComImport, Guid("ea1afb91-9e28-4b86-90e9-9e9f8a5eefaf"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ITaskbarList3
    {
        void HrInit();
        void AddTab(nint hwnd);
        void DeleteTab(nint hwnd);
        void ActivateTab(nint hwnd);
        void SetActiveAlt(nint hwnd);
        void MarkFullscreenWindow(nint hwnd, [MarshalAs(UnmanagedType.Bool)] bool fFullscreen);
        void SetProgressValue(nint hwnd, ulong ullCompleted, ulong ullTotal);
        void SetProgressState(nint hwnd, TBPFLAG tbpFlags);
    }
}
