using System.Windows;
using CaptureStudio.Localization;
using CaptureStudio.Models;
using CaptureStudio.Services;

namespace CaptureStudio.Views;

/// <summary>Asks for a project name and parent folder, then creates the project on disk.</summary>
public partial class NewProjectDialog : Window
{
    private string? _parentFolder;

    public ProjectInfo? Result { get; private set; }

    public NewProjectDialog()
    {
        InitializeComponent();
        // Seed the folder picker with the configured default Projects folder when one is set.
        var defaultFolder = AppSettingsStore.Load().DefaultProjectsFolder;
        // An empty or unset default leaves the location blank, and Create then asks the user to
        // pick one.
        if (!string.IsNullOrEmpty(defaultFolder))
        {
            _parentFolder = defaultFolder;
            LocationBox.Text = defaultFolder;
        }
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = Loc.S("NewProject_LocationLabel") };
        if (dlg.ShowDialog(this) != true) return;
        // The path is kept in a field rather than read back from LocationBox, so only a folder
        // chosen here or the configured default is used.
        _parentFolder = dlg.FolderName;
        LocationBox.Text = dlg.FolderName;
    }

    private void Create_Click(object sender, RoutedEventArgs e)
    {
        var name = NameBox.Text.Trim();
        // Names made only of whitespace are rejected because of the Trim above.
        if (name.Length == 0)
        {
            MessageBox.Show(this, Loc.S("NewProject_MissingName"), Loc.S("NewProject_Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (string.IsNullOrEmpty(_parentFolder))
        {
            MessageBox.Show(this, Loc.S("NewProject_MissingLocation"), Loc.S("NewProject_Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // DialogResult is set only after CreateProject returns; if it throws, the dialog stays
        // open and Result is unset.
        Result = ProjectStore.CreateProject(_parentFolder, name);
        DialogResult = true;
    }

    /// <summary>Shows the dialog modally and returns the created project, or null if cancelled.</summary>
    public static ProjectInfo? Show(Window owner)
    {
        var dlg = new NewProjectDialog { Owner = owner };
        return dlg.ShowDialog() == true ? dlg.Result : null;
    }
}
