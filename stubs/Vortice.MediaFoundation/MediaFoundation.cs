// Stand-in for the Windows Media Foundation bindings (package Vortice.MediaFoundation), which are not
// served here and whose host, Windows Media Foundation, this machine lacks. It holds only the types and
// members that CaptureStudio's Services/Video calls. There are no capture devices, so device enumeration
// is empty and members reached only through an activated device throw NotSupportedException; attributes
// and media types keep their values, and the sink writer writes each sample's bytes, unencoded, into its
// output file.
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using SharpGen.Runtime;
using Vortice.Multimedia;

namespace Vortice.MediaFoundation;

public static class MediaFactory
{
    public static Result MFStartup(bool useLightVersion) => default;

    public static void MFShutdown()
    {
    }

    public static IMFAttributes MFCreateAttributes(int initialSize) => new();

    public static IMFMediaType MFCreateMediaType() => new();

    public static IMFMediaBuffer MFCreateMemoryBuffer(int maxLength) => new(maxLength);

    public static IMFSample MFCreateSample() => new();

    /// <summary>Lists the capture devices of the attributes' source type; this machine has none.</summary>
    public static ActivateCollection MFEnumDeviceSources(IMFAttributes attributes) => new();

    public static IMFSinkWriter MFCreateSinkWriterFromURL(string outputUrl, object? byteStream, IMFAttributes? attributes) => new(outputUrl);

    public static IMFSourceReader MFCreateSourceReaderFromMediaSource(IMFMediaSource mediaSource, IMFAttributes? attributes)
        => throw IMFActivate.NoDevice();

    public static Result MFSetAttributeSize(IMFAttributes attributes, Guid key, uint width, uint height)
    {
        attributes.Set(key, ((ulong)width << 32) | height);
        return default;
    }

    public static Result MFSetAttributeRatio(IMFAttributes attributes, Guid key, uint numerator, uint denominator)
        => MFSetAttributeSize(attributes, key, numerator, denominator);

    public static Result MFGetAttributeSize(IMFAttributes attributes, Guid key, out uint width, out uint height)
    {
        var packed = (ulong)attributes.Get(key);
        width = (uint)(packed >> 32);
        height = (uint)packed;
        return default;
    }

    /// <summary>Fills an audio media type from the first wave format.</summary>
    public static void MFInitMediaTypeFromWaveFormatEx(IMFMediaType mediaType, WaveFormat[] waveFormat, uint size)
    {
        var format = waveFormat[0];
        mediaType.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Audio);
        mediaType.Set(MediaTypeAttributeKeys.Subtype, FormatGuid((int)format.Encoding));
        mediaType.Set(MediaTypeAttributeKeys.AudioNumChannels, (uint)format.Channels);
        mediaType.Set(MediaTypeAttributeKeys.AudioSamplesPerSecond, (uint)format.SampleRate);
        mediaType.Set(MediaTypeAttributeKeys.AudioBitsPerSample, (uint)format.BitsPerSample);
        mediaType.Set(MediaTypeAttributeKeys.AudioAvgBytesPerSecond, (uint)format.AverageBytesPerSecond);
    }

    /// <summary>
    /// Row length in bytes of an RGB bitmap format, given by its D3DFORMAT code; negative, since such
    /// bitmaps are stored bottom-up, and padded to whole 32-bit words.
    /// </summary>
    public static int MFGetStrideForBitmapInfoHeader(int format, int width)
    {
        int bytesPerPixel = format switch
        {
            20 => 3,           // R8G8B8
            21 or 22 => 4,     // A8R8G8B8, X8R8G8B8
            23 or 24 or 25 => 2, // R5G6B5, X1R5G5B5, A1R5G5B5
            _ => throw new NotSupportedException($"Bitmap format {format} is not supported.")
        };
        return -((width * bytesPerPixel + 3) & ~3);
    }

    /// <summary>Media subtype GUID for a format code or FOURCC: the code, then 0000-0010-8000-00AA00389B71.</summary>
    internal static Guid FormatGuid(int code) => new(code, 0x0000, 0x0010, 0x80, 0x00, 0x00, 0xAA, 0x00, 0x38, 0x9B, 0x71);

    internal static Guid FourCC(string code) => FormatGuid(BitConverter.ToInt32(Encoding.ASCII.GetBytes(code)));

    /// <summary>A distinct key per name; the stand-in's keys need identity only.</summary>
    internal static Guid Key([CallerMemberName] string name = "") => new(MD5.HashData(Encoding.UTF8.GetBytes(name)));
}

/// <summary>Keeps the values that are set on it and gives them back.</summary>
public class IMFAttributes : IDisposable
{
    private static readonly Guid SourceTypeKey = MediaFactory.Key();
    private readonly Dictionary<Guid, object> _values = new();

    public Guid SourceType
    {
        get => GetGUID(SourceTypeKey);
        set => Set(SourceTypeKey, value);
    }

    public string FriendlyName => throw IMFActivate.NoDevice();
    public string SymbolicLink => throw IMFActivate.NoDevice();
    public string AudioEndPointID => throw IMFActivate.NoDevice();

    public void Set<T>(Guid key, T value) where T : notnull => _values[key] = value;

    public Guid GetGUID(Guid key) => (Guid)Get(key);

    public uint GetUInt32(Guid key) => (uint)Get(key);

    internal object Get(Guid key)
        => _values.TryGetValue(key, out var value) ? value : throw new KeyNotFoundException($"Attribute {key} is not set.");

    public void Dispose()
    {
    }
}

public sealed class IMFMediaType : IMFAttributes
{
}

/// <summary>A capture device's activation object; none exist on this machine.</summary>
public sealed class IMFActivate : IMFAttributes
{
    private IMFActivate()
    {
    }

    public T QueryInterface<T>() where T : IMFAttributes => (T)(IMFAttributes)this;

    public T ActivateObject<T>() => throw NoDevice();

    internal static NotSupportedException NoDevice() => new("No capture devices exist without Windows Media Foundation.");
}

/// <summary>The activation objects of the enumerated capture devices.</summary>
public sealed class ActivateCollection : IEnumerable<IMFActivate>, IDisposable
{
    private readonly List<IMFActivate> _items = new();

    public IEnumerator<IMFActivate> GetEnumerator() => _items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public void Dispose()
    {
    }
}

public sealed class IMFMediaSource : IDisposable
{
    private IMFMediaSource()
    {
    }

    public void Shutdown() => throw IMFActivate.NoDevice();

    public void Dispose()
    {
    }
}

public sealed class IMFSourceReader : IDisposable
{
    private IMFSourceReader()
    {
    }

    public IMFMediaType GetCurrentMediaType(SourceReaderIndex streamIndex) => throw IMFActivate.NoDevice();

    public IMFMediaType GetNativeMediaType(SourceReaderIndex streamIndex, int mediaTypeIndex) => throw IMFActivate.NoDevice();

    public void SetCurrentMediaType(SourceReaderIndex streamIndex, IMFMediaType mediaType) => throw IMFActivate.NoDevice();

    public IMFSample? ReadSample(SourceReaderIndex streamIndex, int controlFlags, out int actualStreamIndex,
        out SourceReaderFlag streamFlags, out long timestamp) => throw IMFActivate.NoDevice();

    public void Dispose()
    {
    }
}

/// <summary>A block of unmanaged memory with a maximum and a current length.</summary>
public sealed class IMFMediaBuffer : IDisposable
{
    private readonly int _maxLength;
    private IntPtr _memory;
    private int _currentLength;

    internal IMFMediaBuffer(int maxLength)
    {
        _maxLength = maxLength;
        _memory = Marshal.AllocHGlobal(Math.Max(1, maxLength));
    }

    public int CurrentLength
    {
        get => _currentLength;
        set => _currentLength = value >= 0 && value <= _maxLength ? value : throw new ArgumentOutOfRangeException(nameof(value));
    }

    public void Lock(out IntPtr buffer, out int maxLength, out int currentLength)
    {
        buffer = _memory;
        maxLength = _maxLength;
        currentLength = _currentLength;
    }

    public void Unlock()
    {
    }

    internal byte[] ToArray()
    {
        var bytes = new byte[_currentLength];
        Marshal.Copy(_memory, bytes, 0, _currentLength);
        return bytes;
    }

    public void Dispose()
    {
        Marshal.FreeHGlobal(_memory);
        _memory = IntPtr.Zero;
    }
}

/// <summary>A timed sample made of buffers, in the order they were added.</summary>
public sealed class IMFSample : IDisposable
{
    internal List<IMFMediaBuffer> Buffers { get; } = new();

    public long SampleTime { get; set; }
    public long SampleDuration { get; set; }

    public void AddBuffer(IMFMediaBuffer buffer) => Buffers.Add(buffer);

    public IMFMediaBuffer ConvertToContiguousBuffer()
    {
        var bytes = Buffers.SelectMany(b => b.ToArray()).ToArray();
        var buffer = new IMFMediaBuffer(bytes.Length);
        buffer.Lock(out var memory, out _, out _);
        Marshal.Copy(bytes, 0, memory, bytes.Length);
        buffer.CurrentLength = bytes.Length;
        return buffer;
    }

    public void Dispose()
    {
    }
}

/// <summary>Creates the output file and writes each sample's bytes into it in order.</summary>
public sealed class IMFSinkWriter : IDisposable
{
    private int _streamCount;
    private FileStream? _output;
    private bool _writing;

    internal IMFSinkWriter(string outputPath)
    {
        _output = new FileStream(outputPath, FileMode.Create, FileAccess.Write);
    }

    public int AddStream(IMFMediaType targetMediaType) => _streamCount++;

    public void SetInputMediaType(int streamIndex, IMFMediaType inputMediaType, IMFAttributes? encodingParameters)
    {
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual((uint)streamIndex, (uint)_streamCount, nameof(streamIndex));
    }

    public void BeginWriting() => _writing = true;

    public void WriteSample(int streamIndex, IMFSample sample)
    {
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual((uint)streamIndex, (uint)_streamCount, nameof(streamIndex));
        if (!_writing || _output is null)
            throw new InvalidOperationException("BeginWriting must come before WriteSample, and Finalize after it.");
        foreach (var buffer in sample.Buffers)
            _output.Write(buffer.ToArray());
    }

#pragma warning disable CS0465 // the method is named as its callers call it
    public void Finalize() => Dispose();
#pragma warning restore CS0465

    public void Dispose()
    {
        _output?.Dispose();
        _output = null;
    }
}

public static class MediaTypeGuids
{
    public static readonly Guid Video = MediaFactory.FourCC("vids");
    public static readonly Guid Audio = MediaFactory.FourCC("auds");
}

public static class VideoFormatGuids
{
    public static readonly Guid H264 = MediaFactory.FourCC("H264");
    public static readonly Guid Mjpg = MediaFactory.FourCC("MJPG");
    public static readonly Guid Rgb24 = MediaFactory.FormatGuid(20);
    public static readonly Guid Rgb32 = MediaFactory.FormatGuid(22);
}

public static class AudioFormatGuids
{
    public static readonly Guid Pcm = MediaFactory.FormatGuid(1);
    public static readonly Guid Aac = MediaFactory.FormatGuid(0x1610);
}

public static class MediaTypeAttributeKeys
{
    public static readonly Guid MajorType = MediaFactory.Key();
    public static readonly Guid Subtype = MediaFactory.Key();
    public static readonly Guid AvgBitrate = MediaFactory.Key();
    public static readonly Guid Mpeg2Profile = MediaFactory.Key();
    public static readonly Guid InterlaceMode = MediaFactory.Key();
    public static readonly Guid FrameSize = MediaFactory.Key();
    public static readonly Guid FrameRate = MediaFactory.Key();
    public static readonly Guid PixelAspectRatio = MediaFactory.Key();
    public static readonly Guid DefaultStride = MediaFactory.Key();
    public static readonly Guid AudioNumChannels = MediaFactory.Key();
    public static readonly Guid AudioSamplesPerSecond = MediaFactory.Key();
    public static readonly Guid AudioAvgBytesPerSecond = MediaFactory.Key();
    public static readonly Guid AudioBitsPerSample = MediaFactory.Key();
    public static readonly Guid AacPayloadType = MediaFactory.Key();
}

public static class SinkWriterAttributeKeys
{
    public static readonly Guid DisableThrottling = MediaFactory.Key();
    public static readonly Guid ReadwriteEnableHardwareTransforms = MediaFactory.Key();
}

public static class SourceReaderAttributeKeys
{
    public static readonly Guid EnableVideoProcessing = MediaFactory.Key();
}

public static class CaptureDeviceAttributeKeys
{
    public static readonly Guid SourceTypeVidcap = MediaFactory.Key();
    public static readonly Guid SourceTypeAudcap = MediaFactory.Key();
}

public enum VideoInterlaceMode
{
    Progressive = 2,
}

public enum SourceReaderIndex
{
    FirstVideoStream = unchecked((int)0xFFFFFFFC),
    FirstAudioStream = unchecked((int)0xFFFFFFFD),
}

[Flags]
public enum SourceReaderFlag
{
    EndOfStream = 0x2,
}
