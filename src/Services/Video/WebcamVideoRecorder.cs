/*
 * Records a camera, and optionally a microphone, into one file through Media Foundation while
 * passing each video frame to preview listeners. Start finds each device by id and opens a reader
 * that converts video to RGB32 and audio to PCM. It then configures the encoder, begins writing
 * and starts one background thread per stream. Each loop reads until stop is requested or its
 * stream ends, stamping samples from one shared Stopwatch so both streams share a timeline. Stop
 * waits for the loops, then releases readers, sources, encoder and scope.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Vortice.MediaFoundation;

namespace CaptureStudio.Services.Video;

public sealed class WebcamVideoRecorder : IDisposable
{
    /// <summary>
    /// Tried in this order; the first uncompressed native format that matches one of these sizes is
    /// selected.
    /// </summary>
    private static readonly (int Width, int Height)[] PreferredResolutions =
    {
        (1280, 720), (640, 480), (640, 360)
    };

    /// <summary>
    /// How long Stop waits for each loop thread before releasing resources regardless.
    /// </summary>
    private const int JoinTimeoutMs = 3000;

    private MediaFoundationScope? _scope;
    private MediaFoundationEncoder? _encoder;
    private IMFSourceReader? _videoReader;
    private IMFSourceReader? _audioReader;
    private IMFMediaSource? _videoSource;
    private IMFMediaSource? _audioSource;
    private Thread? _videoThread;
    private Thread? _audioThread;
    /// <summary>
    /// Volatile so the loop threads see writes made from the caller's thread without locking.
    /// </summary>
    private volatile bool _stopRequested;
    private volatile bool _muted;
    /// <summary>
    /// Shared time base for both loops; sample times are its elapsed ticks in 100 ns units.
    /// </summary>
    private Stopwatch? _clock;
    private int _frameWidth;
    private int _frameHeight;
    /// <summary>
    /// Holds the negated reader stride, which is also what the encoder is given.
    /// </summary>
    private int _frameStride;

    public event Action<Exception>? Error;
    /// <summary>
    /// Arguments are the frame bytes, width, height and stride; handlers run on the video thread.
    /// </summary>
    public event Action<byte[], int, int, int>? FramePreview;

    /// <summary>
    /// Only the video thread counts, so a video loop that ended on an error reports false before
    /// Stop is called.
    /// </summary>
    public bool IsRunning => _videoThread is { IsAlive: true };

    public void SetMuted(bool muted) => _muted = muted;

    public void Start(string cameraDeviceId, string? microphoneDeviceId, string outputPath,
        int frameRate, int videoBitrate, int audioBitrate)
    {
        if (IsRunning)
            throw new InvalidOperationException("Aufnahme läuft bereits.");
        if (string.IsNullOrEmpty(cameraDeviceId))
            throw new ArgumentException("Keine Kamera ausgewählt.", nameof(cameraDeviceId));

        // Releases what a capture loop that ended on an error left open.
        Stop();
        _scope = new MediaFoundationScope();
        _stopRequested = false;
        // The clock starts before the devices open, so the first sample time includes device setup
        // time.
        _clock = Stopwatch.StartNew();

        _videoSource = ActivateDevice(cameraDeviceId, isAudio: false);
        _videoReader = CreateVideoReader(_videoSource, out int width, out int height, out int stride);
        _frameWidth = width;
        _frameHeight = height;
        // The encoder and the preview both get this same negated stride, so they read rows in the
        // same order.
        _frameStride = -stride;

        _encoder = new MediaFoundationEncoder();
        _encoder.ConfigureVideo(outputPath, width, height, -stride, frameRate, videoBitrate, VideoFormatGuids.Rgb32);

        // Without a microphone id, no audio stream is configured and no audio thread starts.
        if (!string.IsNullOrEmpty(microphoneDeviceId))
        {
            _audioSource = ActivateDevice(microphoneDeviceId, isAudio: true);
            _audioReader = CreateAudioReader(_audioSource, out int channels, out int rate, out int bits);
            _encoder.ConfigureAudio(channels, rate, bits, audioBitrate);
        }

        // Runs after every stream is configured and before either loop can write a sample.
        _encoder.BeginWriting();

        // The frame rate only sets the first frame's duration; later durations come from the
        // clock.
        _videoThread = new Thread(() => VideoLoop(frameRate)) { IsBackground = true, Name = "WebcamVideoRecorder-Video" };
        _videoThread.Start();

        if (_audioReader is not null)
        {
            _audioThread = new Thread(AudioLoop) { IsBackground = true, Name = "WebcamVideoRecorder-Audio" };
            _audioThread.Start();
        }
    }

    public void Stop()
    {
        // The loops check this flag only between reads, so a loop blocked in ReadSample ends once
        // that read returns.
        _stopRequested = true;

        // Waits up to 3 s per thread; the release steps below run in any case.
        _videoThread?.Join(JoinTimeoutMs);
        _audioThread?.Join(JoinTimeoutMs);
        _videoThread = null;
        _audioThread = null;

        // Readers are released before their sources, the encoder only after the loops were joined,
        // and the scope last.
        _videoReader?.Dispose();
        _videoReader = null;

        _audioReader?.Dispose();
        _audioReader = null;

        ShutdownSource(ref _videoSource);
        ShutdownSource(ref _audioSource);

        _encoder?.Dispose();
        _encoder = null;

        _scope?.Dispose();
        _scope = null;
    }

    /// <summary>
    /// Shuts the media source down, releases it and clears the field.
    /// </summary>
    private static void ShutdownSource(ref IMFMediaSource? source)
    {
        source?.Shutdown();
        source?.Dispose();
        source = null;
    }

    /// <summary>
    /// Enumerates capture devices of the requested kind and compares the id with the symbolic link
    /// for cameras or the audio endpoint id for microphones. Each activation object is disposed
    /// after its check, and a match is activated before that happens.
    /// </summary>
    private static IMFMediaSource ActivateDevice(string deviceId, bool isAudio)
    {
        using var attrs = MediaFactory.MFCreateAttributes(1);
        attrs.SourceType = isAudio ? CaptureDeviceAttributeKeys.SourceTypeAudcap : CaptureDeviceAttributeKeys.SourceTypeVidcap;

        using var activates = MediaFactory.MFEnumDeviceSources(attrs);
        foreach (var activate in activates)
        {
            using var device = activate;
            using IMFAttributes deviceAttrs = device.QueryInterface<IMFAttributes>();
            string current = isAudio ? deviceAttrs.AudioEndPointID : deviceAttrs.SymbolicLink;

            // String == is ordinal and case-sensitive, so the id must match exactly.
            if (current == deviceId)
                return device.ActivateObject<IMFMediaSource>();
        }

        throw new InvalidOperationException(
            isAudio ? "Mikrofon nicht gefunden oder nicht mehr verfügbar." : "Kamera nicht gefunden oder nicht mehr verfügbar.");
    }

    /// <summary>
    /// Video processing on the reader lets it convert the native format to RGB32 at the native
    /// frame size.
    /// </summary>
    private static IMFSourceReader CreateVideoReader(IMFMediaSource source, out int width, out int height, out int stride)
    {
        using var readerAttrs = MediaFactory.MFCreateAttributes(1);
        readerAttrs.Set(SourceReaderAttributeKeys.EnableVideoProcessing, true);
        var reader = MediaFactory.MFCreateSourceReaderFromMediaSource(source, readerAttrs);

        // If no preferred size is found, the device's current type stays and its size is used.
        SelectPreferredNativeType(reader);

        using var nativeType = reader.GetCurrentMediaType(SourceReaderIndex.FirstVideoStream);
        MediaFactory.MFGetAttributeSize(nativeType, MediaTypeAttributeKeys.FrameSize, out uint nativeWidth, out uint nativeHeight)
            .CheckError();
        width = (int)nativeWidth;
        height = (int)nativeHeight;

        using var outputType = MediaFactory.MFCreateMediaType();
        outputType.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
        outputType.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.Rgb32);
        MediaFactory.MFSetAttributeSize(outputType, MediaTypeAttributeKeys.FrameSize, (uint)width, (uint)height).CheckError();
        reader.SetCurrentMediaType(SourceReaderIndex.FirstVideoStream, outputType);

        // The first four bytes of the RGB32 subtype GUID form the format code that the stride
        // function expects.
        int bmpFormat = BitConverter.ToInt32(VideoFormatGuids.Rgb32.ToByteArray(), 0);
        stride = MediaFactory.MFGetStrideForBitmapInfoHeader(bmpFormat, width);

        return reader;
    }

    /// <summary>
    /// Goes through the preferred sizes in order and, for each size, scans native types from index
    /// 0 until GetNativeMediaType throws past the last one. H264 and MJPG types are skipped, and
    /// the first exact size match is set. For example, with no 1280×720 type but a 640×480 type,
    /// the second pass selects 640×480.
    /// </summary>
    private static bool SelectPreferredNativeType(IMFSourceReader reader)
    {
        foreach (var (targetWidth, targetHeight) in PreferredResolutions)
        {
            for (int i = 0; ; i++)
            {
                IMFMediaType type;
                try
                {
                    type = reader.GetNativeMediaType(SourceReaderIndex.FirstVideoStream, i);
                }
                catch
                {
                    break;
                }

                using (type)
                {
                    Guid subtype = type.GetGUID(MediaTypeAttributeKeys.Subtype);
                    if (subtype == VideoFormatGuids.H264 || subtype == VideoFormatGuids.Mjpg)
                        continue;

                    MediaFactory.MFGetAttributeSize(type, MediaTypeAttributeKeys.FrameSize, out uint w, out uint h).CheckError();
                    if ((int)w == targetWidth && (int)h == targetHeight)
                    {
                        reader.SetCurrentMediaType(SourceReaderIndex.FirstVideoStream, type);
                        return true;
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Requests PCM, then reads back the type actually set, since the reader fills in channels,
    /// rate and bit depth from the device.
    /// </summary>
    private static IMFSourceReader CreateAudioReader(IMFMediaSource source, out int channels, out int samplesPerSecond, out int bitsPerSample)
    {
        var reader = MediaFactory.MFCreateSourceReaderFromMediaSource(source, null);

        using var outputType = MediaFactory.MFCreateMediaType();
        outputType.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Audio);
        outputType.Set(MediaTypeAttributeKeys.Subtype, AudioFormatGuids.Pcm);
        reader.SetCurrentMediaType(SourceReaderIndex.FirstAudioStream, outputType);

        using var actualType = reader.GetCurrentMediaType(SourceReaderIndex.FirstAudioStream);
        // unchecked keeps these casts from throwing on values above int.MaxValue.
        channels = unchecked((int)actualType.GetUInt32(MediaTypeAttributeKeys.AudioNumChannels));
        samplesPerSecond = unchecked((int)actualType.GetUInt32(MediaTypeAttributeKeys.AudioSamplesPerSecond));
        bitsPerSample = unchecked((int)actualType.GetUInt32(MediaTypeAttributeKeys.AudioBitsPerSample));

        return reader;
    }

    /// <summary>
    /// Each frame's duration is the time since the previous frame. The first frame uses one frame
    /// period: 30 fps gives 10,000,000 / 30 = 333,333 ticks.
    /// </summary>
    private void VideoLoop(int fallbackFrameRate)
    {
        long lastTicks = 0;
        long frameDurationTicks = 10_000_000L / Math.Max(1, fallbackFrameRate);
        bool first = true;

        try
        {
            while (!_stopRequested)
            {
                using var sample = _videoReader!.ReadSample(
                    SourceReaderIndex.FirstVideoStream, 0, out _, out SourceReaderFlag flags, out _);

                if ((flags & SourceReaderFlag.EndOfStream) != 0)
                    break;
                // A read can succeed without a sample; the loop then simply reads again.
                if (sample is null)
                    continue;

                byte[] bytes = CopySample(sample);
                long elapsedTicks = _clock!.Elapsed.Ticks;
                // Math.Max keeps the duration at least one tick when two reads get the same clock
                // value.
                long duration = first ? frameDurationTicks : Math.Max(1, elapsedTicks - lastTicks);
                first = false;
                lastTicks = elapsedTicks;

                _encoder!.WriteVideoFrame(bytes, elapsedTicks, duration);
                // Preview handlers get the same array that was handed to the encoder.
                FramePreview?.Invoke(bytes, _frameWidth, _frameHeight, _frameStride);
            }
        }
        catch (Exception ex)
        {
            // Any failure ends this loop and is reported; the resources stay open until the next
            // Stop or Start.
            Error?.Invoke(ex);
        }
    }

    private void AudioLoop()
    {
        long lastTicks = 0;
        bool first = true;

        try
        {
            while (!_stopRequested)
            {
                using var sample = _audioReader!.ReadSample(
                    SourceReaderIndex.FirstAudioStream, 0, out _, out SourceReaderFlag flags, out _);

                if ((flags & SourceReaderFlag.EndOfStream) != 0)
                    break;
                if (sample is null)
                    continue;

                long nowTicks = _clock!.Elapsed.Ticks;
                // The first audio block gets 100,000 ticks, which is 10 ms.
                long duration = first ? 100_000L : Math.Max(1, nowTicks - lastTicks);
                first = false;
                lastTicks = nowTicks;

                // When muted, a zero-filled buffer of the same length replaces the data, so the
                // audio track keeps its timing.
                byte[] bytes = _muted ? new byte[GetSampleLength(sample)] : CopySample(sample);
                _encoder!.WriteAudioSamples(bytes, nowTicks, duration);
            }
        }
        catch (Exception ex)
        {
            Error?.Invoke(ex);
        }
    }

    /// <summary>
    /// Silence needs only the byte count, so the buffer is not locked here.
    /// </summary>
    private static int GetSampleLength(IMFSample sample)
    {
        using var buffer = sample.ConvertToContiguousBuffer();
        return buffer.CurrentLength;
    }

    private static byte[] CopySample(IMFSample sample)
    {
        using var buffer = sample.ConvertToContiguousBuffer();
        // Unlock sits in finally so the buffer is unlocked even if the copy throws.
        buffer.Lock(out IntPtr ptr, out _, out int currentLength);
        try
        {
            var bytes = new byte[currentLength];
            Marshal.Copy(ptr, bytes, 0, currentLength);
            return bytes;
        }
        finally
        {
            buffer.Unlock();
        }
    }

    /// <summary>
    /// Disposing only stops, so Start can be called again afterwards.
    /// </summary>
    public void Dispose() => Stop();
}
