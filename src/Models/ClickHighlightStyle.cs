/*
 * Lists the shape choices for drawing a highlight at a click.
 */
namespace CaptureStudio.Models;

public enum ClickHighlightStyle
{
    Ring,
    FilledCircle,
    Ripple,
    Dot,
    Crosshair,
}
