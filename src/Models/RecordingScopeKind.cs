/*
 * Whether a recording covers the whole screen or one window.
 */
namespace CaptureStudio.Models;

public enum RecordingScopeKind
{
    FullScreen,
    Window,
}
