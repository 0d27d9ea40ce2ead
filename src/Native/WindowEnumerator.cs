/*
 * Lists titled top-level windows that are visible, not minimized and owned by other processes,
 * sorted by process name. It also reads window and primary screen rectangles. The EnumWindows
 * callback always returns true, so enumeration covers every window and simply skips those that
 * fail a filter.
 */
using System.Drawing;
using System.Text;

namespace CaptureStudio.Native;

public sealed record RecordingWindowInfo(IntPtr Handle, string ProcessName, string Title)
{
    /// <summary>
    /// Shown as "process — title" wherever the record is turned into a string.
    /// </summary>
    public override string ToString() => $"{ProcessName} — {Title}";
}

public static class WindowEnumerator
{
    private const int SM_CXSCREEN = 0;
    private const int SM_CYSCREEN = 1;

    public static List<RecordingWindowInfo> GetTopLevelWindows()
    {
        var result = new List<RecordingWindowInfo>();
        // Used to leave out this application's own windows.
        uint ownProcessId = (uint)Environment.ProcessId;

        NativeMethods.EnumWindows((hWnd, _) =>
        {
            if (!NativeMethods.IsWindowVisible(hWnd) || NativeMethods.IsIconic(hWnd))
                return true;

            string title = GetWindowTitle(hWnd);
            if (string.IsNullOrWhiteSpace(title))
                return true;

            NativeMethods.GetWindowThreadProcessId(hWnd, out uint pid);
            if (pid == ownProcessId)
                return true;

            string processName;
            try
            {
                // The process can exit between enumeration and this lookup; the catch then drops
                // that window.
                using var proc = System.Diagnostics.Process.GetProcessById((int)pid);
                processName = proc.ProcessName;
            }
            catch
            {
                return true;
            }

            result.Add(new RecordingWindowInfo(hWnd, processName, title));
            return true;
        }, IntPtr.Zero);

        // OrderBy is stable, so windows of the same process keep their enumeration order.
        return [.. result.OrderBy(w => w.ProcessName, StringComparer.OrdinalIgnoreCase)];
    }

    public static bool TryGetWindowRect(IntPtr hWnd, out Rectangle rect)
    {
        rect = default;
        if (hWnd == IntPtr.Zero || !NativeMethods.GetWindowRect(hWnd, out NativeMethods.RECT native))
            return false;

        rect = new Rectangle(native.Left, native.Top, native.Right - native.Left, native.Bottom - native.Top);
        // Returns false for empty or inverted rectangles, though rect still holds the computed
        // values.
        return rect.Width > 0 && rect.Height > 0;
    }

    public static Rectangle GetPrimaryScreenBounds()
    {
        // Metrics 0 and 1 give the primary monitor's width and height, so the origin is always
        // 0,0.
        int w = NativeMethods.GetSystemMetrics(SM_CXSCREEN);
        int h = NativeMethods.GetSystemMetrics(SM_CYSCREEN);
        return new Rectangle(0, 0, w, h);
    }

    private static string GetWindowTitle(IntPtr hWnd)
    {
        int length = NativeMethods.GetWindowTextLength(hWnd);
        if (length <= 0)
            return string.Empty;

        // One extra slot for the terminating null that GetWindowText writes.
        var builder = new StringBuilder(length + 1);
        NativeMethods.GetWindowText(hWnd, builder, builder.Capacity);
        return builder.ToString();
    }
}
