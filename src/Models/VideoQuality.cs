/*
 * Three video quality levels, ordered from lowest to highest.
 */
namespace CaptureStudio.Models;

public enum VideoQuality
{
    Low,
    Medium,
    High
}
