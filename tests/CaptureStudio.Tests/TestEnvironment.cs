using System.Runtime.CompilerServices;
using Xunit;

// The tests share the settings, project list, trial and licence files of one temporary user.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CaptureStudio.Tests;

/// <summary>
/// Points the user folders at a temporary folder before any test runs, so no test touches the real
/// ones.
/// </summary>
internal static class TestEnvironment
{
    private static readonly string Root = Path.Combine(Path.GetTempPath(), "CaptureStudio.Tests", Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Initialize()
    {
        // The folders must exist, as a user's do: a missing one is given as an empty path.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Root, "config")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Root, "data")).FullName);
    }

    /// <summary>A new empty folder under the temporary root.</summary>
    public static string NewFolder()
    {
        var folder = Path.Combine(Root, "work", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }
}
