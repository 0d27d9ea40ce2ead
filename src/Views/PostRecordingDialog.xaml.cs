using System.Windows;
using CaptureStudio.Models;

namespace CaptureStudio.Views;

/// <summary>
/// Shown after a recording stops — lets the user play back the two recorded tracks (screen +
/// speaker camera), then decide to save or discard them.
/// </summary>
public partial class PostRecordingDialog : Window
{
    private readonly string _screenVideoPath;
    private readonly string _speakerVideoPath;

    /// <summary>
    /// Defaults to Discard, so closing the dialog without pressing a button discards the take.
    /// </summary>
    public PostRecordingChoice Result { get; private set; } = PostRecordingChoice.Discard;

    public PostRecordingDialog(string screenVideoPath, string speakerVideoPath)
    {
        InitializeComponent();
        _screenVideoPath = screenVideoPath;
        _speakerVideoPath = speakerVideoPath;
    }

    private void Play_Click(object sender, RoutedEventArgs e)
    {
        PlaybackWindow.Show(this, _screenVideoPath, _speakerVideoPath);
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        Result = PostRecordingChoice.Save;
        DialogResult = true;
    }

    private void Discard_Click(object sender, RoutedEventArgs e)
    {
        Result = PostRecordingChoice.Discard;
        DialogResult = true;
    }

    /// <summary>
    /// Shows the dialog over <paramref name="owner"/> when it is visible; when the owner is hidden
    /// (minimized during a recording) the dialog appears on its own as a top-level window so the user
    /// can still play back and decide what to keep.
    /// </summary>
    public static PostRecordingChoice Show(Window? owner, string screenVideoPath, string speakerVideoPath)
    {
        var dlg = new PostRecordingDialog(screenVideoPath, speakerVideoPath);
        // Setting Owner to a hidden window would leave the dialog hidden along with it, so an
        // owner is used only while it is visible.
        if (owner is not null && owner.IsVisible)
        {
            dlg.Owner = owner;
        }
        else
        {
            dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        // Topmost is used only without a visible owner, so the dialog is not buried under other
        // applications while the main window is minimized.
        dlg.Topmost = owner is null || !owner.IsVisible;
        dlg.ShowDialog();
        return dlg.Result;
    }
}
