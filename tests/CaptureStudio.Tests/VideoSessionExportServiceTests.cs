using CaptureStudio.Models;
using CaptureStudio.Services;
using Xunit;

namespace CaptureStudio.Tests;

public class VideoSessionExportServiceTests
{
    private const string Pip = "id=\"pip\"";
    private const string TopLeftCss = "top:24px; left:24px;";
    private const string LargeWidth = "width:380px";

    [Fact]
    public void PageWithASpeakerVideoHoldsThePipInTheChosenCornerAndSize()
    {
        var html = VideoSessionExportService.BuildCombinedHtml("screen.mp4", "speaker.mp4", SpeakerVideoCorner.TopLeft, SpeakerVideoSize.Large);

        Assert.Contains(Pip, html);
        Assert.Contains(TopLeftCss, html);
        Assert.Contains(LargeWidth, html);
        Assert.Contains("src=\"speaker.mp4\"", html);
    }

    [Fact]
    public void PageWithoutASpeakerVideoHoldsNoPipPlayer()
    {
        var html = VideoSessionExportService.BuildCombinedHtml("screen.mp4", null, SpeakerVideoCorner.TopLeft, SpeakerVideoSize.Large);

        Assert.Contains("src=\"screen.mp4\"", html);
        Assert.DoesNotContain(Pip, html);
        Assert.DoesNotContain("id=\"speaker\"", html);
        Assert.DoesNotContain("id=\"showBtn\"", html);
        Assert.DoesNotContain("getElementById('speaker')", html);
    }

    [Fact]
    public void FileNamesAreHtmlEncoded()
    {
        var html = VideoSessionExportService.BuildCombinedHtml("a&b <1>.mp4", "\"x\".mp4", SpeakerVideoCorner.BottomRight, SpeakerVideoSize.Medium);

        Assert.Contains("src=\"a&amp;b &lt;1&gt;.mp4\"", html);
        Assert.Contains("src=\"&quot;x&quot;.mp4\"", html);
    }
}
