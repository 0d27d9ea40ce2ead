/*
 * Writes an MP4 file through a Media Foundation sink writer, with one H.264 video stream and an
 * optional AAC audio stream, both fed from raw byte arrays. Callers must run ConfigureVideo, then
 * optionally ConfigureAudio, then BeginWriting, before the Write methods, because ConfigureVideo
 * creates the writer that every later call uses. Each encoder owns a MediaFoundationScope, so
 * Media Foundation starts when the encoder is constructed. Through the reference count in
 * MediaFoundationRuntime, it shuts down only after the last scope in the process is disposed.
 * Dispose finalizes the file only if writing began, then releases the writer before its scope.
 */
using System;
using System.Runtime.InteropServices;
using Vortice.MediaFoundation;
using Vortice.Multimedia;

namespace CaptureStudio.Services.Video;

/// <summary>
/// MP4-Writer: H.264-Video plus AAC-Audio mit Hardware-Transforms.
/// </summary>
public sealed class MediaFoundationEncoder : IDisposable
{
    /// <summary>
    /// 66 is the H.264 Baseline profile value that is set through the MPEG-2 profile attribute of
    /// the output type.
    /// </summary>
    private const int H264ProfileBaseline = 66;

    /// <summary>
    /// Created together with the encoder, so Media Foundation is already started before
    /// ConfigureVideo calls into it, and released last in Dispose.
    /// </summary>
    private readonly MediaFoundationScope _scope = new();
    private IMFSinkWriter? _writer;
    /// <summary>
    /// -1 marks a stream that was never added; WriteSample silently drops data for such a stream
    /// instead of failing.
    /// </summary>
    private int _videoStreamIndex = -1;
    private int _audioStreamIndex = -1;
    /// <summary>
    /// Set only after the writer's BeginWriting has returned, so Dispose calls Finalize only on a
    /// writer that actually began writing.
    /// </summary>
    private bool _writingStarted;

    public void ConfigureVideo(
        string outputPath,
        int width,
        int height,
        int stride,
        int frameRate,
        int bitrate,
        Guid inputSubtype)
    {
        using IMFAttributes creation = MediaFactory.MFCreateAttributes(2);
        // Hardware transforms are allowed so the writer may choose a hardware encoder, and
        // throttling on the writer is disabled.
        creation.Set(SinkWriterAttributeKeys.DisableThrottling, true);
        creation.Set(SinkWriterAttributeKeys.ReadwriteEnableHardwareTransforms, true);
        _writer = MediaFactory.MFCreateSinkWriterFromURL(outputPath, null, creation);

        using IMFMediaType outputType = MediaFactory.MFCreateMediaType();
        outputType.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
        outputType.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.H264);
        outputType.Set(MediaTypeAttributeKeys.AvgBitrate, (uint)bitrate);
        outputType.Set(MediaTypeAttributeKeys.Mpeg2Profile, (uint)H264ProfileBaseline);
        outputType.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive);
        MediaFactory.MFSetAttributeSize(outputType, MediaTypeAttributeKeys.FrameSize, (uint)width, (uint)height).CheckError();
        MediaFactory.MFSetAttributeRatio(outputType, MediaTypeAttributeKeys.FrameRate, (uint)frameRate, 1).CheckError();
        MediaFactory.MFSetAttributeRatio(outputType, MediaTypeAttributeKeys.PixelAspectRatio, 1, 1).CheckError();
        // The encoded output type is added first because AddStream returns the stream index that
        // SetInputMediaType needs for the matching input type.
        _videoStreamIndex = _writer.AddStream(outputType);

        using IMFMediaType inputType = MediaFactory.MFCreateMediaType();
        inputType.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
        inputType.Set(MediaTypeAttributeKeys.Subtype, inputSubtype);
        inputType.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive);
        MediaFactory.MFSetAttributeSize(inputType, MediaTypeAttributeKeys.FrameSize, (uint)width, (uint)height).CheckError();
        MediaFactory.MFSetAttributeRatio(inputType, MediaTypeAttributeKeys.FrameRate, (uint)frameRate, 1).CheckError();
        MediaFactory.MFSetAttributeRatio(inputType, MediaTypeAttributeKeys.PixelAspectRatio, 1, 1).CheckError();
        // Must equal the row length, padding included, of the frames later passed to
        // WriteVideoFrame, since rows are read at this spacing.
        inputType.Set(MediaTypeAttributeKeys.DefaultStride, (uint)stride);
        _writer.SetInputMediaType(_videoStreamIndex, inputType, null);
    }

    public void ConfigureAudio(int channels, int samplesPerSecond, int bitsPerSample, int bitrate)
    {
        if (_writer == null)
            throw new InvalidOperationException("ConfigureVideo muss zuerst aufgerufen werden.");

        using IMFMediaType outputType = MediaFactory.MFCreateMediaType();
        outputType.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Audio);
        outputType.Set(MediaTypeAttributeKeys.Subtype, AudioFormatGuids.Aac);
        outputType.Set(MediaTypeAttributeKeys.AudioNumChannels, (uint)channels);
        outputType.Set(MediaTypeAttributeKeys.AudioSamplesPerSecond, (uint)samplesPerSecond);
        // Converts bits per second to bytes per second: 96,000 becomes 12,000.
        outputType.Set(MediaTypeAttributeKeys.AudioAvgBytesPerSecond, (uint)(bitrate / 8));
        // Payload type 0 requests raw AAC frames, the form stored in an MP4 container.
        outputType.Set(MediaTypeAttributeKeys.AacPayloadType, 0u);
        _audioStreamIndex = _writer.AddStream(outputType);

        var wave = new WaveFormat(samplesPerSecond, bitsPerSample, channels);
        using IMFMediaType inputType = MediaFactory.MFCreateMediaType();
        // 18 is the size of the fixed WAVEFORMATEX header, and ExtraSize adds any trailing format
        // bytes, so the size passed covers the whole structure.
        MediaFactory.MFInitMediaTypeFromWaveFormatEx(inputType, new[] { wave }, (uint)(18 + wave.ExtraSize));
        _writer.SetInputMediaType(_audioStreamIndex, inputType, null);
    }

    public void BeginWriting()
    {
        _writer!.BeginWriting();
        _writingStarted = true;
    }

    public void WriteVideoFrame(byte[] frame, long timestamp100ns, long duration100ns)
    {
        WriteSample(_videoStreamIndex, frame, timestamp100ns, duration100ns);
    }

    public void WriteAudioSamples(byte[] pcmBlock, long timestamp100ns, long duration100ns)
    {
        WriteSample(_audioStreamIndex, pcmBlock, timestamp100ns, duration100ns);
    }

    private void WriteSample(int streamIndex, byte[] data, long timestamp100ns, long duration100ns)
    {
        // Also covers writes before ConfigureVideo or after Dispose, where _writer is null.
        if (streamIndex < 0 || _writer == null)
            return;

        using IMFMediaBuffer buffer = MediaFactory.MFCreateMemoryBuffer(data.Length);
        // The buffer was created with exactly data.Length bytes of capacity, so the copy fits, and
        // Unlock runs even if the copy throws.
        buffer.Lock(out nint ptr, out _, out _);
        try
        {
            Marshal.Copy(data, 0, ptr, data.Length);
        }
        finally
        {
            buffer.Unlock();
        }

        // A new memory buffer reports zero valid bytes until this is set; for a 1920x1080 RGB24
        // frame with stride 5,760 it is 6,220,800.
        buffer.CurrentLength = data.Length;
        using IMFSample sample = MediaFactory.MFCreateSample();
        sample.AddBuffer(buffer);
        // Both values are in 100-nanosecond units, the unit Media Foundation uses for sample time
        // and duration.
        sample.SampleTime = timestamp100ns;
        sample.SampleDuration = duration100ns;
        _writer.WriteSample(streamIndex, sample);
    }

    public void Dispose()
    {
        if (_writer != null)
        {
            try
            {
                // Finalize is only valid after BeginWriting, hence the flag check.
                if (_writingStarted)
                    _writer.Finalize();
            }
            catch
            {
                // Finalize kann bei abgebrochenen Streams fehlschlagen.
            }

            _writer.Dispose();
            _writer = null;
        }

        // Released after the writer so Media Foundation is not shut down while a writer object
        // still exists.
        _scope.Dispose();
    }
}

/// <summary>
/// Counts live scopes process-wide under one lock, so MFStartup runs on the first AddRef and
/// MFShutdown on the Release that brings the count back to zero.
/// </summary>
internal static class MediaFoundationRuntime
{
    private static readonly object Lock = new();
    private static int _refCount;

    public static void AddRef()
    {
        lock (Lock)
        {
            if (_refCount == 0)
                MediaFactory.MFStartup(true).CheckError();
            _refCount++;
        }
    }

    public static void Release()
    {
        lock (Lock)
        {
            // A Release without a matching AddRef is ignored, so the count never goes negative and
            // MFShutdown is not called twice.
            if (_refCount == 0)
                return;
            _refCount--;
            if (_refCount == 0)
                MediaFactory.MFShutdown();
        }
    }
}

/// <summary>
/// Klammert Video- und Audio-Aufnahme zusammen, damit MF deterministisch freigegeben wird.
/// </summary>
internal sealed class MediaFoundationScope : IDisposable
{
    /// <summary>
    /// Prevents a second Dispose from releasing another reference and shutting Media Foundation
    /// down beneath another live scope.
    /// </summary>
    private bool _disposed;

    public MediaFoundationScope()
    {
        MediaFoundationRuntime.AddRef();
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        MediaFoundationRuntime.Release();
    }
}
