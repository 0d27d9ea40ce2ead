/*
 * Loads optional server and web link settings from licenseserver.json beside the application
 * binaries, matching property names regardless of case. A missing, unreadable or malformed file
 * yields an instance whose three URLs are all null.
 */
using System.IO;
using System.Text.Json;

namespace CaptureStudio.Services;

public sealed class LicenseServerConfig
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    public string? LicenseServerUrl { get; set; }
    public string? BuyUrl { get; set; }
    public string? PortalUrl { get; set; }

    private static string FilePath => Path.Combine(AppContext.BaseDirectory, "licenseserver.json");

    public static LicenseServerConfig Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<LicenseServerConfig>(File.ReadAllText(FilePath), JsonOptions) ?? new();
        }
        catch
        {
        }

        return new LicenseServerConfig();
    }
}
