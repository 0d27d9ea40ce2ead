/*
 * Declares P/Invoke signatures for user32 and kernel32, together with the callback delegates and
 * structures they exchange. A low-level mouse hook is installed by SetWindowsHookEx with a
 * LowLevelMouseProc and removed by UnhookWindowsHookEx. Its callback receives MSLLHOOKSTRUCT data
 * and passes events on with CallNextHookEx. EnumWindows calls an EnumWindowsProc once per
 * top-level window until the callback returns false.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace CaptureStudio.Native;

/// <summary>
/// Return true to keep enumerating; returning false stops EnumWindows early.
/// </summary>
public delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);
/// <summary>
/// When nCode is below zero, the call must go straight to CallNextHookEx; for WH_MOUSE_LL, lParam
/// points to an MSLLHOOKSTRUCT.
/// </summary>
public delegate IntPtr LowLevelMouseProc(int nCode, IntPtr wParam, IntPtr lParam);

/// <summary>
/// The user32 and kernel32 functions, constants and structures that the capture, window list and
/// click highlighting use.
/// </summary>
internal static class NativeMethods
{
    /// <summary>
    /// Hook id that selects the global low-level mouse hook in SetWindowsHookEx.
    /// </summary>
    public const int WH_MOUSE_LL = 14;
    /// <summary>
    /// Button-down messages arrive as wParam in the hook callback, one message per button.
    /// </summary>
    public const int WM_LBUTTONDOWN = 0x0201;
    public const int WM_RBUTTONDOWN = 0x0204;
    public const int WM_MBUTTONDOWN = 0x0207;

    [StructLayout(LayoutKind.Sequential)]
    public struct POINT
    {
        public int X;
        public int Y;
    }

    /// <summary>
    /// Sequential layout and this field order must match the native struct, because it is read
    /// directly from the hook's lParam.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MSLLHOOKSTRUCT
    {
        public POINT pt;
        public uint mouseData;
        public uint flags;
        public uint time;
        public IntPtr dwExtraInfo;
    }

    /// <summary>
    /// Right and Bottom are edge coordinates, not sizes, so width is Right minus Left.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// The delegate passed here must stay referenced for as long as the hook is installed.
    /// Otherwise the garbage collector can free it while native code still calls it.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern IntPtr SetWindowsHookEx(int idHook, LowLevelMouseProc lpfn, IntPtr hMod, uint dwThreadId);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool UnhookWindowsHookEx(IntPtr hhk);

    [DllImport("user32.dll")]
    public static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// A null name returns the handle of the module that started the current process.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern IntPtr GetModuleHandle(string? lpModuleName);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool IsWindowVisible(IntPtr hWnd);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool IsIconic(IntPtr hWnd);

    [DllImport("user32.dll")]
    public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern int GetWindowTextLength(IntPtr hWnd);

    /// <summary>
    /// nMaxCount counts the terminating null, so the buffer needs the text length plus one.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

    [DllImport("user32.dll")]
    public static extern int GetSystemMetrics(int nIndex);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW", SetLastError = true)]
    public static extern IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW", SetLastError = true)]
    public static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong);
}
