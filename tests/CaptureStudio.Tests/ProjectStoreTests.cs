using System.Text.Json;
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
    public void SavedRecordingsAreListedNewestFirstWithTheirVideosAndPage()
    {
        var project = ProjectStore.CreateProject(TestEnvironment.NewFolder(), "Aufnahmen");
        var (screen, speaker) = TempVideos();

        var withSpeaker = ProjectStore.SaveRecording(project.FolderPath, screen, speaker, TimeSpan.FromSeconds(90));
        var screenOnly = ProjectStore.SaveRecording(project.FolderPath, screen, null, TimeSpan.FromSeconds(30));
        var listed = ProjectStore.ListRecordings(project.FolderPath);

        Assert.Equal(new[] { screenOnly.Id, withSpeaker.Id }, listed.Select(r => r.Id));
        Assert.Equal((true, Path.Combine(withSpeaker.FolderPath, "speaker.mp4")), (listed[1].HasSpeakerVideo, listed[1].SpeakerVideoPath));
        Assert.Equal((false, null), (listed[0].HasSpeakerVideo, listed[0].SpeakerVideoPath));
        Assert.Equal(TimeSpan.FromSeconds(90), listed[1].Duration);
        Assert.Equal("speaker", File.ReadAllText(listed[1].SpeakerVideoPath!));
        Assert.All(listed, r =>
        {
            Assert.Equal(Path.Combine(r.FolderPath, "screen.mp4"), r.ScreenVideoPath);
            Assert.Equal("screen", File.ReadAllText(r.ScreenVideoPath));
            Assert.True(File.Exists(Path.Combine(r.FolderPath, "combined.html")));
        });
    }

    [Fact]
    public void ExportCopiesTheVideosAndWritesThePage()
    {
        var project = ProjectStore.CreateProject(TestEnvironment.NewFolder(), "Export");
        var (screen, speaker) = TempVideos();
        var recording = ProjectStore.SaveRecording(project.FolderPath, screen, speaker, TimeSpan.FromSeconds(5));
        var target = Path.Combine(TestEnvironment.NewFolder(), "Ziel");

        ProjectStore.ExportRecording(recording, target);

        Assert.Equal("screen", File.ReadAllText(Path.Combine(target, "screen.mp4")));
        Assert.Equal("speaker", File.ReadAllText(Path.Combine(target, "speaker.mp4")));
        Assert.Contains("src=\"speaker.mp4\"", File.ReadAllText(Path.Combine(target, "combined.html")));
    }

    [Fact]
    public void DeleteRecordingRemovesOnlyThatRecording()
    {
        var project = ProjectStore.CreateProject(TestEnvironment.NewFolder(), "Löschen");
        var (screen, _) = TempVideos();
        var deleted = ProjectStore.SaveRecording(project.FolderPath, screen, null, TimeSpan.FromSeconds(1));
        var kept = ProjectStore.SaveRecording(project.FolderPath, screen, null, TimeSpan.FromSeconds(2));

        ProjectStore.DeleteRecording(deleted.FolderPath);

        Assert.False(Directory.Exists(deleted.FolderPath));
        Assert.Equal(new[] { kept.Id }, ProjectStore.ListRecordings(project.FolderPath).Select(r => r.Id));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void RemovedProjectLeavesTheListAndKeepsItsFolderUnlessFilesAreDeleted(bool deleteFiles)
    {
        var project = ProjectStore.CreateProject(TestEnvironment.NewFolder(), "Entfernen");

        ProjectStore.RemoveProject(project.FolderPath, deleteFiles);

        Assert.DoesNotContain(ProjectStore.ListProjects(), p => p.FolderPath == project.FolderPath);
        Assert.Equal(!deleteFiles, Directory.Exists(project.FolderPath));
    }

    [Fact]
    public void ProjectWhoseManifestIsGoneIsDroppedFromTheRegistry()
    {
        var project = ProjectStore.CreateProject(TestEnvironment.NewFolder(), "Verwaist");
        var manifest = Path.Combine(project.FolderPath, "project.json");
        var content = File.ReadAllText(manifest);
        File.Delete(manifest);

        Assert.DoesNotContain(ProjectStore.ListProjects(), p => p.FolderPath == project.FolderPath);

        // Dropped for good: the manifest coming back does not register the folder again.
        File.WriteAllText(manifest, content);
        Assert.DoesNotContain(ProjectStore.ListProjects(), p => p.FolderPath == project.FolderPath);
    }

    [Fact]
    public void ProjectWhoseManifestIsBrieflyLockedStaysRegistered()
    {
        var project = ProjectStore.CreateProject(TestEnvironment.NewFolder(), "Gesperrt");

        using (File.Open(Path.Combine(project.FolderPath, "project.json"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            Assert.DoesNotContain(ProjectStore.ListProjects(), p => p.FolderPath == project.FolderPath);

        Assert.Contains(ProjectStore.ListProjects(), p => p.FolderPath == project.FolderPath);
    }

    [Fact]
    public void UnreadableRegistryIsNeitherOverwrittenNorEmptiedByCreatingOrRemovingAProject()
    {
        var known = ProjectStore.CreateProject(TestEnvironment.NewFolder(), "Bekannt");
        var registry = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CaptureStudio", "projects.json");
        var content = File.ReadAllText(registry);
        var truncated = content[..^3];
        File.WriteAllText(registry, truncated);
        try
        {
            Assert.ThrowsAny<JsonException>(() => ProjectStore.CreateProject(TestEnvironment.NewFolder(), "Neu"));
            Assert.ThrowsAny<JsonException>(() => ProjectStore.RemoveProject(known.FolderPath, deleteFiles: true));
            Assert.Equal(truncated, File.ReadAllText(registry));
            Assert.True(Directory.Exists(known.FolderPath));
        }
        finally
        {
            File.WriteAllText(registry, content);
        }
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

    /// <summary>Temporary files that stand in for a recorded screen and speaker video.</summary>
    private static (string Screen, string Speaker) TempVideos()
    {
        var folder = TestEnvironment.NewFolder();
        var screen = Path.Combine(folder, "screen.mp4");
        var speaker = Path.Combine(folder, "speaker.mp4");
        File.WriteAllText(screen, "screen");
        File.WriteAllText(speaker, "speaker");
        return (screen, speaker);
    }
}
