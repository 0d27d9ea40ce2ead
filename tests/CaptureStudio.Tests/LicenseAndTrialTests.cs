using System.Text.Json.Nodes;
using CaptureStudio.LicenseServer;
using CaptureStudio.Services;
using Xunit;

namespace CaptureStudio.Tests;

/// <summary>
/// Runs the licence checks through TrialService and its LicenseService, as MainWindow joins them;
/// licenseserver.json in the test output points them at 127.0.0.1:47613.
/// </summary>
public class LicenseAndTrialTests
{
    private const int StandInPort = 47613;
    private const string Key = "ABCDE-FGHIJ-KLMNO-PQRST-UVWXY";

    private static string TrialFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CaptureStudio", "trial.dat");

    [Fact]
    public async Task ActivationRefusedByTheServerLeavesTheProgramUnlicensed()
    {
        using var server = new LicenseServerStub(StandInPort);
        var trial = new TrialService();

        var result = await trial.License.ActivateAsync(Key);

        Assert.False(result.Success);
        Assert.StartsWith("Der Lizenzschlüssel wurde nicht angenommen", result.ErrorMessage);
        Assert.False(trial.License.IsLicensed);
        Assert.False(trial.HasValidLicense);
        Assert.Null(trial.License.CurrentCode);
    }

    [Fact]
    public async Task RevalidationAndDeactivationWithoutAStoredCodeCallNoServer()
    {
        // Nothing listens, so a call to the server would fail as not reachable instead.
        var license = new TrialService().License;

        var revalidated = await license.RevalidateAsync();
        var deactivated = await license.DeactivateAsync();

        const string noCode = "Kein Zugangscode/Lizenzschlüssel für diesen Arbeitsplatz hinterlegt.";
        Assert.Equal((false, noCode), (revalidated.Success, revalidated.ErrorMessage));
        Assert.Equal((false, noCode), (deactivated.Success, deactivated.ErrorMessage));
    }

    [Fact]
    public async Task ActivationWithNoServerListeningReportsItUnreachable()
    {
        var result = await new TrialService().License.ActivateAsync(Key);

        Assert.False(result.Success);
        Assert.Contains("nicht erreichbar", result.ErrorMessage);
    }

    [Fact]
    public void FirstStartGivesTheFullTrialWithoutRestriction()
    {
        File.Delete(TrialFile);

        var trial = new TrialService();

        Assert.Equal(TrialService.TrialDays, trial.DaysRemaining);
        Assert.False(trial.IsRestricted);
    }

    [Fact]
    public void TrialFileWhoseTicksWereChangedStartsAFreshTrial()
    {
        var firstRun = new TrialService().FirstRunUtc;
        var file = JsonNode.Parse(File.ReadAllText(TrialFile))!;
        file["FirstRunUtcTicks"] = DateTime.UtcNow.AddDays(-30).Ticks.ToString();
        File.WriteAllText(TrialFile, file.ToJsonString());

        var trial = new TrialService();

        Assert.True(trial.FirstRunUtc > firstRun);
        Assert.Equal(TrialService.TrialDays, trial.DaysRemaining);
    }

    [Fact]
    public void ResetTrialPeriodStartsTheWindowAnew()
    {
        var firstRun = new TrialService().FirstRunUtc;
        Thread.Sleep(20);

        TrialService.ResetTrialPeriod();

        Assert.True(new TrialService().FirstRunUtc > firstRun);
    }
}
