using CaptureStudio.Services.Video;
using Xunit;

namespace CaptureStudio.Tests;

public class MediaFoundationEncoderTests
{
    [Fact]
    public void AudioCannotBeConfiguredBeforeTheVideoStream()
    {
        using var encoder = new MediaFoundationEncoder();

        Assert.Throws<InvalidOperationException>(() => encoder.ConfigureAudio(1, 48_000, 16, 96_000));
    }
}
