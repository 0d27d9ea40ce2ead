using CaptureStudio.Models;

namespace CaptureStudio.Services.Video;

/// <summary>
/// Bitraten-Voreinstellungen für die H.264/AAC-Videoaufnahme.
/// </summary>
public static class VideoQualityPresets
{
    /// <summary>
    /// Bitrates are in bits per second; unknown values fall back to Medium.
    /// </summary>
    public static int ScreenBitrate(VideoQuality quality) => quality switch
    {
        VideoQuality.Low => 800_000,
        VideoQuality.Medium => 2_000_000,
        VideoQuality.High => 4_000_000,
        _ => 2_000_000
    };

    public static int SpeakerBitrate(VideoQuality quality) => quality switch
    {
        VideoQuality.Low => 500_000,
        VideoQuality.Medium => 1_200_000,
        VideoQuality.High => 2_500_000,
        _ => 1_200_000
    };

    /// <summary>
    /// AAC audio bitrate for the speaker video; converted to bytes per second by the encoder.
    /// </summary>
    public static int AudioBitrate(VideoQuality quality) => quality switch
    {
        VideoQuality.Low => 64_000,
        VideoQuality.Medium => 96_000,
        VideoQuality.High => 128_000,
        _ => 96_000
    };
}
