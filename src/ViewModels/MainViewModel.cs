/*
 * Drives the main recording window and restores device, quality, frame-rate and project choices
 * from saved settings. It runs a screen recording, optionally with camera, through
 * VideoRecordingSession, then saves or discards the result. The view supplies dialogs and overlays
 * through the public delegate fields, which are invoked null-conditionally, so any left unset is
 * skipped. Each recording lives in its own temporary folder, deleted once the files are saved
 * elsewhere or discarded. StopRecording and Shutdown do nothing unless a StartRecording succeeded,
 * since both return early while no session is held.
 */
using System.Drawing;
using System.IO;
using System.Windows;
using CaptureStudio.Models;
using CaptureStudio.Services;
using CaptureStudio.Services.Video;
using CaptureStudio.Localization;
using PtPoint = System.Windows.Point;

namespace CaptureStudio.ViewModels;

public sealed class MainViewModel : ObservableObject
{
    /// <summary>
    /// Hooks set by the view. A null PromptRecordingScope means StartRecording never begins, and a
    /// null PromptPostRecording means every stopped recording is discarded.
    /// </summary>
    public Func<RecordingTarget?>? PromptRecordingScope;
    public Action<string, bool>? Notify;
    public Action? ShowRecordingBar;
    public Action? HideRecordingBar;
    public Action? ShowSpeakerPreview;
    public Action? HideSpeakerPreview;
    public Action<Rectangle>? ShowClickHighlightOverlay;
    public Action? HideClickHighlightOverlay;
    public Action<PtPoint, ClickHighlightStyle>? DrawClickHighlight;
    public Func<string, string, PostRecordingChoice>? PromptPostRecording;
    public Func<string?>? PickSaveFolder;

    private readonly TrialService _trial;
    /// <summary>
    /// Ticks once per second to refresh RecordingInfo while a session runs.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _recordingTimer = new()
    {
        Interval = TimeSpan.FromSeconds(1)
    };

    /// <summary>
    /// Non-null exactly while a recording is active; StopRecording, Shutdown and the timer tick all
    /// test it first.
    /// </summary>
    private VideoRecordingSession? _recording;
    private DateTime _recordingStartedAt;
    private MouseClickHighlighter? _clickHighlighter;
    private string _recordingInfo = "00:00";
    private string _statusText = "";
    private CaptureDeviceInfo? _selectedCamera;
    private CaptureDeviceInfo? _selectedMicrophone;
    private bool _recordSpeakerVideo;
    private VideoQualityOption _selectedQualityOption;
    private int _frameRate;
    private IReadOnlyList<ProjectInfo> _projects;
    private ProjectInfo? _selectedProject;
    private bool _isRecording;
    private bool _isSpeakerMuted;

    public IReadOnlyList<CaptureDeviceInfo> Cameras { get; }
    public IReadOnlyList<CaptureDeviceInfo> Microphones { get; }
    public IReadOnlyList<VideoQualityOption> QualityOptions { get; }
    public IReadOnlyList<int> FrameRateOptions { get; }

    /// <summary>
    /// Each persisted setter saves only when Set reports a real change, so reassigning the same
    /// value does not touch the settings file.
    /// </summary>
    public CaptureDeviceInfo? SelectedCamera
    {
        get => _selectedCamera;
        set { if (Set(ref _selectedCamera, value)) SaveSettings(); }
    }

    public CaptureDeviceInfo? SelectedMicrophone
    {
        get => _selectedMicrophone;
        set { if (Set(ref _selectedMicrophone, value)) SaveSettings(); }
    }

    public bool RecordSpeakerVideo
    {
        get => _recordSpeakerVideo;
        set { if (Set(ref _recordSpeakerVideo, value)) SaveSettings(); }
    }

    public VideoQualityOption SelectedQualityOption
    {
        get => _selectedQualityOption;
        set { if (Set(ref _selectedQualityOption, value)) SaveSettings(); }
    }

    public int FrameRate
    {
        get => _frameRate;
        set { if (Set(ref _frameRate, value)) SaveSettings(); }
    }

    public IReadOnlyList<ProjectInfo> Projects
    {
        get => _projects;
        private set => Set(ref _projects, value);
    }

    public ProjectInfo? SelectedProject
    {
        get => _selectedProject;
        set { if (Set(ref _selectedProject, value)) SaveSettings(); }
    }

    public bool IsRecording
    {
        get => _isRecording;
        private set => Set(ref _isRecording, value);
    }

    public string RecordingInfo
    {
        get => _recordingInfo;
        private set => Set(ref _recordingInfo, value);
    }

    public bool IsSpeakerMuted
    {
        get => _isSpeakerMuted;
        private set => Set(ref _isSpeakerMuted, value);
    }

    public string StatusText
    {
        get => _statusText;
        private set => Set(ref _statusText, value);
    }

    public RelayCommand StartRecordingCommand { get; }
    public RelayCommand StopRecordingCommand { get; }
    public RelayCommand ToggleSpeakerMuteCommand { get; }

    /// <summary>True im Trial-Modus (kein gültiger Schlüssel) — Aufnahmen lassen sich nicht speichern.</summary>
    public bool IsTrialRestricted => _trial.IsRestricted;

    public event Action<byte[], int, int, int>? SpeakerFramePreview;

    public MainViewModel(TrialService trial)
    {
        _trial = trial;
        // Backing fields are assigned directly below so that restoring values does not trigger
        // SaveSettings during construction.
        var settings = AppSettingsStore.Load();

        Cameras = CaptureDeviceEnumerator.ListCameras();
        Microphones = CaptureDeviceEnumerator.ListMicrophones();
        // A saved device that is no longer present falls back to the first one listed, or null
        // when none exist.
        _selectedCamera = Cameras.FirstOrDefault(c => c.Id == settings.SelectedCameraDeviceId) ?? Cameras.FirstOrDefault();
        _selectedMicrophone = Microphones.FirstOrDefault(m => m.Id == settings.SelectedMicrophoneDeviceId) ?? Microphones.FirstOrDefault();
        _recordSpeakerVideo = settings.RecordSpeakerVideo;
        QualityOptions = new[]
        {
            new VideoQualityOption(VideoQuality.Low, Loc.S("VideoQuality_Low")),
            new VideoQualityOption(VideoQuality.Medium, Loc.S("VideoQuality_Medium")),
            new VideoQualityOption(VideoQuality.High, Loc.S("VideoQuality_High")),
        };
        // An unknown stored quality falls back to index 1, the Medium option.
        _selectedQualityOption = QualityOptions.FirstOrDefault(q => q.Value == settings.VideoQuality) ?? QualityOptions[1];
        FrameRateOptions = new[] { 10, 15, 24, 30 };
        // A stored rate outside the list, say 20, is replaced by 15.
        _frameRate = FrameRateOptions.Contains(settings.VideoFrameRate) ? settings.VideoFrameRate : 15;

        _projects = ProjectStore.ListProjects();
        // Stays null when the last project folder no longer appears in the list.
        _selectedProject = _projects.FirstOrDefault(p => p.FolderPath == settings.LastProjectFolderPath);

        _recordingTimer.Tick += (_, _) => UpdateRecordingInfo();

        // WPF re-evaluates these conditions through RelayCommand's requery hookup, keeping Start
        // and Stop mutually exclusive on IsRecording.
        StartRecordingCommand = new RelayCommand(StartRecording, () => !IsRecording);
        StopRecordingCommand = new RelayCommand(StopRecording, () => IsRecording);
        ToggleSpeakerMuteCommand = new RelayCommand(ToggleSpeakerMute, () => IsRecording && RecordSpeakerVideo);
    }

    public void RefreshProjects()
    {
        Projects = ProjectStore.ListProjects();
        // Reselects by folder path. If the project vanished, the selection becomes null, and the
        // setter persists an empty LastProjectFolderPath when that is a change.
        SelectedProject = Projects.FirstOrDefault(p => p.FolderPath == SelectedProject?.FolderPath);
    }

    private void StartRecording()
    {
        var target = PromptRecordingScope?.Invoke();
        if (target is null)
            return;

        // A camera is required only when speaker video is on; otherwise cameraId stays null and
        // the check is skipped.
        var cameraId = RecordSpeakerVideo ? SelectedCamera?.Id : null;
        if (RecordSpeakerVideo && string.IsNullOrEmpty(cameraId))
        {
            Notify?.Invoke(Loc.S("MVM_NoCameraSelectedMessage"), true);
            return;
        }

        // Both output files share this folder, which DeleteTempDir later removes by way of the
        // screen file path.
        var tempDir = CreateTempDir();
        var screenPath = Path.Combine(tempDir, "screen.mp4");
        var speakerPath = RecordSpeakerVideo ? Path.Combine(tempDir, "speaker.mp4") : null;

        var session = new VideoRecordingSession();
        // The handler does its work on the UI thread through the dispatcher, since it touches
        // bound properties and view callbacks.
        session.Error += ex => Application.Current.Dispatcher.Invoke(() =>
        {
            Notify?.Invoke(string.Format(Loc.S("MVM_VideoRecordingErrorFormat"), ex.Message), true);
            StopRecording();
        });
        if (RecordSpeakerVideo)
        {
            session.FramePreview += (data, w, h, s) => SpeakerFramePreview?.Invoke(data, w, h, s);
        }

        try
        {
            // The microphone is passed only with speaker video; a screen-only recording gets a
            // null microphone id.
            session.Start(target.Region, screenPath, speakerPath, cameraId,
                RecordSpeakerVideo ? SelectedMicrophone?.Id : null,
                FrameRate, SelectedQualityOption.Value);
        }
        catch (Exception ex)
        {
            // Start failed, so the session and its temp folder are released here and no state is
            // changed.
            session.Dispose();
            DeleteTempDir(screenPath);
            Notify?.Invoke(string.Format(Loc.S("MVM_VideoRecordingErrorFormat"), ex.Message), true);
            return;
        }

        // State is committed only after Start returned, so a failed start leaves IsRecording false
        // and _recording null.
        _recording = session;
        IsSpeakerMuted = false;
        _recordingStartedAt = DateTime.Now;
        RecordingInfo = "00:00";
        IsRecording = true;
        _recordingTimer.Start();
        ShowRecordingBar?.Invoke();
        if (RecordSpeakerVideo)
        {
            ShowSpeakerPreview?.Invoke();
        }

        // Click-highlight options are reread from disk at each start. The style captured by the
        // closure stays fixed for the whole recording.
        var settings = AppSettingsStore.Load();
        if (settings.ClickHighlightEnabled)
        {
            ShowClickHighlightOverlay?.Invoke(target.Region);
            _clickHighlighter = new MouseClickHighlighter(target.Region);
            _clickHighlighter.Click += pos =>
                DrawClickHighlight?.Invoke(pos, settings.ClickHighlightStyle);
            _clickHighlighter.Start();
        }

        StatusText = Loc.S("MVM_VideoRecordingStatus");
    }

    private void StopClickHighlighting()
    {
        // Tolerates a missing highlighter through null checks and hides the overlay either way.
        _clickHighlighter?.Stop();
        _clickHighlighter?.Dispose();
        _clickHighlighter = null;
        HideClickHighlightOverlay?.Invoke();
    }

    public void StopRecording()
    {
        if (_recording is null)
            return;

        // Stopped first so RecordingInfo stops advancing before teardown.
        _recordingTimer.Stop();
        var (screenPath, speakerPath) = _recording.Stop();
        // Measured after Stop returns, so the duration includes the time spent stopping.
        var duration = DateTime.Now - _recordingStartedAt;
        _recording.Dispose();
        _recording = null;

        // The UI is reset before the post-recording prompt, so the prompt appears with the
        // recording bar and overlays already hidden.
        IsRecording = false;
        HideRecordingBar?.Invoke();
        HideSpeakerPreview?.Invoke();
        StopClickHighlighting();

        var choice = PromptPostRecording?.Invoke(screenPath, speakerPath);
        // Any other answer, including null when no prompt is set, discards the files.
        if (choice == PostRecordingChoice.Save)
            SaveRecording(screenPath, speakerPath, duration);
        else
            DiscardRecording(screenPath);
    }

    private void SaveRecording(string screenPath, string? speakerPath, TimeSpan duration)
    {
        // In trial mode the user is told and the recording is discarded, so nothing is kept.
        if (IsTrialRestricted)
        {
            Notify?.Invoke(Loc.S("MVM_LicenseRequiredSaveMessage"), true);
            DiscardRecording(screenPath);
            return;
        }

        if (SelectedProject is not null)
        {
            // With a project selected, the files go to ProjectStore and no folder is asked for.
            ProjectStore.SaveRecording(SelectedProject.FolderPath, screenPath, speakerPath, duration);
            DeleteTempDir(screenPath);
            StatusText = string.Format(Loc.S("MVM_VideoSavedToProjectFormat"), SelectedProject.Name);
            return;
        }

        var folder = PickSaveFolder?.Invoke();
        // A cancelled or empty folder choice discards the recording.
        if (string.IsNullOrEmpty(folder))
        {
            DiscardRecording(screenPath);
            return;
        }

        Directory.CreateDirectory(folder);
        // Existing screen.mp4 and speaker.mp4 in the chosen folder are overwritten.
        File.Copy(screenPath, Path.Combine(folder, "screen.mp4"), overwrite: true);
        string? copiedSpeaker = null;
        // The speaker file is copied only if it was requested and exists on disk. copiedSpeaker
        // then holds the relative name passed to the HTML writer, otherwise null.
        if (!string.IsNullOrEmpty(speakerPath) && File.Exists(speakerPath))
        {
            File.Copy(speakerPath, Path.Combine(folder, "speaker.mp4"), overwrite: true);
            copiedSpeaker = "speaker.mp4";
        }

        // Corner and size come from the stored settings as they are at save time.
        var s = AppSettingsStore.Load();
        VideoSessionExportService.WriteCombinedHtml(folder, "screen.mp4", copiedSpeaker,
            s.SpeakerVideoCorner, s.SpeakerVideoSize);

        DeleteTempDir(screenPath);
        StatusText = string.Format(Loc.S("MVM_VideoSavedFormat"), folder);
    }

    private void DiscardRecording(string screenPath)
    {
        DeleteTempDir(screenPath);
        StatusText = Loc.S("MVM_VideoRecordingDiscardedStatus");
    }

    /// <summary>
    /// Takes the screen file path and removes its whole parent folder, which also holds
    /// speaker.mp4. A missing folder and delete errors are ignored.
    /// </summary>
    private static void DeleteTempDir(string screenVideoPath)
    {
        try
        {
            var dir = Path.GetDirectoryName(screenVideoPath);
            if (dir is not null && Directory.Exists(dir))
                Directory.Delete(dir, recursive: true);
        }
        catch
        {
        }
    }

    /// <summary>Stops (and discards) an in-progress recording.</summary>
    public void Shutdown()
    {
        // Unlike StopRecording, this neither prompts nor resets IsRecording, the recording bar or
        // the preview; it goes straight to deleting the files.
        if (_recording is null)
            return;

        _recordingTimer.Stop();
        var (screenPath, _) = _recording.Stop();
        _recording.Dispose();
        _recording = null;
        StopClickHighlighting();
        DeleteTempDir(screenPath);
    }

    private void ToggleSpeakerMute()
    {
        // The command is enabled only while recording with speaker video, so a session exists when
        // this runs.
        IsSpeakerMuted = !IsSpeakerMuted;
        _recording?.SetSpeakerMuted(IsSpeakerMuted);
    }

    private void UpdateRecordingInfo()
    {
        if (_recording is null)
            return;

        // Whole minutes and seconds, so 1:05:30 shows as 65:30.
        var elapsed = DateTime.Now - _recordingStartedAt;
        RecordingInfo = $"{(int)elapsed.TotalMinutes:00}:{elapsed.Seconds:00}";
    }

    private static string CreateTempDir()
    {
        // A GUID in N format (32 hex digits, no hyphens) gives each recording its own folder under
        // the temp path.
        var dir = Path.Combine(Path.GetTempPath(), "CaptureStudio", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    private void SaveSettings()
    {
        // Loads the file first and overwrites only the fields this view model owns. Other fields,
        // such as Language, click highlighting and speaker video layout, are kept as stored.
        var settings = AppSettingsStore.Load();
        settings.SelectedCameraDeviceId = SelectedCamera?.Id ?? "";
        settings.SelectedMicrophoneDeviceId = SelectedMicrophone?.Id ?? "";
        settings.RecordSpeakerVideo = RecordSpeakerVideo;
        settings.VideoQuality = SelectedQualityOption.Value;
        settings.VideoFrameRate = FrameRate;
        settings.LastProjectFolderPath = SelectedProject?.FolderPath ?? "";
        AppSettingsStore.Save(settings);
    }
}
