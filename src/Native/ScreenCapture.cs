/*
 * Copies screen pixels into new 32-bit ARGB bitmaps, either for a given rectangle or for a
 * window's rectangle from GetWindowRect. Both window methods funnel into CaptureRegion. The caller
 * owns the returned bitmap and must dispose it.
 */
using System.Drawing;
using System.Drawing.Imaging;

namespace CaptureStudio.Native;

public static class ScreenCapture
{
    /// <summary>
    /// Makes screen copies run one at a time across threads.
    /// </summary>
    private static readonly object CaptureLock = new();

    public static Bitmap CaptureRegion(int x, int y, int width, int height)
    {
        // Clamps to at least one pixel because Bitmap rejects zero or negative sizes.
        width = Math.Max(1, width);
        height = Math.Max(1, height);
        var bmp = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        try
        {
            using var g = Graphics.FromImage(bmp);
            lock (CaptureLock)
            {
                g.CopyFromScreen(x, y, 0, 0, new Size(width, height), CopyPixelOperation.SourceCopy);
            }
            return bmp;
        }
        catch
        {
            // Frees the bitmap when the copy fails, so a bitmap is handed out only on success.
            bmp.Dispose();
            throw;
        }
    }

    public static Bitmap? CaptureWindow(IntPtr hWnd)
    {
        if (hWnd == IntPtr.Zero || !NativeMethods.GetWindowRect(hWnd, out NativeMethods.RECT rect))
            return null;

        int width = rect.Right - rect.Left;
        int height = rect.Bottom - rect.Top;
        if (width <= 0 || height <= 0)
            return null;

        return CaptureRegion(rect.Left, rect.Top, width, height);
    }

    public static Bitmap? CaptureWindowRegion(IntPtr hWnd, int relX, int relY, int width, int height)
    {
        if (hWnd == IntPtr.Zero || !NativeMethods.GetWindowRect(hWnd, out NativeMethods.RECT rect))
            return null;

        // relX and relY are offsets from the window's top-left corner; the size is clamped only by
        // CaptureRegion.
        return CaptureRegion(rect.Left + relX, rect.Top + relY, width, height);
    }
}
