using CaptureStudio.Models;
using CaptureStudio.Services;
using Xunit;

namespace CaptureStudio.Tests;

public class ProjectStoreTests
{
    [Fact]
    public void CreatedProjectIsListedWithItsNameAndFolder()
    {
        var parent = TestEnvironment.NewFolder();

        var created = ProjectStore.CreateProject(parent, "Kundenschulung");

        var listed = Assert.Single(ProjectStore.ListProjects(), p => p.FolderPath == created.FolderPath);
        Assert.Equal("Kundenschulung", listed.Name);
        Assert.Equal(Path.Combine(parent, "Kundenschulung"), listed.FolderPath);
    }

    [Fact]
    public void CreatingAProjectAgainWithTheParentInOtherCasingListsItOnce()
    {
        var parent = Path.Combine(TestEnvironment.NewFolder(), "Videos");
        var folder = ProjectStore.CreateProject(parent, "Demo").FolderPath;

        ProjectStore.CreateProject(parent.Replace("Videos", "VIDEOS"), "Demo");

        Assert.Single(ProjectStore.ListProjects(), p => string.Equals(p.FolderPath, folder, StringComparison.OrdinalIgnoreCase));
    }

    [Fact]
    public void RecordingOfMoreThanAnHourShowsItsWholeMinutes()
    {
        var recording = new RecordingEntry
        {
            Id = "r",
            RecordedAtUtc = DateTime.UtcNow,
            Duration = new TimeSpan(1, 5, 30),
            HasSpeakerVideo = false,
            FolderPath = "",
            ScreenVideoPath = "",
        };

        Assert.EndsWith(" · 65:30", recording.ToString());
    }
}
