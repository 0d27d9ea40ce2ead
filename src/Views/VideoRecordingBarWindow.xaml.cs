using System.Windows;

namespace CaptureStudio.Views;

/// <summary>
/// The small control bar shown while a video is recording.
/// </summary>
public partial class VideoRecordingBarWindow : Window
{
    public VideoRecordingBarWindow()
    {
        InitializeComponent();
        // Position is set on Loaded because ActualWidth and ActualHeight are zero until the first
        // layout pass.
        Loaded += (_, _) =>
        {
            // Bottom-center of the work area.
            Left = SystemParameters.WorkArea.Left + (SystemParameters.WorkArea.Width - ActualWidth) / 2;
            // Keeps a 12-pixel gap above the bottom edge of the work area.
            Top = SystemParameters.WorkArea.Bottom - ActualHeight - 12;
        };
        // Let the user drag the bar anywhere.
        MouseLeftButtonDown += (_, _) => { try { DragMove(); } catch { } };
    }
}
