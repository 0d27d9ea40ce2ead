/*
 * Corner and size choices for placing the speaker video.
 */
namespace CaptureStudio.Models;

public enum SpeakerVideoCorner
{
    TopLeft,
    TopRight,
    BottomLeft,
    BottomRight
}

public enum SpeakerVideoSize
{
    Small,
    Medium,
    Large
}
