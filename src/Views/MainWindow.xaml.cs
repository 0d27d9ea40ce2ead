/*
 * Hosts the main view model and hands it every UI callback it needs: the recording scope,
 * post-recording and save-folder dialogs, message boxes, and show/hide/update pairs for the
 * recording bar, speaker preview and click-highlight overlay. Each secondary window lives in a
 * field from its Show callback until its Hide callback closes it and sets the field to null.
 * Updates sent while a window is absent go through null-conditional calls and are dropped. The
 * trial status text is refreshed at startup and after settings, and the view model is shut down
 * when this window closes.
 */
using System.Windows;
using CaptureStudio.Localization;
using CaptureStudio.Models;
using CaptureStudio.Services;
using CaptureStudio.ViewModels;

namespace CaptureStudio.Views;

public partial class MainWindow : Window
{
    private readonly TrialService _trial = new();
    private readonly MainViewModel _viewModel;
    private VideoRecordingBarWindow? _recordingBar;
    private SpeakerPreviewWindow? _speakerPreview;
    private ClickHighlightOverlayWindow? _clickHighlightOverlay;

    public MainWindow()
    {
        InitializeComponent();
        // The same TrialService instance goes to the view model and to SettingsWindow, so
        // UpdateTrialStatus reads whatever state they leave.
        _viewModel = new MainViewModel(_trial);
        DataContext = _viewModel;

        _viewModel.PromptRecordingScope = () => RecordingScopeDialog.Show(this);
        _viewModel.Notify = (message, isError) => MessageBox.Show(
            this, message, Loc.S("App_Title"), MessageBoxButton.OK,
            isError ? MessageBoxImage.Error : MessageBoxImage.Information);

        _viewModel.ShowRecordingBar = () =>
        {
            // The bar shares the main view model as DataContext, so its bindings see the same
            // recording state.
            _recordingBar = new VideoRecordingBarWindow { DataContext = _viewModel };
            _recordingBar.Show();
        };
        _viewModel.HideRecordingBar = () => { _recordingBar?.Close(); _recordingBar = null; };

        _viewModel.ShowSpeakerPreview = () => { _speakerPreview = new SpeakerPreviewWindow(); _speakerPreview.Show(); };
        _viewModel.HideSpeakerPreview = () => { _speakerPreview?.Close(); _speakerPreview = null; };
        // Attached once for the window's lifetime; frames arriving while no preview window exists
        // are ignored by the null check.
        _viewModel.SpeakerFramePreview += (data, w, h, s) => _speakerPreview?.UpdateFrame(data, w, h, s);

        _viewModel.ShowClickHighlightOverlay = region =>
        {
            _clickHighlightOverlay = new ClickHighlightOverlayWindow(region);
            _clickHighlightOverlay.Show();
        };
        _viewModel.HideClickHighlightOverlay = () => { _clickHighlightOverlay?.Close(); _clickHighlightOverlay = null; };
        _viewModel.DrawClickHighlight = (position, style) => _clickHighlightOverlay?.ShowEffect(position, style);

        _viewModel.PromptPostRecording = (screenPath, speakerPath) =>
            PostRecordingDialog.Show(this, screenPath, speakerPath);
        _viewModel.PickSaveFolder = () =>
        {
            var dlg = new Microsoft.Win32.OpenFolderDialog { Title = Loc.S("MainWindow_PickSaveFolderTitle") };
            // ShowDialog returns bool?, so only an explicit true yields a folder; cancel or close
            // returns null.
            return dlg.ShowDialog(this) == true ? dlg.FolderName : null;
        };

        UpdateTrialStatus();
    }

    private void UpdateTrialStatus()
    {
        // The format string receives days remaining as argument 0 and the total trial length as
        // argument 1.
        TrialStatusText.Text = _trial.HasValidLicense
            ? Loc.S("MVM_LicensedStatus")
            : string.Format(Loc.S("MVM_TrialStatusFormat"), _trial.DaysRemaining, TrialService.TrialDays);
    }

    private void OpenSettings_Click(object sender, RoutedEventArgs e)
    {
        SettingsWindow.Show(this, _trial);
        // Re-read after settings returns, because the settings window is given the trial service.
        UpdateTrialStatus();
    }

    private void ManageProjects_Click(object sender, RoutedEventArgs e)
    {
        ProjectManagerWindow.Show(this);
        // The manager is modal, so projects created or removed there are reloaded into the view
        // model once it closes.
        _viewModel.RefreshProjects();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Shutdown runs before base.OnClosed, so the view model's cleanup comes before any Closed
        // handlers.
        _viewModel.Shutdown();
        base.OnClosed(e);
    }
}
