using System.IO;
using System.Linq;
using System.Text.Json;
using CaptureStudio.Models;

namespace CaptureStudio.Services;

/// <summary>
/// Verwaltet die vom Nutzer frei gewaehlbaren Projektverzeichnisse – Projekte koennen ueberall liegen.
/// <para>
/// Bekannte Projekte werden geraeteweit in %AppData%\CaptureStudio\projects.json gemerkt (fuer die Projekt-Auswahl
/// beim App-Start). Ein Projekt ist ein Ordner, der eine project.json (name + createdUtc) enthaelt; darunter liegen je
/// Aufnahme ein Ordner Recordings\&lt;yyyyMMdd-HHmmss-xxxxxxxx&gt;\recording.json sowie combined.html (die
/// kombinierte Ansicht, die im Standardbrowser gestartet werden kann) plus die einzelnen Medien-Dateien
/// (screen.mp4, speaker.mp4).
/// </para>
/// </summary>
public static class ProjectStore
{
    private const string ProjectManifestFileName = "project.json";
    private const string RecordingManifestFileName = "recording.json";
    private const string RecordingsSubfolder = "Recordings";

    private static string RegistryPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CaptureStudio", "projects.json");

    /// <summary>Alle bekannten Projekte, deren Ordner noch existiert (tote Eintraege werden entfernt).</summary>
    public static List<ProjectInfo> ListProjects()
    {
        // Registry entries are full folder paths; an unreadable registry yields an empty list, so
        // nothing is pruned from it.
        var folders = LoadRegistry(emptyIfUnreadable: true);
        var result = new List<ProjectInfo>();
        var valid = new List<string>();
        foreach (var folder in folders)
        {
            var manifestPath = Path.Combine(folder, ProjectManifestFileName);
            if (!File.Exists(manifestPath))
                continue;

            try
            {
                var manifest = JsonSerializer.Deserialize<ProjectManifestData>(File.ReadAllText(manifestPath));
                if (manifest is null)
                    continue;

                result.Add(new ProjectInfo { Name = manifest.Name, FolderPath = folder });
                valid.Add(folder);
            }
            catch
            {
                // Defektes oder gesperrtes Manifest: Projekt wird ausgelassen, bleibt aber gemerkt.
                valid.Add(folder);
            }
        }

        // Rewrites only when something was dropped: a folder whose manifest is missing, not one
        // whose manifest is unreadable.
        if (valid.Count != folders.Count)
            SaveRegistry(valid); // tote Eintraege bereinigen

        return result.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public static ProjectInfo CreateProject(string parentFolder, string name)
    {
        // Two names that sanitize to the same text share one folder, and the second manifest
        // overwrites the first.
        var folder = Path.Combine(parentFolder, SanitizeFolderName(name));
        Directory.CreateDirectory(folder);
        Directory.CreateDirectory(Path.Combine(folder, RecordingsSubfolder));

        var manifest = new ProjectManifestData { Name = name, CreatedUtc = DateTime.UtcNow };
        File.WriteAllText(
            Path.Combine(folder, ProjectManifestFileName),
            JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }));

        var folders = LoadRegistry();
        // Compared ignoring case, as in RemoveProject, since Windows paths ignore case.
        if (!folders.Contains(folder, StringComparer.OrdinalIgnoreCase))
            folders.Add(folder);
        SaveRegistry(folders);

        return new ProjectInfo { Name = name, FolderPath = folder };
    }

    /// <summary>Entfernt ein Projekt aus der geraeteweiten Liste und – wenn <paramref name="deleteFiles"/> – auch sein Verzeichnis.</summary>
    public static void RemoveProject(string folderPath, bool deleteFiles)
    {
        var folders = LoadRegistry();
        // The registry entry is removed before the delete is tried, so a failed delete still
        // leaves the project unlisted.
        folders.RemoveAll(f => string.Equals(f, folderPath, StringComparison.OrdinalIgnoreCase));
        SaveRegistry(folders);

        if (!deleteFiles || !Directory.Exists(folderPath))
            return;

        try
        {
            Directory.Delete(folderPath, true);
        }
        catch
        {
            // Verzeichnis nicht loeschbar (z.B. Datei noch geoeffnet): Registry-Eintrag bleibt trotzdem entfernt.
        }
    }

    /// <summary>Alle gespeicherten Aufnahmen eines Projects, neueste zuerst.</summary>
    public static List<RecordingEntry> ListRecordings(string projectFolderPath)
    {
        var recordingsDir = Path.Combine(projectFolderPath, RecordingsSubfolder);
        var result = new List<RecordingEntry>();
        if (!Directory.Exists(recordingsDir))
            return result;

        foreach (var dir in Directory.GetDirectories(recordingsDir))
        {
            var manifestPath = Path.Combine(dir, RecordingManifestFileName);
            var screenPath = Path.Combine(dir, "screen.mp4");
            // A recording without screen.mp4 is skipped even when its manifest is intact.
            if (!File.Exists(manifestPath) || !File.Exists(screenPath))
                continue;

            try
            {
                var manifest = JsonSerializer.Deserialize<RecordingManifestData>(File.ReadAllText(manifestPath));
                if (manifest is null)
                    continue;

                var speakerPath = Path.Combine(dir, "speaker.mp4");
                result.Add(new RecordingEntry
                {
                    Id = manifest.Id,
                    RecordedAtUtc = manifest.RecordedAtUtc,
                    Duration = TimeSpan.FromSeconds(manifest.DurationSeconds),
                    HasSpeakerVideo = manifest.HasSpeakerVideo,
                    FolderPath = dir,
                    ScreenVideoPath = screenPath,
                    SpeakerVideoPath = manifest.HasSpeakerVideo && File.Exists(speakerPath) ? speakerPath : null
                });
            }
            catch
            {
                // Beschaedigte/fremde Aufnahme-Ordner einfach ueberspringen.
            }
        }

        return result.OrderByDescending(r => r.RecordedAtUtc).ToList();
    }

    /// <summary>Kopiert die im temporaeren Arbeitsordner entstandenen Videos in einen neuen Aufnahme-Ordner,
    /// schreibt die kombinierte HTML-Ansicht (<see cref="VideoSessionExportService"/>) daneben und legt die
    /// Metadaten ab.</summary>
    public static RecordingEntry SaveRecording(string projectFolderPath, string tempScreenPath, string? tempSpeakerPath, TimeSpan duration)
    {
        // Example: "20240101-120000-" is 16 characters, so the cut to 24 keeps the first 8 hex
        // digits of the GUID. Ids then sort by time as text.
        var id = $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}"[..24]; // eindeutig + zeitlich sortierbar; 8 Hex statt voller GUID haelt den Pfad unter MAX_PATH (260).
        var recordingDir = Path.Combine(projectFolderPath, RecordingsSubfolder, id);
        Directory.CreateDirectory(recordingDir);

        var screenPath = Path.Combine(recordingDir, "screen.mp4");
        // All files are copied before any manifest is written; a crash in between leaves a folder
        // that ListRecordings skips.
        File.Copy(tempScreenPath, screenPath, overwrite: true);

        string? speakerPath = null;
        if (!string.IsNullOrEmpty(tempSpeakerPath) && File.Exists(tempSpeakerPath))
        {
            speakerPath = Path.Combine(recordingDir, "speaker.mp4");
            File.Copy(tempSpeakerPath, speakerPath, overwrite: true);
        }

        // The page uses the current corner and size settings, not the ones in force when the
        // recording was made.
        var settings = AppSettingsStore.Load();
        VideoSessionExportService.WriteCombinedHtml(recordingDir,
            screenVideoFileName: "screen.mp4",
            speakerVideoFileName: speakerPath is null ? null : "speaker.mp4",
            settings.SpeakerVideoCorner,
            settings.SpeakerVideoSize);

        // This time is taken after the copies, so it marks when saving ended, not when recording
        // started.
        var recordedAtUtc = DateTime.UtcNow;
        var manifest = new RecordingManifestData
        {
            Id = id,
            RecordedAtUtc = recordedAtUtc,
            DurationSeconds = duration.TotalSeconds,
            HasSpeakerVideo = speakerPath is not null
        };
        File.WriteAllText(
            Path.Combine(recordingDir, RecordingManifestFileName),
            JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }));

        return new RecordingEntry
        {
            Id = id,
            RecordedAtUtc = recordedAtUtc,
            Duration = duration,
            HasSpeakerVideo = speakerPath is not null,
            FolderPath = recordingDir,
            ScreenVideoPath = screenPath,
            SpeakerVideoPath = speakerPath
        };
    }

    /// <summary>Loescht eine einzelne Aufnahme samt ihrem Ordner dauerhaft.</summary>
    public static void DeleteRecording(string recordingFolderPath)
    {
        try
        {
            Directory.Delete(recordingFolderPath, true);
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>Kopiert Videos inkl. passender HTML-Datei an ein vom Nutzer gewaehltes Zielverzeichnis.</summary>
    public static void ExportRecording(RecordingEntry recording, string targetDir)
    {
        Directory.CreateDirectory(targetDir);
        File.Copy(recording.ScreenVideoPath, Path.Combine(targetDir, "screen.mp4"), overwrite: true);
        if (recording.SpeakerVideoPath is not null)
            File.Copy(recording.SpeakerVideoPath, Path.Combine(targetDir, "speaker.mp4"), overwrite: true);

        var settings = AppSettingsStore.Load();
        // The page is rebuilt with current settings rather than copied, so an export can look
        // different from the saved one.
        VideoSessionExportService.WriteCombinedHtml(targetDir,
            screenVideoFileName: "screen.mp4",
            speakerVideoFileName: recording.SpeakerVideoPath is null ? null : "speaker.mp4",
            settings.SpeakerVideoCorner,
            settings.SpeakerVideoSize);
    }

    /// <summary>
    /// A missing registry is an empty list; an unreadable one throws unless
    /// <paramref name="emptyIfUnreadable"/>, so no change is saved over the projects it holds.
    /// </summary>
    private static List<string> LoadRegistry(bool emptyIfUnreadable = false)
    {
        try
        {
            if (!File.Exists(RegistryPath))
                return new List<string>();
            return JsonSerializer.Deserialize<List<string>>(File.ReadAllText(RegistryPath)) ?? new List<string>();
        }
        catch when (emptyIfUnreadable)
        {
            return new List<string>();
        }
    }

    private static void SaveRegistry(List<string> folders)
    {
        try
        {
            // The directory exists before writing; any failure is swallowed, so registry changes
            // can be silently lost.
            Directory.CreateDirectory(Path.GetDirectoryName(RegistryPath)!);
            File.WriteAllText(RegistryPath, JsonSerializer.Serialize(folders, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch
        {
            // Registry-Fehler sollen die App nicht unbrauchbar machen.
        }
    }

    private static string SanitizeFolderName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var cleaned = new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
        // A name made only of spaces, or empty, falls back to a fixed folder name.
        return cleaned.Length > 0 ? cleaned : "Projekt";
    }

    private sealed class ProjectManifestData
    {
        public string Name { get; set; } = "";
        public DateTime CreatedUtc { get; set; }
    }

    private sealed class RecordingManifestData
    {
        public string Id { get; set; } = "";
        public DateTime RecordedAtUtc { get; set; }
        public double DurationSeconds { get; set; }
        public bool HasSpeakerVideo { get; set; }
    }
}
