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
}
