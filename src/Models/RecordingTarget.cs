/*
 * Pairs the chosen scope with its screen rectangle and window title.
 */
using System.Drawing;

namespace CaptureStudio.Models;

public sealed record RecordingTarget(RecordingScopeKind Kind, Rectangle Region, string WindowTitle);
