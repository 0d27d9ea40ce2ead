/*
 * Draggable preview window for the speaker video, sized and placed from the stored settings.
 * UpdateFrame can be called from any thread and copies each frame into a reused WriteableBitmap on
 * the UI thread.
 */
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CaptureStudio.Models;
using CaptureStudio.Services;

namespace CaptureStudio.Views;

public partial class SpeakerPreviewWindow : Window
{
    private const uint WdaExcludeFromCapture = 0x00000011;
    private WriteableBitmap? _bitmap;
    private volatile bool _updating;

    public SpeakerPreviewWindow()
    {
        InitializeComponent();
        var settings = AppSettingsStore.Load();
        // Medium and any other value map to 240 by 180.
        var (width, height) = settings.SpeakerVideoSize switch
        {
            SpeakerVideoSize.Small => (200.0, 150.0),
            SpeakerVideoSize.Large => (320.0, 240.0),
            _ => (240.0, 180.0),
        };
        Width = width;
        Height = height;
        Loaded += (_, _) =>
        {
            var work = SystemParameters.WorkArea;
            // Position is set on Loaded because it needs ActualWidth and ActualHeight. Each corner
            // keeps a 16-pixel margin, except for a bottom margin of 90 in the bottom-right case.
            var (left, top) = settings.SpeakerVideoCorner switch
            {
                SpeakerVideoCorner.TopLeft => (work.Left + 16, work.Top + 16),
                SpeakerVideoCorner.TopRight => (work.Right - ActualWidth - 16, work.Top + 16),
                SpeakerVideoCorner.BottomLeft => (work.Left + 16, work.Bottom - ActualHeight - 16),
                _ => (work.Right - ActualWidth - 16, work.Bottom - ActualHeight - 90),
            };
            Left = left;
            Top = top;
            // The window handle is needed here, so this runs once the window has loaded; the call
            // asks Windows to leave this window out of screen captures.
            SetWindowDisplayAffinity(new WindowInteropHelper(this).Handle, WdaExcludeFromCapture);
        };
        MouseLeftButtonDown += (_, _) =>
        {
            // DragMove lets the user move the window by dragging its body; any exception it throws
            // is swallowed.
            try { DragMove(); } catch { }
        };
    }

    public void UpdateFrame(byte[] rgb32, int width, int height, int stride)
    {
        // While one frame is still queued, later frames are dropped rather than piling up
        // dispatcher work.
        if (_updating || width <= 0 || height <= 0 || stride <= 0) return;
        _updating = true;

        Dispatcher.BeginInvoke(() =>
        {
            try
            {
                // The bitmap is recreated only when the frame dimensions change; otherwise pixels
                // are written into the existing one.
                if (_bitmap == null || _bitmap.PixelWidth != width || _bitmap.PixelHeight != height)
                {
                    _bitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgr32, null);
                    PreviewImage.Source = _bitmap;
                }
                _bitmap.WritePixels(new Int32Rect(0, 0, width, height), rgb32, stride, 0);
            }
            finally
            {
                // Cleared in finally so that a failed write does not block all later frames.
                _updating = false;
            }
        });
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetWindowDisplayAffinity(nint hWnd, uint dwAffinity);
}
