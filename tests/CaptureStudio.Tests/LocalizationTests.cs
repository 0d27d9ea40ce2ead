using System.Text.RegularExpressions;
using CaptureStudio.Localization;
using Xunit;

namespace CaptureStudio.Tests;

public class LocalizationTests
{
    [Fact]
    public void SetLanguageSwitchesTheTextsOfLocS()
    {
        LocalizationService.Instance.SetLanguage("de");
        Assert.Equal("Aufnahme verworfen.", Loc.S("MVM_VideoRecordingDiscardedStatus"));

        LocalizationService.Instance.SetLanguage("en");
        Assert.Equal("Recording discarded.", Loc.S("MVM_VideoRecordingDiscardedStatus"));
    }

    [Theory]
    [InlineData("de")]
    [InlineData("en")]
    public void EveryKeyThatTheProgramUsesResolves(string language)
    {
        var src = Path.Combine(RepositoryRoot(), "src");
        var keys = Directory.EnumerateFiles(src, "*", SearchOption.AllDirectories)
            .Where(f => f.EndsWith(".cs") || f.EndsWith(".xaml"))
            .SelectMany(f => Regex.Matches(File.ReadAllText(f), @"Loc\.S\(""(\w+)""\)|\{loc:Loc (\w+)\}"))
            .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value)
            .Distinct()
            .ToList();
        Assert.NotEmpty(keys);

        LocalizationService.Instance.SetLanguage(language);

        // A key that has no text comes back as itself.
        var missing = keys.Where(k => Loc.S(k) == k).ToList();
        Assert.Empty(missing);
    }

    private static string RepositoryRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "src", "CaptureStudio.csproj")))
            dir = dir.Parent ?? throw new DirectoryNotFoundException("The repository's src folder was not found.");
        return dir.FullName;
    }
}
