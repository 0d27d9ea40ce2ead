/*
 * Reads and writes AppSettings as a JSON file in the user's roaming application data folder. Every
 * failure is absorbed, so Load falls back to defaults and Save quietly does nothing.
 */
using System.IO;
using System.Text.Json;

namespace CaptureStudio.Services;

public static class AppSettingsStore
{
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "CaptureStudio", "settings.json");

    public static AppSettings Load()
    {
        try
        {
            if (!File.Exists(FilePath))
                return new AppSettings();
            // A file holding the JSON literal null deserializes to null, hence the fallback to
            // defaults.
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings();
        }
        catch
        {
            return new AppSettings();
        }
    }

    public static void Save(AppSettings settings)
    {
        try
        {
            var path = FilePath;
            // The folder is created first so the first save on a machine succeeds.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch
        {
        }
    }
}
