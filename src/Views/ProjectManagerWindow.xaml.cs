/*
 * Lists projects from ProjectStore and the recordings of the selected project. Every change goes
 * to ProjectStore first, and then the affected list is rebuilt from disk rather than edited in
 * place. Selecting a project re-queries its recordings, and that step also resets the Play, Export
 * and Delete buttons. After a project is created, it is re-selected by folder path once the list
 * refreshes; removing a project leaves nothing selected.
 */
using System.Windows;
using System.Windows.Controls;
using CaptureStudio.Localization;
using CaptureStudio.Models;
using CaptureStudio.Services;

namespace CaptureStudio.Views;

/// <summary>
/// Project manager. Projects hold recordings; the recordings list plays back, exports or deletes the
/// recordings saved in the selected project, and removing a project keeps or removes the project's
/// recording files on disk. All persistent project data lives on disk (see <see cref="ProjectStore"/>).
/// </summary>
public partial class ProjectManagerWindow : Window
{
    public ProjectManagerWindow()
    {
        InitializeComponent();
        RefreshProjects();
    }

    private void RefreshProjects(string? selectFolderPath = null)
    {
        var list = ProjectStore.ListProjects();
        ProjectListBox.ItemsSource = list;
        // Matched by FolderPath because each reload yields new objects; with no path or no match
        // the selection becomes null, so no project is selected.
        ProjectListBox.SelectedItem = list.FirstOrDefault(p => p.FolderPath == selectFolderPath);
    }

    private void ProjectListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        RemoveProjectButton.IsEnabled = ProjectListBox.SelectedItem is not null;
        RefreshRecordings();
    }

    // ── Recordings list ─────────────────────────────────────────────────────
    private void RefreshRecordings()
    {
        // With no project selected, the recordings list is cleared by binding null.
        RecordingListBox.ItemsSource = ProjectListBox.SelectedItem is ProjectInfo project
            ? ProjectStore.ListRecordings(project.FolderPath)
            : null;
        // Runs after every reload, so the three buttons match whatever recording selection remains
        // under the new ItemsSource.
        UpdateRecordingButtons();
    }

    private void RecordingListBox_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateRecordingButtons();

    private void UpdateRecordingButtons()
    {
        var hasSelection = RecordingListBox.SelectedItem is not null;
        PlayButton.IsEnabled = hasSelection;
        ExportButton.IsEnabled = hasSelection;
        DeleteButton.IsEnabled = hasSelection;
    }

    // ── New / Remove project (Projects) ─────────────────────────────────────
    private void NewProject_Click(object sender, RoutedEventArgs e)
    {
        var created = NewProjectDialog.Show(this);
        // A cancelled dialog returns null and leaves the list untouched; on success the new
        // project is selected, and through SelectionChanged its recordings load.
        if (created is not null) RefreshProjects(created.FolderPath);
    }

    private void RemoveProject_Click(object sender, RoutedEventArgs e)
    {
        if (ProjectListBox.SelectedItem is not ProjectInfo project) return;
        // Three-way prompt: Yes removes the project and deletes its files, No removes it but keeps
        // the files, and Cancel aborts.
        var answer = MessageBox.Show(this, string.Format(Loc.S("ProjectManager_ConfirmRemoveFormat"), project.Name), Loc.S("ProjectManager_Title"), MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
        if (answer == MessageBoxResult.Cancel) return;
        ProjectStore.RemoveProject(project.FolderPath, deleteFiles: answer == MessageBoxResult.Yes);
        // Called without a path, so no project stays selected and the recordings list empties.
        RefreshProjects();
    }

    // ── Recordings playback/export/delete ───────────────────────────────────
    private void Play_Click(object sender, RoutedEventArgs e)
    {
        if (RecordingListBox.SelectedItem is not RecordingEntry rec) return;
        PlaybackWindow.Show(this, rec.ScreenVideoPath, rec.SpeakerVideoPath);
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        if (RecordingListBox.SelectedItem is not RecordingEntry rec) return;
        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = Loc.S("MainWindow_PickSaveFolderTitle") };
        if (dlg.ShowDialog(this) != true) return;
        // The confirmation below appears only after ExportRecording returns, and it names the
        // destination folder.
        ProjectStore.ExportRecording(rec, dlg.FolderName);
        MessageBox.Show(this, string.Format(Loc.S("ProjectManager_ExportedFormat"), dlg.FolderName), Loc.S("ProjectManager_Title"), MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (RecordingListBox.SelectedItem is not RecordingEntry rec) return;
        if (MessageBox.Show(this, Loc.S("ProjectManager_ConfirmDeleteRecording"), Loc.S("ProjectManager_Title"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        // Removes the recording by its folder path, then reloads only the still-selected project's
        // recordings.
        ProjectStore.DeleteRecording(rec.FolderPath);
        RefreshRecordings();
    }

    /// <summary>Opens the project manager modally over <paramref name="owner"/>.</summary>
    public static void Show(Window? owner)
    {
        // Owner may be null, in which case the window opens unowned.
        var dlg = new ProjectManagerWindow { Owner = owner };
        dlg.ShowDialog();
    }
}
