/*
 * Keeps a trial clock in a hidden JSON file under local application data. The file holds the
 * first-run time and the latest UTC time seen so far, both as tick strings, signed with
 * HMAC-SHA256. The constructor verifies the file and starts fresh at the current time if that
 * fails. Otherwise it lifts the stored mark to the current time when later, then writes both back.
 * Remaining days come from that mark, and restriction applies only without a valid license.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CaptureStudio.Services;

/// <summary>
/// 14-tägige Testphase ab dem ersten Programmstart – danach ist die App ohne gültige Lizenz
/// (<see cref="LicenseService"/>) eingeschränkt.
/// <para>
/// Gegen triviales Zurückdrehen der Uhr wird der höchste bislang beobachtete Zeitpunkt (High-Water-Mark) mitgeführt
/// und die Datei (%LocalAppData%\CaptureStudio\trial.dat) per HMAC signiert. Das ist kein vollwertiger Kopierschutz.
/// </para>
/// </summary>
public sealed class TrialService
{
    public const int TrialDays = 14;

    // Erschwert nur das triviale Nachbearbeiten der Trial-Datei (Zeitstempel zurueckdrehen etc.).
    private static readonly byte[] HmacKey = Encoding.UTF8.GetBytes("TRIAL_HMAC_KEY_PLACEHOLDER");

    public DateTime FirstRunUtc { get; }
    public DateTime HighWaterMarkUtc { get; }
    public LicenseService License { get; } = new();

    public TrialService()
    {
        // Null when the file is absent, not valid JSON, has missing or unparsable fields, holds
        // out-of-range ticks, or its signature does not match; each of these starts a new trial
        // below.
        var file = TryReadFile();
        var now = DateTime.UtcNow;

        if (file is null)
        {
            FirstRunUtc = now;
            HighWaterMarkUtc = now;
        }
        else
        {
            FirstRunUtc = file.Value.FirstRunUtc;
            // Max stops a clock set back from lowering the mark: a stored mark on day 10 and a
            // clock on day 3 leave the mark at day 10.
            HighWaterMarkUtc = Max(file.Value.HighWaterMarkUtc, now);
        }

        // Written on every construction, so the raised mark survives to the next start and a first
        // run creates the file.
        WriteFile(FirstRunUtc, HighWaterMarkUtc);
    }

    private static DateTime Max(DateTime a, DateTime b) => a > b ? a : b;

    public bool HasValidLicense => License.IsLicensed;

    /// <summary>
    /// Only the file changes; an existing instance keeps its read-only values, so the reset shows
    /// in instances created afterwards.
    /// </summary>
    public static void ResetTrialPeriod()
    {
        var now = DateTime.UtcNow;
        WriteFile(now, now);
    }

    /// <summary>Vergangene Tage seit Beginn der Testphase, basierend auf dem späteren von Uhr und High-Water-Mark.</summary>
    public int DaysElapsed => Math.Max(0, (int)(HighWaterMarkUtc - FirstRunUtc).TotalDays);

    /// <summary>
    /// Elapsed days are truncated: 13.9 days gives 13 elapsed and 1 remaining, while 15.2 days
    /// gives 15 elapsed and max(0, -1) = 0.
    /// </summary>
    public int DaysRemaining => Math.Max(0, TrialDays - DaysElapsed);

    public bool IsRestricted => !HasValidLicense && DaysRemaining <= 0;

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CaptureStudio", "trial.dat");

    private static (DateTime FirstRunUtc, DateTime HighWaterMarkUtc)? TryReadFile()
    {
        try
        {
            if (!File.Exists(FilePath))
                return null;

            var data = JsonSerializer.Deserialize<TrialFileData>(File.ReadAllText(FilePath));
            if (data is null)
                return null;

            return ParseAndVerify(data.FirstRunUtcTicks, data.HighWaterMarkUtcTicks, data.Hmac);
        }
        catch
        {
            return null;
        }
    }

    private static void WriteFile(DateTime firstRunUtc, DateTime highWaterMarkUtc)
    {
        try
        {
            var path = FilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);

            // File.WriteAllText cannot overwrite a hidden file, so the attribute is cleared first
            // and set again after writing.
            if (File.Exists(path))
                File.SetAttributes(path, FileAttributes.Normal);

            var data = new TrialFileData
            {
                FirstRunUtcTicks = firstRunUtc.Ticks.ToString(),
                HighWaterMarkUtcTicks = highWaterMarkUtc.Ticks.ToString(),
                Hmac = ComputeHmac(firstRunUtc, highWaterMarkUtc)
            };

            File.WriteAllText(path, JsonSerializer.Serialize(data));
            File.SetAttributes(path, FileAttributes.Hidden);
        }
        catch
        {
            // Trial-Datei nicht beschreibbar: Beim naechsten Start frische Testphase, kein Crash.
        }
    }

    private static (DateTime FirstRunUtc, DateTime HighWaterMarkUtc)? ParseAndVerify(object? firstRunRaw, object? highWaterMarkRaw, object? hmacRaw)
    {
        if (firstRunRaw is not string firstRunStr || highWaterMarkRaw is not string highWaterMarkStr || hmacRaw is not string hmacStr)
            return null;

        if (!long.TryParse(firstRunStr, out var firstRunTicks) || !long.TryParse(highWaterMarkStr, out var highWaterMarkTicks))
            return null;

        DateTime firstRun, highWaterMark;
        // Ticks below zero or above DateTime.MaxValue make the constructor throw, which counts as
        // an invalid file.
        try
        {
            firstRun = new DateTime(firstRunTicks, DateTimeKind.Utc);
            highWaterMark = new DateTime(highWaterMarkTicks, DateTimeKind.Utc);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }

        // Convert.ToHexString yields upper-case hex, so the stored signature must match in exactly
        // that case.
        return ComputeHmac(firstRun, highWaterMark) == hmacStr ? (firstRun, highWaterMark) : null;
    }

    private static string ComputeHmac(DateTime firstRunUtc, DateTime highWaterMarkUtc)
    {
        // Raw tick values joined by a bar, so signing and verifying see the same text whatever the
        // culture or date format.
        var payload = Encoding.UTF8.GetBytes($"{firstRunUtc.Ticks}|{highWaterMarkUtc.Ticks}");
        using var hmac = new HMACSHA256(HmacKey);
        return Convert.ToHexString(hmac.ComputeHash(payload));
    }

    private sealed class TrialFileData
    {
        public string? FirstRunUtcTicks { get; set; }
        public string? HighWaterMarkUtcTicks { get; set; }
        public string? Hmac { get; set; }
    }
}
