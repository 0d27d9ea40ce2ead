/*
 * Holds the user's saved preferences as a plain property bag that AppSettingsStore reads and
 * writes as JSON. Each initializer gives the default for a new instance and for any key missing
 * from a saved file.
 */
using CaptureStudio.Localization;
using CaptureStudio.Models;

namespace CaptureStudio.Services;

public sealed class AppSettings
{
    public bool RecordSpeakerVideo { get; set; }
    public string SelectedCameraDeviceId { get; set; } = "";
    public string SelectedMicrophoneDeviceId { get; set; } = "";
    public VideoQuality VideoQuality { get; set; } = VideoQuality.Medium;
    public int VideoFrameRate { get; set; } = 15;
    public string LastProjectFolderPath { get; set; } = "";
    public string DefaultProjectsFolder { get; set; } = "";
    public SpeakerVideoCorner SpeakerVideoCorner { get; set; } = SpeakerVideoCorner.BottomRight;
    public SpeakerVideoSize SpeakerVideoSize { get; set; } = SpeakerVideoSize.Medium;
    /// <summary>
    /// Evaluated for every instance, including one created during deserialization before stored
    /// values are applied.
    /// </summary>
    public string Language { get; set; } = LocalizationService.DetectInitialLanguage();

    public bool ClickHighlightEnabled { get; set; }
    public ClickHighlightStyle ClickHighlightStyle { get; set; }
}
