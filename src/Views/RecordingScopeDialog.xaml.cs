using System.Windows;
using System.Windows.Input;
using CaptureStudio.Localization;
using CaptureStudio.Models;
using CaptureStudio.Native;

namespace CaptureStudio.Views;

/// <summary>
/// "Video Scope". Asks which part of the screen to record before recording starts:
/// the whole screen, or a single window (picked from the open-window list below). The chosen scope is
/// kept for the whole recording — see <see cref="RecordingTarget"/>.
/// </summary>
public partial class RecordingScopeDialog : Window
{
    /// <summary>The scope the user picked; only meaningful when the dialog returned true.</summary>
    public RecordingTarget? Result { get; private set; }

    public RecordingScopeDialog()
    {
        InitializeComponent();
        RefreshWindowList();
    }

    private void FullScreen_Click(object sender, RoutedEventArgs e)
    {
        // Full screen means the primary screen bounds only; the window title is null for this
        // kind.
        Result = new RecordingTarget(RecordingScopeKind.FullScreen, WindowEnumerator.GetPrimaryScreenBounds(), null);
        DialogResult = true;
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => RefreshWindowList();

    private void WindowListBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        SelectWindowButton.IsEnabled = WindowListBox.SelectedItem is not null;
    }

    private void WindowListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A double-click with an item selected acts the same as pressing Select.
        if (WindowListBox.SelectedItem is not null) SelectWindow_Click(sender, e);
    }

    private void SelectWindow_Click(object sender, RoutedEventArgs e)
    {
        if (WindowListBox.SelectedItem is not RecordingWindowInfo window) return;
        // Re-read the rect at pick time — the enumeration may be a few hundred ms old.
        if (!WindowEnumerator.TryGetWindowRect(window.Handle, out var rect))
        {
            MessageBox.Show(this, Loc.S("VideoScope_WindowGone"), Loc.S("VideoScope_Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
            RefreshWindowList();
            return;
        }
        Result = new RecordingTarget(RecordingScopeKind.Window, rect, window.Title);
        DialogResult = true;
    }

    private void RefreshWindowList()
    {
        var windows = WindowEnumerator.GetTopLevelWindows();
        WindowListBox.ItemsSource = windows;
        NoWindowsText.Visibility = windows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Rebuilding the list drops the selection, so Select stays disabled until a new item is
        // chosen.
        SelectWindowButton.IsEnabled = false;
    }

    /// <summary>Shows the dialog modally and returns the chosen scope, or null if cancelled.</summary>
    public static RecordingTarget? Show(Window owner)
    {
        var dlg = new RecordingScopeDialog { Owner = owner };
        return dlg.ShowDialog() == true ? dlg.Result : null;
    }
}
