/*
 * Runs a screen recording and an optional webcam recording side by side, each into its own file,
 * with bitrates taken from one quality setting. Error events from both recorders are forwarded
 * through this session's Error event, and webcam frame previews through FramePreview. Stop ends
 * both recordings and returns the two output paths, with the speaker path null when no webcam
 * recording ran.
 */
using System;
using System.Drawing;
using CaptureStudio.Models;

namespace CaptureStudio.Services.Video;

/// <summary>
/// Bündelt Bildschirm- und Webcam-Aufnahme zu einer synchronen Videoaufnahme.
/// </summary>
public sealed class VideoRecordingSession : IDisposable
{
    private readonly ScreenVideoRecorder _screenRecorder = new();
    private WebcamVideoRecorder? _webcamRecorder;

    /// <summary>
    /// Subscribed once here because the screen recorder lives as long as the session.
    /// </summary>
    public VideoRecordingSession() => _screenRecorder.Error += ex => Error?.Invoke(ex);

    public string ScreenVideoPath { get; private set; } = "";
    public string? SpeakerVideoPath { get; private set; }

    public event Action<Exception>? Error;
    public event Action<byte[], int, int, int>? FramePreview;

    public void Start(
        Rectangle region,
        string screenOutputPath,
        string? speakerOutputPath,
        string? cameraDeviceId,
        string? microphoneDeviceId,
        int frameRate,
        VideoQuality quality)
    {
        ScreenVideoPath = screenOutputPath;
        SpeakerVideoPath = null;
        _screenRecorder.Start(region, screenOutputPath, frameRate, VideoQualityPresets.ScreenBitrate(quality));

        // The speaker video is recorded only when both a camera and an output path are given;
        // otherwise only the screen is recorded and SpeakerVideoPath stays null.
        if (string.IsNullOrEmpty(cameraDeviceId) || string.IsNullOrEmpty(speakerOutputPath))
            return;

        SpeakerVideoPath = speakerOutputPath;
        // Releases a webcam recorder left from an earlier Start that was not followed by Stop.
        _webcamRecorder?.Dispose();
        _webcamRecorder = new WebcamVideoRecorder();
        _webcamRecorder.Error += ex => Error?.Invoke(ex);
        _webcamRecorder.FramePreview += (data, w, h, s) => FramePreview?.Invoke(data, w, h, s);
        _webcamRecorder.Start(
            cameraDeviceId,
            microphoneDeviceId,
            speakerOutputPath,
            frameRate,
            VideoQualityPresets.SpeakerBitrate(quality),
            VideoQualityPresets.AudioBitrate(quality));
    }

    public void SetSpeakerMuted(bool muted) => _webcamRecorder?.SetMuted(muted);

    public (string ScreenPath, string? SpeakerPath) Stop()
    {
        // The screen recorder is stopped first, and the paths returned are those set by the most
        // recent Start.
        _screenRecorder.Stop();
        _webcamRecorder?.Stop();
        _webcamRecorder?.Dispose();
        _webcamRecorder = null;
        return (ScreenVideoPath, SpeakerVideoPath);
    }

    public void Dispose()
    {
        _screenRecorder.Dispose();
        _webcamRecorder?.Dispose();
    }
}
