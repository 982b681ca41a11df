using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;

namespace QuataLix.Components;

/// <summary>
/// The small dot beside the cursor while the autopilot drives it. Shown and hidden on the UI
/// thread, whose message loop serves its window.
/// </summary>
internal static class CursorBadge
{
    private static IntPtr _window;
    private static DispatcherQueueTimer? _follow;

    public static void Show(double dpiScale)
    {
        // A second Show while the badge is up does nothing, so there is never more than one badge
        // window or follow timer.
        if (_window != IntPtr.Zero) return;
        // At dpiScale 1.5 the dot is 21 px across and sits 27 px right of and below the cursor
        // position.
        int size = (int)(14 * dpiScale), offset = (int)(18 * dpiScale);
        // The program's primary colour (16, 185, 129), as a COLORREF.
        var window = _window = ScreenOverlay.Create("QuataLixCursorBadge", 0x81B910, 0, 0, size, size, 230);
        // The ellipse is one pixel larger because CreateEllipticRgn leaves out its right and
        // bottom edges; the system owns the region once it is set.
        ScreenOverlay.SetWindowRgn(window, ScreenOverlay.CreateEllipticRgn(0, 0, size + 1, size + 1), true);
        // GetForCurrentThread gives the calling thread's queue, so Show must run on the UI thread
        // for the timer to exist and tick there.
        _follow = DispatcherQueue.GetForCurrentThread().CreateTimer();
        _follow.Interval = TimeSpan.FromMilliseconds(16);
        _follow.Tick += (_, _) =>
        {
            ScreenOverlay.GetCursorPos(out var p);
            ScreenOverlay.SetWindowPos(window, ScreenOverlay.HWND_TOPMOST, p.X + offset, p.Y + offset, 0, 0, ScreenOverlay.SWP_NOSIZE | ScreenOverlay.SWP_NOACTIVATE);
        };
        _follow.Start();
    }

    public static void Hide()
    {
        // The timer stops before the window is destroyed, so no tick moves a handle that is gone.
        _follow?.Stop();
        _follow = null;
        if (_window != IntPtr.Zero) ScreenOverlay.DestroyWindow(_window);
        _window = IntPtr.Zero;
    }
}

/// <summary>The brief white flash over the screens that tells a screenshot was taken.</summary>
internal static class ScreenFlash
{
    /// <summary>
    /// Returns to the caller at the first await. Six 25 ms steps take the alpha from 90 down to 15,
    /// and the window goes after about 150 ms.
    /// </summary>
    public static async void Play()
    {
        // The virtual screen spans every monitor; its left and top can be negative when a monitor
        // sits left of or above the primary one.
        var window = ScreenOverlay.Create("QuataLixScreenFlash", 0xFFFFFF,
            ScreenOverlay.GetSystemMetrics(76), ScreenOverlay.GetSystemMetrics(77), // SM_XVIRTUALSCREEN, SM_YVIRTUALSCREEN
            ScreenOverlay.GetSystemMetrics(78), ScreenOverlay.GetSystemMetrics(79), 90); // SM_CXVIRTUALSCREEN, SM_CYVIRTUALSCREEN
        for (int alpha = 90; alpha > 0; alpha -= 15)
        {
            ScreenOverlay.SetLayeredWindowAttributes(window, 0, (byte)alpha, ScreenOverlay.LWA_ALPHA);
            await Task.Delay(25);
        }
        ScreenOverlay.DestroyWindow(window);
    }
}

/// <summary>
/// A plain Win32 layered window of one colour: always on top, click-through, never activated,
/// out of the taskbar and Alt+Tab.
/// </summary>
internal static class ScreenOverlay
{
    /// <summary>
    /// The brush is fixed at registration, so the colour of the first Create for a class name holds
    /// for every later window of that name.
    /// </summary>
    private static readonly HashSet<string> Registered = new();

    public static IntPtr Create(string className, uint color, int x, int y, int width, int height, byte alpha)
    {
        if (Registered.Add(className))
        {
            var windowClass = new WNDCLASS
            {
                WndProc = GetProcAddress(GetModuleHandle("user32.dll"), "DefWindowProcW"),
                Instance = GetModuleHandle(null),
                Background = CreateSolidBrush(color),
                ClassName = className
            };
            RegisterClassW(ref windowClass);
        }
        // WS_EX_LAYERED | WS_EX_TRANSPARENT | WS_EX_TOPMOST | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE; WS_POPUP.
        var window = CreateWindowExW(0x00080000 | 0x00000020 | 0x00000008 | 0x00000080 | 0x08000000, className, null,
            0x80000000, x, y, width, height, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
        SetLayeredWindowAttributes(window, 0, alpha, LWA_ALPHA);
        ShowWindow(window, 4); // SW_SHOWNOACTIVATE
        return window;
    }

    public const uint LWA_ALPHA = 0x2;
    public const uint SWP_NOSIZE = 0x1;
    public const uint SWP_NOACTIVATE = 0x10;
    public static readonly IntPtr HWND_TOPMOST = new(-1);

    [StructLayout(LayoutKind.Sequential)]
    public struct POINT { public int X, Y; }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WNDCLASS
    {
        public uint Style;
        public IntPtr WndProc;
        public int ClassExtra, WindowExtra;
        public IntPtr Instance, Icon, Cursor, Background;
        public string? MenuName;
        public string ClassName;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern ushort RegisterClassW(ref WNDCLASS windowClass);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr CreateWindowExW(uint exStyle, string className, string? title, uint style,
        int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);

    [DllImport("user32.dll")]
    public static extern bool DestroyWindow(IntPtr window);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr window, int command);

    [DllImport("user32.dll")]
    public static extern bool SetLayeredWindowAttributes(IntPtr window, uint key, byte alpha, uint flags);

    [DllImport("user32.dll")]
    public static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int width, int height, uint flags);

    [DllImport("user32.dll")]
    public static extern int SetWindowRgn(IntPtr window, IntPtr region, bool redraw);

    [DllImport("gdi32.dll")]
    public static extern IntPtr CreateEllipticRgn(int left, int top, int right, int bottom);

    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateSolidBrush(uint color);

    [DllImport("user32.dll")]
    public static extern bool GetCursorPos(out POINT point);

    [DllImport("user32.dll")]
    public static extern int GetSystemMetrics(int index);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandle(string? name);

    [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
    private static extern IntPtr GetProcAddress(IntPtr module, string name);
}
