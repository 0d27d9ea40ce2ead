namespace CaptureStudio.Native;

/// <summary>
/// Return true to continue enumeration, false to stop.
/// </summary>
public delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);
public delegate IntPtr LowLevelMouseProc(int nCode, IntPtr wParam, IntPtr lParam);
