using CaptureStudio.Models;

namespace CaptureStudio.ViewModels;

/// <summary>One row in a video-quality dropdown — the underlying enum value plus its display label.</summary>
public sealed record VideoQualityOption(VideoQuality Value, string Label)
{
    /// <summary>
    /// Combo boxes show ToString when no template is set, so this makes each option appear by its
    /// label.
    /// </summary>
    public override string ToString() => Label;
}
