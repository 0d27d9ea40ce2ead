/*
 * Records a fixed screen rectangle into an MP4 on a background thread. Each pass grabs the region
 * as a bitmap and copies it into an RGB24 byte array whose row stride matches the encoder's
 * configuration. The array goes to MediaFoundationEncoder with a timestamp derived from the frame
 * count. Start configures and opens the encoder before the thread begins. Stop signals the loop,
 * waits up to three seconds, then disposes the encoder. Errors inside the loop are reported
 * through the Error event rather than thrown to the caller.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading;
using CaptureStudio.Native;
using Vortice.MediaFoundation;

namespace CaptureStudio.Services.Video;

/// <summary>
/// Zeichnet den gewählten Bildschirmbereich mit der stabilen GDI+-Erfassung als H.264-MP4 auf.
/// </summary>
public sealed class ScreenVideoRecorder : IDisposable
{
    private const int JoinTimeoutMs = 3000;

    private MediaFoundationEncoder? _encoder;
    private Thread? _captureThread;
    /// <summary>
    /// Volatile so the capture thread sees the flag that Stop sets from another thread.
    /// </summary>
    private volatile bool _stopRequested;
    private Rectangle _region;
    private int _frameRate;

    public bool IsRunning => _captureThread?.IsAlive == true;

    public event Action<Exception>? Error;

    public void Start(Rectangle region, string outputPath, int frameRate, int bitrate)
    {
        if (IsRunning)
            throw new InvalidOperationException("Aufnahme läuft bereits.");

        _region = region;
        // Clamped to at least 1 so the interval and frame duration in CaptureLoop never divide by
        // zero.
        _frameRate = Math.Max(1, frameRate);

        // Stride der RGB24-Bitmap muss mit dem MF-Input-Stride übereinstimmen.
        int stride;
        // A one-row bitmap of the same width yields the padded stride GDI+ uses for 24-bit rows:
        // width 1001 gives 3,003 bytes, rounded up to 3,004.
        using (var probe = new Bitmap(Math.Max(1, region.Width), 1, PixelFormat.Format24bppRgb))
        {
            BitmapData data = probe.LockBits(new Rectangle(0, 0, probe.Width, 1), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            stride = data.Stride;
            probe.UnlockBits(data);
        }

        // Releases the encoder that a capture loop which ended on an error left open.
        _encoder?.Dispose();
        _encoder = new MediaFoundationEncoder();
        _encoder.ConfigureVideo(outputPath, region.Width, region.Height, stride, _frameRate, bitrate, VideoFormatGuids.Rgb24);
        _encoder.BeginWriting();

        _stopRequested = false;
        // The stride is passed in so every frame is copied with the same row length the encoder
        // was configured with.
        _captureThread = new Thread(() => CaptureLoop(stride))
        {
            IsBackground = true,
            Name = "ScreenVideoRecorder"
        };
        _captureThread.Start();
    }

    public void Stop()
    {
        _stopRequested = true;
        _captureThread?.Join(JoinTimeoutMs);
        _captureThread = null;
        _encoder?.Dispose();
        _encoder = null;
    }

    private void CaptureLoop(int stride)
    {
        TimeSpan interval = TimeSpan.FromSeconds(1.0 / _frameRate);
        // At 30 fps this is 333,333 units, so frame 3 gets timestamp 999,999.
        long frameDuration = 10_000_000L / _frameRate; // 100 ns
        var clock = Stopwatch.StartNew();
        long frameIndex = 0;

        try
        {
            while (!_stopRequested)
            {
                TimeSpan frameStart = clock.Elapsed;
                using Bitmap bmp = ScreenCapture.CaptureRegion(_region.X, _region.Y, _region.Width, _region.Height);
                byte[] rgb = BitmapToRgb24(bmp, stride);
                // Timestamps come from the frame count, not the clock, so a frame that took longer
                // than the interval still advances the timestamp by exactly one frame duration.
                var timestamp = frameIndex * frameDuration;
                _encoder!.WriteVideoFrame(rgb, timestamp, frameDuration);
                frameIndex++;

                TimeSpan spent = clock.Elapsed - frameStart;
                // Sleeps only for the rest of the interval; when capture and encoding took longer,
                // the next frame starts at once.
                TimeSpan wait = interval - spent;
                if (wait > TimeSpan.Zero)
                    Thread.Sleep(wait);
            }
        }
        catch (Exception ex)
        {
            // Any capture or encode error ends the loop; the encoder stays open until Stop or the
            // next Start.
            Error?.Invoke(ex);
        }
    }

    private static byte[] BitmapToRgb24(Bitmap bmp, int expectedStride)
    {
        var rect = new Rectangle(0, 0, bmp.Width, bmp.Height);
        BitmapData data = bmp.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
        try
        {
            // When the bitmap's row padding already matches, the whole block is copied in one
            // call.
            if (data.Stride == expectedStride)
            {
                var buffer = new byte[data.Stride * data.Height];
                Marshal.Copy(data.Scan0, buffer, 0, buffer.Length);
                return buffer;
            }

            var compact = new byte[expectedStride * data.Height];
            // Otherwise each row is copied on its own into a buffer laid out with the expected
            // stride, copying no more bytes than either stride allows.
            int bytesPerRow = Math.Min(expectedStride, data.Stride);
            for (int y = 0; y < data.Height; y++)
                Marshal.Copy(data.Scan0 + y * data.Stride, compact, y * expectedStride, bytesPerRow);
            return compact;
        }
        finally
        {
            bmp.UnlockBits(data);
        }
    }

    public void Dispose()
    {
        Stop();
    }
}
