/*
 * The two outcomes for a finished recording: keep it or discard it.
 */
namespace CaptureStudio.Models;

public enum PostRecordingChoice
{
    Save,
    Discard,
}
