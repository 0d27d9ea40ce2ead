using System.Windows;

namespace CaptureStudio.Views;

/// <summary>
/// Standalone playback window — plays back a saved video recording's two tracks (screen + speaker
/// webcam).
/// </summary>
public partial class PlaybackWindow : Window
{
    public PlaybackWindow()
    {
        InitializeComponent();
        // Stops the player on every close path, including the title-bar button, so playback does
        // not continue after the modal returns.
        Closed += (_, _) => Player.Stop();   // stop playback when the window closes
    }

    /// <summary>Plays back a recording's screen and speaker tracks in a modal window.</summary>
    public static void Show(Window owner, string screenVideoPath, string speakerVideoPath)
    {
        // Both track paths are set before ShowDialog, so the player has them when the window first
        // loads.
        var win = new PlaybackWindow { Owner = owner, Player = { ScreenVideoPath = screenVideoPath, SpeakerVideoPath = speakerVideoPath } };
        win.ShowDialog();
    }
}
