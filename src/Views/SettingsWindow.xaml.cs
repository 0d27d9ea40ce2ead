/*
 * Settings dialog that reads the stored app settings once to fill its controls, then saves each
 * change as soon as it is made. The constructor builds option lists whose items pair an enum value
 * or language code with a label, selects the stored choice, and only then clears _initializing so
 * that events raised while filling are ignored. After that, every handler goes through Mutate,
 * which reloads, edits and saves the settings. The trial line is rebuilt after a language switch
 * or a license activation.
 */
using System;
using System.Linq;
using System.Windows;
using CaptureStudio.Localization;
using CaptureStudio.Models;
using CaptureStudio.Services;
using Microsoft.Win32;

namespace CaptureStudio.Views;

/// <summary>
/// Pairs an enum value with its display text. ToString returns Label, so a ComboBox with no display
/// path shows the text while SelectedItem still carries the value.
/// </summary>
public sealed record EnumOption<T>(T Value, string Label) where T : struct, Enum
{
    public override string ToString() => Label;
}

public sealed record LanguageOption(string Code, string Label)
{
    public override string ToString() => Label;
}

public partial class SettingsWindow : Window
{
    private readonly TrialService _trial;
    /// <summary>
    /// True until the constructor finishes. Handlers check it so that setting SelectedItem or
    /// IsChecked during setup neither saves settings nor switches the language.
    /// </summary>
    private bool _initializing = true;

    public SettingsWindow(TrialService trial)
    {
        InitializeComponent();
        _trial = trial;

        var settings = AppSettingsStore.Load();

        LanguageComboBox.ItemsSource = new[]
        {
            new LanguageOption("de", "Deutsch"),
            new LanguageOption("en", "English"),
        };
        // A stored language code that matches neither entry falls back to the first entry, German.
        LanguageComboBox.SelectedItem = ((LanguageOption[])LanguageComboBox.ItemsSource)
            .FirstOrDefault(o => o.Code == settings.Language)
            ?? ((LanguageOption[])LanguageComboBox.ItemsSource).First();

        DefaultProjectsFolderBox.Text = settings.DefaultProjectsFolder;

        ClickHighlightCheckBox.IsChecked = settings.ClickHighlightEnabled;
        ClickHighlightStyleComboBox.ItemsSource = new[]
        {
            new EnumOption<ClickHighlightStyle>(ClickHighlightStyle.Ring, Loc.S("ClickHighlight_Ring")),
            new EnumOption<ClickHighlightStyle>(ClickHighlightStyle.FilledCircle, Loc.S("ClickHighlight_FilledCircle")),
            new EnumOption<ClickHighlightStyle>(ClickHighlightStyle.Ripple, Loc.S("ClickHighlight_Ripple")),
            new EnumOption<ClickHighlightStyle>(ClickHighlightStyle.Dot, Loc.S("ClickHighlight_Dot")),
            new EnumOption<ClickHighlightStyle>(ClickHighlightStyle.Crosshair, Loc.S("ClickHighlight_Crosshair")),
        };
        // First needs the stored style to be one of the five listed values; unlike the language
        // list, this list has no fallback.
        ClickHighlightStyleComboBox.SelectedItem =
            ((EnumOption<ClickHighlightStyle>[])ClickHighlightStyleComboBox.ItemsSource!)
                .First(o => o.Value == settings.ClickHighlightStyle);
        // The style choice is usable only while highlighting is on, and the checkbox handler keeps
        // it in step afterwards.
        ClickHighlightStyleComboBox.IsEnabled = settings.ClickHighlightEnabled;

        SpeakerVideoCornerComboBox.ItemsSource = new[]
        {
            new EnumOption<SpeakerVideoCorner>(SpeakerVideoCorner.TopLeft, Loc.S("SpeakerVideoCorner_TopLeft")),
            new EnumOption<SpeakerVideoCorner>(SpeakerVideoCorner.TopRight, Loc.S("SpeakerVideoCorner_TopRight")),
            new EnumOption<SpeakerVideoCorner>(SpeakerVideoCorner.BottomLeft, Loc.S("SpeakerVideoCorner_BottomLeft")),
            new EnumOption<SpeakerVideoCorner>(SpeakerVideoCorner.BottomRight, Loc.S("SpeakerVideoCorner_BottomRight")),
        };
        SpeakerVideoCornerComboBox.SelectedItem =
            ((EnumOption<SpeakerVideoCorner>[])SpeakerVideoCornerComboBox.ItemsSource)
                .First(o => o.Value == settings.SpeakerVideoCorner);

        SpeakerVideoSizeComboBox.ItemsSource = new[]
        {
            new EnumOption<SpeakerVideoSize>(SpeakerVideoSize.Small, Loc.S("SpeakerVideoSize_Small")),
            new EnumOption<SpeakerVideoSize>(SpeakerVideoSize.Medium, Loc.S("SpeakerVideoSize_Medium")),
            new EnumOption<SpeakerVideoSize>(SpeakerVideoSize.Large, Loc.S("SpeakerVideoSize_Large")),
        };
        SpeakerVideoSizeComboBox.SelectedItem =
            ((EnumOption<SpeakerVideoSize>[])SpeakerVideoSizeComboBox.ItemsSource)
                .First(o => o.Value == settings.SpeakerVideoSize);

        UpdateTrialStatus();

        _initializing = false;
    }

    private void UpdateTrialStatus()
    {
        // Licensed users see a fixed string. Otherwise the format gets the remaining days and the
        // total trial days as arguments 0 and 1.
        TrialStatusText.Text = _trial.HasValidLicense
            ? Loc.S("MVM_LicensedStatus")
            : string.Format(Loc.S("MVM_TrialStatusFormat"), _trial.DaysRemaining, TrialService.TrialDays);
    }

    private void OpenLicenseActivation_Click(object sender, RoutedEventArgs e)
    {
        // Only a true result from the activation dialog refreshes the status line.
        if (LicenseActivationWindow.Show(this, _trial))
            UpdateTrialStatus();
    }

    private void LanguageComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_initializing || LanguageComboBox.SelectedItem is not LanguageOption option)
            return;
        // The language is applied to the running UI before it is saved. The trial text is then
        // rebuilt because it was formatted from the previous language's strings.
        LocalizationService.Instance.SetLanguage(option.Code);
        Mutate(settings => settings.Language = option.Code);
        UpdateTrialStatus();
    }

    private void BrowseDefaultProjectsFolder_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = Loc.S("Settings_DefaultProjectsFolderLabel") };
        // ShowDialog returns false or null on cancel, which leaves both the text box and the
        // settings unchanged.
        if (dlg.ShowDialog(this) != true) return;
        DefaultProjectsFolderBox.Text = dlg.FolderName;
        Mutate(settings => settings.DefaultProjectsFolder = dlg.FolderName);
    }

    private void ClickHighlightCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        bool enabled = ClickHighlightCheckBox.IsChecked == true;
        // Runs before the _initializing guard, so the style box's enabled state follows the
        // checkbox even during setup.
        ClickHighlightStyleComboBox.IsEnabled = enabled;
        if (_initializing) return;
        Mutate(settings => settings.ClickHighlightEnabled = enabled);
    }

    private void ClickHighlightStyleComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_initializing || ClickHighlightStyleComboBox.SelectedItem is not EnumOption<ClickHighlightStyle> option)
            return;
        Mutate(settings => settings.ClickHighlightStyle = option.Value);
    }

    private void SpeakerVideoCornerComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_initializing || SpeakerVideoCornerComboBox.SelectedItem is not EnumOption<SpeakerVideoCorner> option)
            return;
        Mutate(settings => settings.SpeakerVideoCorner = option.Value);
    }

    private void SpeakerVideoSizeComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_initializing || SpeakerVideoSizeComboBox.SelectedItem is not EnumOption<SpeakerVideoSize> option)
            return;
        Mutate(settings => settings.SpeakerVideoSize = option.Value);
    }

    /// <summary>
    /// Reloads the store rather than reusing the constructor's snapshot. Each edit therefore lands
    /// on the latest saved settings, and only the one field changes.
    /// </summary>
    private static void Mutate(System.Action<AppSettings> apply)
    {
        var settings = AppSettingsStore.Load();
        apply(settings);
        AppSettingsStore.Save(settings);
    }

    public static void Show(Window owner, TrialService trial)
    {
        // Modal, so the owner is blocked until the dialog closes; every change has already been
        // saved by then.
        new SettingsWindow(trial) { Owner = owner }.ShowDialog();
    }
}
