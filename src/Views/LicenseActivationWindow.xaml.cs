/*
 * Modal dialog whose look depends on LicenseService.IsLicensed and TrialService.DaysRemaining.
 * UpdateViewState swaps the panels and buttons; it runs on Loaded and again after a successful
 * deactivation. Activate and Deactivate disable the buttons while the service call is awaited. A
 * successful activation closes the dialog, a successful deactivation refreshes the view, and a
 * failure shows the error and re-enables the buttons. The static Show returns true only when an
 * activation succeeded.
 */
using System.Diagnostics;
using System.Windows;
using CaptureStudio.Localization;
using CaptureStudio.Services;

namespace CaptureStudio.Views;

/// <summary>
/// Modal dialog where the current user activates CaptureStudio with their license key, sees whether the
/// 14-day trial has expired, and can deactivate again.
/// </summary>
public partial class LicenseActivationWindow : Window
{
    private readonly TrialService _trial;
    private readonly LicenseService _license;

    public LicenseActivationWindow(TrialService trial)
    {
        InitializeComponent();
        _trial = trial;
        // The license comes from the trial service, so both describe the same state.
        _license = trial.License;
        Loaded += (_, _) => UpdateViewState();
    }

    private void UpdateViewState()
    {
        var licensed = _license.IsLicensed;
        ActivationPanel.Visibility = licensed ? Visibility.Collapsed : Visibility.Visible;
        LicensedPanel.Visibility = licensed ? Visibility.Visible : Visibility.Collapsed;
        ActivateButton.Visibility = licensed ? Visibility.Collapsed : Visibility.Visible;
        DeactivateButton.Visibility = licensed ? Visibility.Visible : Visibility.Collapsed;
        // The buttons are re-enabled here because the deactivation path calls this method while
        // they are still disabled.
        ActivateButton.IsEnabled = true;
        DeactivateButton.IsEnabled = true;
        CancelButton.IsEnabled = true;

        if (licensed)
        {
            StateText.Text = Loc.S("License_Activation_State_Licensed");
            StateText.Foreground = (System.Windows.Media.Brush)FindResource("Success");
            // A null code becomes "", which MaskCode returns as an empty string.
            LicensedText.Text = string.Format(Loc.S("License_Activation_CurrentlyLicensed"), MaskCode(_license.CurrentCode ?? ""));
        }
        else if (_trial.DaysRemaining > 0)
        {
            // The arguments are the remaining days and the total trial length. A DaysRemaining of
            // zero or less falls through to the expired branch.
            StateText.Text = string.Format(Loc.S("License_Activation_State_Trial"), _trial.DaysRemaining, TrialService.TrialDays);
            StateText.Foreground = (System.Windows.Media.Brush)FindResource("TextSecondary");
        }
        else
        {
            StateText.Text = Loc.S("License_Activation_State_Expired");
            StateText.Foreground = (System.Windows.Media.Brush)FindResource("Danger");
        }

        if (!licensed)
        {
            KeyBox.Focus();
        }
    }

    private static string MaskCode(string code)
    {
        // Shows the first two blocks and the last block and masks the rest.
        var parts = code.Split('-');
        // For example, "AAAA-BBBB-CCCC-DDDD-EEEE" becomes "AAAA-BBBB-****-****-EEEE".
        if (parts.Length == 5)
        {
            return $"{parts[0]}-{parts[1]}-****-****-{parts[4]}";
        }

        // For other formats, a code longer than 8 characters keeps its first and last 4, so
        // "ABCDEFGHIJ" becomes "ABCD…GHIJ". A shorter code is fully starred, so "ABC" becomes
        // "***".
        return code.Length > 8 ? code[..4] + "…" + code[^4..] : new string('*', code.Length);
    }

    private async void Activate_Click(object sender, RoutedEventArgs e)
    {
        // Because the text is trimmed, whitespace-only input counts as a missing key.
        var key = KeyBox.Text.Trim();
        if (key.Length == 0)
        {
            ShowStatus(Loc.S("License_Activation_MissingKey"), StatusKind.Error);
            return;
        }

        // The buttons stay disabled during the await, so repeated clicks cannot start a second
        // activation.
        ActivateButton.IsEnabled = false;
        CancelButton.IsEnabled = false;
        ShowStatus(Loc.S("License_Activation_InProgress"), StatusKind.Neutral);

        var result = await _license.ActivateAsync(key);
        if (result.Success)
        {
            ShowStatus(Loc.S("License_Activation_Success"), StatusKind.Success);
            // Setting DialogResult closes the dialog and makes ShowDialog return true.
            DialogResult = true;
            return;
        }

        // If the service gives no message, a generic one is shown. The buttons come back on so the
        // user can retry.
        ShowStatus(result.ErrorMessage ?? Loc.S("License_Activation_UnknownError"), StatusKind.Error);
        ActivateButton.IsEnabled = true;
        CancelButton.IsEnabled = true;
    }

    private async void Deactivate_Click(object sender, RoutedEventArgs e)
    {
        DeactivateButton.IsEnabled = false;
        CancelButton.IsEnabled = false;
        ShowStatus(Loc.S("License_Activation_DeactivateInProgress"), StatusKind.Neutral);
        var result = await _license.DeactivateAsync();

        if (result.Success)
        {
            // UpdateViewState switches back to the activation panel and re-enables the buttons. It
            // does not touch StatusText, so the success message stays visible.
            UpdateViewState();
            ShowStatus(Loc.S("License_Activation_DeactivateSuccess"), StatusKind.Success);
            return;
        }

        ShowStatus(result.ErrorMessage ?? Loc.S("License_Activation_UnknownError"), StatusKind.Error);
        DeactivateButton.IsEnabled = true;
        CancelButton.IsEnabled = true;
    }

    private void BuyLink_Click(object sender, RoutedEventArgs e)
    {
        // UseShellExecute is needed for a URL to open in the default handler instead of being
        // started as an executable.
        Process.Start(new ProcessStartInfo(LicenseService.BuyUrl) { UseShellExecute = true });
    }

    private void PortalLink_Click(object sender, RoutedEventArgs e)
    {
        Process.Start(new ProcessStartInfo(LicenseService.PortalUrl) { UseShellExecute = true });
    }

    private void ShowStatus(string message, StatusKind kind)
    {
        StatusText.Text = message;
        StatusText.Foreground = (System.Windows.Media.Brush)FindResource(kind switch
        {
            StatusKind.Success => "Success",
            StatusKind.Error => "Danger",
            _ => "TextSecondary"
        });
        StatusText.Visibility = Visibility.Visible;
    }

    public static bool Show(Window? owner, TrialService trial)
    {
        var window = new LicenseActivationWindow(trial);
        // WPF does not accept an owner that has never been shown, so a window that is not visible
        // is not used as the owner and the dialog is centred on the screen instead.
        if (owner is not null && owner.IsVisible)
        {
            window.Owner = owner;
        }
        else
        {
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        // ShowDialog returns a nullable bool. Cancelling or closing gives false or null, which
        // both map to false here.
        return window.ShowDialog() == true;
    }

    private enum StatusKind { Neutral, Success, Error }
}
