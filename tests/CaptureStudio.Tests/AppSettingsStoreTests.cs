using CaptureStudio.Models;
using CaptureStudio.Services;
using Xunit;

namespace CaptureStudio.Tests;

public class AppSettingsStoreTests
{
    private static string SettingsFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CaptureStudio", "settings.json");

    [Theory]
    [InlineData(null)]
    [InlineData("{ nicht json")]
    public void MissingOrCorruptFileGivesTheDefaults(string? content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
        File.Delete(SettingsFile);
        if (content is not null)
            File.WriteAllText(SettingsFile, content);

        Assert.Equivalent(new AppSettings(), AppSettingsStore.Load());
    }

    [Fact]
    public void LoadReadsBackWhatSaveWrote()
    {
        var settings = new AppSettings
        {
            RecordSpeakerVideo = true,
            SelectedCameraDeviceId = "camera-1",
            VideoQuality = VideoQuality.High,
            VideoFrameRate = 30,
            SpeakerVideoCorner = SpeakerVideoCorner.TopLeft,
            SpeakerVideoSize = SpeakerVideoSize.Small,
            Language = "en",
            ClickHighlightEnabled = true,
            ClickHighlightStyle = ClickHighlightStyle.Ripple,
        };

        AppSettingsStore.Save(settings);

        Assert.Equivalent(settings, AppSettingsStore.Load());
    }
}
