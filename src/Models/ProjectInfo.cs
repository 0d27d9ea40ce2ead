/*
 * Immutable records for a project folder and for a single recording. A recording holds its folder,
 * its screen video path and an optional speaker video path.
 */
namespace CaptureStudio.Models;

public sealed class ProjectInfo
{
    public required string Name { get; init; }
    public required string FolderPath { get; init; }
    /// <summary>
    /// Makes the name the display text wherever the object is turned into a string.
    /// </summary>
    public override string ToString() => Name;
}

public sealed class RecordingEntry
{
    public required string Id { get; init; }
    public required DateTime RecordedAtUtc { get; init; }
    public required TimeSpan Duration { get; init; }
    public required bool HasSpeakerVideo { get; init; }
    public required string FolderPath { get; init; }
    public required string ScreenVideoPath { get; init; }
    /// <summary>
    /// Null when there is no speaker video; ToString checks HasSpeakerVideo, not this path.
    /// </summary>
    public string? SpeakerVideoPath { get; init; }

    /// <summary>
    /// Local date and duration in whole minutes and seconds, so 1:05:30 shows as 65:30.
    /// </summary>
    public override string ToString() =>
        $"{RecordedAtUtc.ToLocalTime():dd.MM.yyyy HH:mm} · {(int)Duration.TotalMinutes:00}:{Duration.Seconds:00}" + (HasSpeakerVideo ? " · 🎤" : "");
}
