using System;
using System.Linq;
using System.Windows;
using CaptureStudio.Localization;
using CaptureStudio.Services;

namespace CaptureStudio;

public partial class App : Application
{
    // Ab dieser Anzahl von Exceptions zeigt CaptureStudio keinen weiteren
    // modalen Dialog mehr an, protokolliert sie aber weiterhin.
    private const int MaxUnhandledExceptionDialogs = 3;
    /// <summary>
    /// Cap on log entries per process run; the entry that reaches it also carries a notice that
    /// later ones are dropped.
    /// </summary>
    private const int MaxLoggedExceptions = 200;
    /// <summary>
    /// MessageBox.Show runs a nested message loop, so another dispatcher exception can arrive while
    /// a dialog is open; this flag keeps that one to logging only, without a second dialog or a
    /// count.
    /// </summary>
    private bool _showingUnhandledException;
    private int _unhandledExceptionCount;
    private int _loggedExceptionCount;
    private readonly string _errorLogPath;

    public App()
    {
        var logDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CaptureStudio");
        System.IO.Directory.CreateDirectory(logDir);
        _errorLogPath = System.IO.Path.Combine(logDir, "CaptureStudio-Fehler.log");
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        // CLI maintenance command: reset the 14-day trial window. Runs before any UI is shown.
        if (e.Args.Contains("resettrialperiod", StringComparer.OrdinalIgnoreCase))
        {
            TrialService.ResetTrialPeriod();
        }

        // Set before base.OnStartup so anything created during startup already uses the stored
        // language.
        LocalizationService.Instance.SetLanguage(AppSettingsStore.Load().Language);
        base.OnStartup(e);

        // Fully-async capture-backend work can raise exceptions off the UI thread; without these
        // handlers the process would die with no user feedback whatsoever.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            // ExceptionObject is not always an Exception; other objects are ignored.
            if (args.ExceptionObject is Exception ex)
            {
                LogUnhandledException(ex);
            }
        };
        DispatcherUnhandledException += (_, args) =>
        {
            // Marking it handled keeps the process running after a UI-thread exception.
            args.Handled = true;
            LogUnhandledException(args.Exception);
            if (_showingUnhandledException)
            {
                return;
            }

            // Dialogs 1 to 3 are shown, and the third adds the suffix naming the log file.
            if (++_unhandledExceptionCount > MaxUnhandledExceptionDialogs)
            {
                return;
            }

            _showingUnhandledException = true;
            try
            {
                var suffix = _unhandledExceptionCount == MaxUnhandledExceptionDialogs
                    ? $"\n\nWeitere Fehler werden ab jetzt nicht mehr angezeigt, aber weiter protokolliert unter:\n{_errorLogPath}"
                    : "";
                MessageBox.Show(
                    $"Unerwarteter Fehler: {args.Exception.Message}{suffix}",
                    "CaptureStudio", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _showingUnhandledException = false;
            }
        };
    }

    private void LogUnhandledException(Exception ex)
    {
        // Ab einer gewissen Anzahl von Exceptions protokollieren wir nicht mehr weiter –
        // ein Mitschnitt mit Zehntausenden Fehlern wäre weder lesbar noch hilfreich.
        if (++_loggedExceptionCount > MaxLoggedExceptions)
        {
            return;
        }

        try
        {
            // Only the 200th entry gets the notice; later calls return before writing.
            var suppressedNotice = _loggedExceptionCount == MaxLoggedExceptions
                ? $"{Environment.NewLine}[Weitere Protokolleintraege werden ab jetzt unterdrueckt – Grenze von {MaxLoggedExceptions} erreicht.]{Environment.NewLine}"
                : "";
            var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {ex}{Environment.NewLine}{new string('-', 80)}{Environment.NewLine}{suppressedNotice}";
            System.IO.File.AppendAllText(_errorLogPath, line, System.Text.Encoding.UTF8);
        }
        catch
        {
            // Logging must never crash the app itself.
        }
    }
}
